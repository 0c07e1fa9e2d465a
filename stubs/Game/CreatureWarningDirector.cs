// Stand-in for the game's CreatureWarningDirector (host program, not rebuilt): counts sedation solves
// (the agitation gauge's marked thresholds) in a cycle and, at milestones, raises a creature warning,
// opening one of its puzzles on the calming terminal; solving it calms the warning, and a calmed warning
// closes its puzzle.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class CreatureWarningDirector : NetworkBehaviour
{
    public static CreatureWarningDirector instance;

    [System.Serializable]
    public class Terminal
    {
        public ComputerStation station;
        public Transform waypoint;
        public Behaviour alarm;
    }

    [SerializeField] Terminal calmingStation = new Terminal();
    [SerializeField] GameObject[] puzzlePrefabs = new GameObject[0];
    [SerializeField] int solvesPerWarning = 3;
    int _solvesThisCycle;
    bool _warningActive;
    ComputerApp _puzzle;

    public int SolvesThisCycle => _solvesThisCycle;
    public bool WarningActive => _warningActive;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void ServerReportSolve()
    {
        if (!NetworkServer.active) return;
        _solvesThisCycle++;
        if (_solvesThisCycle >= solvesPerWarning) ServerRaise();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerRaise()
    {
        if (_warningActive) return false;
        _warningActive = true;
        if (calmingStation != null && calmingStation.alarm != null) calmingStation.alarm.enabled = true;
        GameObject prefab = ComputerApp.PickPuzzlePrefab(puzzlePrefabs, ComputerApp.GetCurrentDay());
        _puzzle = calmingStation.station.SpawnApp(prefab, PuzzleHistory.NextDifficulty(prefab), ServerCancelWarning, null);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerRestoreCycle(int step)
    {
        _solvesThisCycle = Mathf.Max(0, step);
    }

    public void ServerCancelWarning()
    {
        _warningActive = false;
        if (calmingStation != null && calmingStation.alarm != null) calmingStation.alarm.enabled = false;
        calmingStation.station.CloseApp(_puzzle);
    }

    public void ServerResetCycle() => _solvesThisCycle = 0;
}
