// Stand-in for the game's TentacleEvent (host program, not rebuilt): a tentacle breaks out of an
// opening in the egg for a while, then withdraws.
using UnityEngine;

public class TentacleEvent : WorldEvent
{
    [SerializeField] EggMeshGenerator egg;
    [SerializeField] float seconds = 40f;
    double _endsAt;

    public override bool ServerCanRun() => egg != null && egg.isActiveAndEnabled;

    protected override void OnServerBegin() => _endsAt = GameTime.Now + seconds;

    public override void ServerTick()
    {
        if (GameTime.Now >= _endsAt) ServerRequestEnd();
    }
}
