// Stand-in for the game's EyeballEvent (host program, not rebuilt): eyes open on the egg; when the
// event ends the wounds it left are healed one by one from a queue by a heal coroutine, each through the
// egg terrain's heal pass.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EyeballEvent : WorldEvent
{
    [SerializeField] float healInterval = 0.5f;
    Coroutine _healPump;
    readonly Queue<Vector3> _healQueue = new Queue<Vector3>();

    protected override void OnServerBegin()
    {
        _healQueue.Enqueue(transform.position);
    }

    protected override void OnServerEnd()
    {
        if (_healPump == null && _healQueue.Count > 0) _healPump = StartCoroutine(HealPump());
    }

    IEnumerator HealPump()
    {
        while (_healQueue.Count > 0)
        {
            _healQueue.Dequeue();
            EggTerrainSync egg = FindFirstObjectByType<EggTerrainSync>();
            if (egg != null) yield return egg.StartCoroutine(egg.ServerHeal(null));
            yield return new WaitForSeconds(healInterval);
        }
        _healPump = null;
    }
}
