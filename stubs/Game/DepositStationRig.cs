// Stand-in for the game's DepositStationRig (host program, not rebuilt): the moving parts of a deposit
// box; its mouth is where material goes in.
using UnityEngine;

public class DepositStationRig : MonoBehaviour
{
    [SerializeField] private Transform mouth;

    public Transform Mouth { get => mouth; set => mouth = value; }
}
