// Stand-in for the game's BadgeReader (host program, not rebuilt): the badge slot of a computer station;
// a player signs in by presenting a badge.
using UnityEngine;

public class BadgeReader : MonoBehaviour
{
    private Player _signedIn;

    public Player SignedInPlayer => _signedIn;

    public void SignIn(Player player)
    {
        _signedIn = player;
    }
}
