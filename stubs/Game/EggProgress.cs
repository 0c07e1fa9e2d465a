// Stand-in for the game's EggProgress (host program, not rebuilt): how much of the current egg is
// mined (shell chunks loose, flesh voxels removed) and whether it is finished.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EggProgress : MonoBehaviour
{
    public static EggProgress Instance { get; private set; }

    [SerializeField] private EggTerrain _terrain;
    [SerializeField] private EggShellManager shell;
    [SerializeField] private float finishedAt = 0.999f;
    private int _startSolid;
    private int _startChunks;

    public EggTerrain Terrain
    {
        get { return _terrain; }
        set { _terrain = value; }
    }

    public EggShellManager Shell
    {
        get { return shell; }
        set { shell = value; }
    }

    private void Awake() { Instance = this; }
    private void OnEnable() { Instance = this; }
    private void OnDestroy() { if (Instance == this) Instance = null; }

    // Takes the current terrain and shell as the untouched egg.
    public void Restart()
    {
        _startSolid = _terrain != null ? (int)_terrain.SolidVoxels : 0;
        _startChunks = shell != null ? shell.Chunks.Count : 0;
    }

    public bool HasFlesh => _startSolid > 0;
    public uint FleshVoxelsLeft => _terrain != null ? (uint)Mathf.Max(0, (int)_terrain.SolidVoxels) : 0u;

    public float Shell01
    {
        get
        {
            if (shell == null || _startChunks <= 0) return 1f;
            int loose = 0;
            foreach (EggShellChunk chunk in shell.Chunks)
                if (chunk == null || chunk.loose) loose++;
            return Mathf.Clamp01((float)loose / _startChunks);
        }
    }

    public float Flesh01
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return _startSolid <= 0 ? 1f : Mathf.Clamp01(1f - (float)FleshVoxelsLeft / _startSolid); }
    }

    public float Whole01
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return 0.5f * (Shell01 + Flesh01); }
    }

    public bool Finished
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return _startSolid > 0 && Whole01 >= finishedAt; }
    }
}
