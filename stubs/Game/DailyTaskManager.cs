// Stand-in for the game's DailyTaskManager (host program, not rebuilt): loads the work-order track and
// counts reported work against the current step.
using System.Runtime.CompilerServices;
using UnityEngine;

public class DailyTaskManager : MonoBehaviour
{
    public static DailyTaskManager instance;

    [SerializeField] private WorkOrderTrack trackAsset;
    private WorkOrderTrack _track;
    private int _step;
    private int _progress;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public void EnsureTrackLoaded()
    {
        if (_track == null)
            _track = trackAsset;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerReport(WorkOrderVerb verb, int amount)
    {
        EnsureTrackLoaded();
        if (_track == null || _track.steps == null || _step >= _track.steps.Length)
            return;
        WorkOrderStep step = _track.steps[_step];
        if (step == null || step.verb != verb)
            return;
        _progress += amount;
        if (_progress >= step.amount)
        {
            _step++;
            _progress = 0;
        }
    }
}
