// Stand-in for the game's CoatShopApp (host program, not rebuilt): the uniform shop on a computer
// station; it lists the catalog, prices the selected coat with tax and, on a buy, charges the crew and
// records the coat as owned by the buyer.
using System;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class CoatShopApp : ComputerApp
{
    [SerializeField] private CoatCatalog catalog;
    [SerializeField] private RectTransform coatListContainer;
    [SerializeField] private int selectedCoat;
    [SerializeField] private float taxPercent = 8f;
    private int _listedCount;

    public CoatCatalog Catalog { get => catalog; set => catalog = value; }
    public RectTransform CoatListContainer { get => coatListContainer; set => coatListContainer = value; }
    public int SelectedCoat { get => selectedCoat; set => selectedCoat = value; }
    public int ListedCount => _listedCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer()
    {
        base.OnStartServer();
        if (catalog == null && CoatWardrobeManager.instance != null)
            catalog = CoatWardrobeManager.instance.Catalog;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildCoatList()
    {
        _listedCount = 0;
        if (coatListContainer == null || catalog == null)
            return;
        for (int i = coatListContainer.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(coatListContainer.GetChild(i).gameObject);
        foreach (CoatCatalogEntry entry in catalog.Entries)
        {
            if (entry == null)
                continue;
            var row = new GameObject(entry.id, typeof(RectTransform));
            row.transform.SetParent(coatListContainer, false);
            _listedCount++;
        }
    }

    // Price, tax and total of the selected coat, in cents.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public (int price, int tax, int total) ComputeBreakdown()
    {
        CoatCatalogEntry entry = catalog != null ? catalog.Get(selectedCoat) : null;
        int price = entry != null ? Math.Max(0, entry.priceCents) : 0;
        int tax = (int)Math.Round(price * taxPercent / 100.0);
        return (price, tax, price + tax);
    }

    // On the host the command arrives from the local connection.
    public void CmdBuy()
    {
        UserCode_CmdBuy__NetworkConnectionToClient(NetworkServer.localConnection);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdBuy__NetworkConnectionToClient(NetworkConnectionToClient sender)
    {
        CoatWardrobeManager wardrobe = CoatWardrobeManager.instance;
        PlayerController buyer = sender != null && sender.identity != null ? sender.identity.GetComponent<PlayerController>() : null;
        if (wardrobe == null || buyer == null || buyer.steamId == 0 || wardrobe.IsOwned(buyer.steamId, selectedCoat))
            return;
        int total = ComputeBreakdown().total;
        if (IncrementalTools.CrewMoney < total)
            return;
        IncrementalTools.CrewMoney -= total;
        if (!wardrobe.ServerBuy(buyer.steamId, selectedCoat))
            IncrementalTools.CrewMoney += total;
    }
}
