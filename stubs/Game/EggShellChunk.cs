// Stand-in for the game's EggShellChunk (host program, not rebuilt): one breakable plate of the
// egg's shell, with its id, health and rough size.
using UnityEngine;

public class EggShellChunk : MonoBehaviour
{
    [SerializeField] private int chunkId;
    [SerializeField] private float approximateArea = 0.05f;
    public float health = 1f;
    public bool loose;

    public int ChunkId
    {
        get { return chunkId; }
        set { chunkId = value; }
    }

    public float ApproximateArea
    {
        get { return approximateArea; }
        set { approximateArea = value; }
    }

    public Vector3 WorldCenter => transform.position;
}
