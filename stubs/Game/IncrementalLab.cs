// Stand-in for the game's IncrementalLab (host program, not rebuilt): the incremental lab's root, with
// the delivery mat the lab is laid out around.
using UnityEngine;

public class IncrementalLab : MonoBehaviour
{
    public static IncrementalLab Instance { get; private set; }

    [SerializeField] private Transform mat;

    public Transform Mat { get => mat; set => mat = value; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}
