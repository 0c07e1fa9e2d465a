// Stand-in for the game's LabWallSection (host program, not rebuilt): a wall opening with its door, the
// room sign shown in story mode and the cover that seals the opening in incremental mode.
using System.Runtime.CompilerServices;
using UnityEngine;

public class LabWallSection : MonoBehaviour
{
    [SerializeField] private Door _door;
    [SerializeField] private GameObject _sign;
    [SerializeField] private GameObject _cover;

    public Door Door { get => _door; set => _door = value; }
    public GameObject Sign { get => _sign; set => _sign = value; }
    public GameObject Cover { get => _cover; set => _cover = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyIncremental()
    {
        if (_sign != null)
            _sign.SetActive(false);
        if (_cover != null)
            _cover.SetActive(true);
        if (_door != null)
        {
            _door.ServerClose();
            _door.Locked = true;
        }
    }
}
