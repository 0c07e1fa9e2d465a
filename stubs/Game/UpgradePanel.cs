// Stand-in for the game's UpgradePanel (host program, not rebuilt): the shop panel listing tool tiers
// and upgrades, with a detail area for the focused row whose note shows a refused purchase for a while;
// a player opens and closes it and focuses a row.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class UpgradePanel : MonoBehaviour
{
    public static UpgradePanel Instance { get; private set; }

    [SerializeField] List<UpgradeRow> rows = new List<UpgradeRow>();
    [SerializeField] TMP_Text nowValue;
    [SerializeField] TMP_Text detailNote;
    UpgradeRow _focused;
    float _refusedUntil;
    bool _open;

    public bool IsOpen => _open;

    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }

    public void Open()
    {
        _open = true;
        Refresh();
    }

    public void Close() => _open = false;

    // A player points at a row: its detail shows.
    public void Focus(UpgradeRow row)
    {
        _focused = row;
        RefreshDetail();
    }

    public void ShowRefusal(string reasonKey)
    {
        _refusedUntil = Time.unscaledTime + 3f;
        if (detailNote != null) detailNote.text = reasonKey;
    }

    public void Refresh()
    {
        IncrementalTools tools = IncrementalTools.Instance;
        foreach (UpgradeRow row in rows)
            if (row != null && row.IsTool && tools != null) RefreshToolRow(tools, row);
        RefreshDetail();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RefreshToolRow(IncrementalTools tools, UpgradeRow row)
    {
        if (row.stateText == null) return;
        row.stateText.text = tools.OnSale(row.Index) ? Money.Exact((long)tools.PriceOf(row.Index)) : "Locked";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RefreshDetail()
    {
        if (_focused == null) return;
        IncrementalTools tools = IncrementalTools.Instance;
        if (nowValue != null) nowValue.text = tools != null && _focused.IsTool ? tools.NameOf(_focused.Index) : "";
        if (detailNote != null && Time.unscaledTime >= _refusedUntil) detailNote.text = "";
    }
}
