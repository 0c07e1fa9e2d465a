// Stand-in for the game's PowerCutEvent (host program, not rebuilt): the power cut world event. A cut
// caused by an egg shake sets the director's power restore time, hands out lanterns after a few
// seconds and ends itself at the restore time; every peer's PowerCutController turns the outage on
// while it runs.
using System.Collections;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class PowerCutEvent : WorldEvent
{
    [SerializeField] float shakeOutageSeconds = 120f;
    [SerializeField] int maxLanterns = 4;
    [SerializeField] float lanternDelaySeconds = 5f;
    [SerializeField] ShopItemData lanternItem;
    Coroutine _outage;

    public override float LeadInSeconds => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnServerBegin()
    {
        if (!startedFromShake) return;
        if (EventDirector.instance != null) EventDirector.instance.ServerSetPowerRestoreTime(GameTime.Now + shakeOutageSeconds);
        _outage = StartCoroutine(ServerShakeOutage());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnServerEnd()
    {
        if (_outage != null) StopCoroutine(_outage);
        _outage = null;
        if (EventDirector.instance != null) EventDirector.instance.ServerSetPowerRestoreTime(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator ServerShakeOutage()
    {
        double lanternsAt = GameTime.Now + lanternDelaySeconds;
        double restoreAt = GameTime.Now + shakeOutageSeconds;
        bool dispensed = false;
        while (GameTime.Now < restoreAt)
        {
            if (!dispensed && GameTime.Now >= lanternsAt)
            {
                dispensed = true;
                ServerDispenseLanterns();
            }
            yield return null;
        }
        if (EventDirector.instance != null) EventDirector.instance.ServerEnd(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    int ServerDispenseLanterns()
    {
        if (!NetworkServer.active || lanternItem == null || lanternItem.spawnPrefab == null) return 0;
        int count = Mathf.Min(Mathf.Max(1, GameManager.PlayerCount), maxLanterns);
        for (int i = 0; i < count; i++)
        {
            Vector3 at = transform.position + new Vector3(i * 0.4f, 0.3f, 0f);
            GameObject lantern = Instantiate(lanternItem.spawnPrefab, at, Quaternion.identity);
            NetworkServer.Spawn(lantern);
        }
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnEventStarted()
    {
        if (PowerCutController.instance != null) PowerCutController.instance.SetReason(PowerCutReason.Outage, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnEventStopped()
    {
        if (PowerCutController.instance != null) PowerCutController.instance.SetReason(PowerCutReason.Outage, false);
    }
}
