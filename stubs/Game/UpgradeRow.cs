// Stand-in for the game's UpgradeRow (host program, not rebuilt): one row of the upgrade panel (a
// tool tier or a role upgrade) with its state label.
using TMPro;
using UnityEngine;

public class UpgradeRow : MonoBehaviour
{
    public TMP_Text stateText;
    [SerializeField] int index;
    [SerializeField] bool isTool;

    public int Index => index;
    public bool IsTool => isTool;

    public void Bind(int rowIndex, bool tool)
    {
        index = rowIndex;
        isTool = tool;
    }
}
