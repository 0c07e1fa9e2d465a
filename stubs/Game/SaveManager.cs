// Stand-in for the game's SaveManager (host program, not rebuilt): writes the world to a save slot as
// JSON (JsonUtility over the mode's save data, filled by IncrementalSave.Collect) and loads it back
// (ParseWorld, then IncrementalSave.Apply), flagging the load while it runs.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SaveManager : MonoBehaviour
{
    public static SaveManager instance;
    public static bool LoadInProgress { get; private set; }

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static string Save(int slot)
    {
        string json = JsonUtility.ToJson(CollectWorld(), true);
        SaveSlots.Write(slot, json);
        return json;
    }

    public static WorldSaveData Load(int slot)
    {
        SaveSlots.ContinueRead read = SaveSlots.ReadForContinue(slot);
        if (!read.ok) return null;
        LoadInProgress = true;
        try
        {
            WorldSaveData data = ParseWorld(read.json);
            if (data is IncrementalWorldSaveData incremental) IncrementalSave.Apply(incremental);
            return data;
        }
        finally
        {
            LoadInProgress = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static WorldSaveData CollectWorld()
    {
        if (!GameMode.IsIncremental) return new WorldSaveData { mode = GameMode.Current };
        IncrementalWorldSaveData data = new IncrementalWorldSaveData();
        IncrementalSave.Collect(data);
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static WorldSaveData ParseWorld(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        WorldSaveData header = JsonUtility.FromJson<WorldSaveData>(json);
        if (header == null || header.mode != GameModeKind.Incremental) return header;
        return JsonUtility.FromJson<IncrementalWorldSaveData>(json);
    }
}
