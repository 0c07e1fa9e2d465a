// Stand-in for the game's YolkSpecimen (host program, not rebuilt): the deposit that hatches a
// chicken when it breaks, with the announcement it plays.
using UnityEngine;

public class YolkSpecimen : FreedDeposit
{
    [SerializeField] private Chicken _chickenPrefab;
    [SerializeField] private string _brokenAnnouncement = "SecureSpecimen";
}
