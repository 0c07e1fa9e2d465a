// Stand-in for the game's ScanScreenGate (host program, not rebuilt): shows its screen only while its
// scan channel has a result.
using UnityEngine;

public class ScanScreenGate : MonoBehaviour
{
    [SerializeField] private ScanChannel channel;
}
