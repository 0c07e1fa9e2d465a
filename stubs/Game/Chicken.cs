// Stand-in for the game's Chicken (host program, not rebuilt): a creature that can be carried like
// an item; it wanders, looks for a coop, and the server can make it leap, hold still or be reclaimed.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Chicken : HeldItem
{
    public bool _silent;
    [SerializeField] private float coopRange = 4f;
    [SerializeField] private Color[] shredColors = { new Color(1f, 1f, 1f), new Color(0.95f, 0.75f, 0.3f) };
    private Vector3 _wanderTarget;
    private bool _holding;
    private Vector3 _holdAt;

    public bool Network_silent
    {
        get { return _silent; }
        set { _silent = value; }
    }

    public float LastDropTime { get; private set; } = -1f;
    public Color[] ShredColors => shredColors;
    public bool Wandering { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EnterWander(Vector3 target)
    {
        _wanderTarget = target;
        Wandering = true;
        _holding = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindCoopInRange()
    {
        foreach (Collider collider in Physics.OverlapSphere(transform.position, coopRange))
            if (collider != null && collider.name.IndexOf("coop", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                EnterWander(collider.transform.position);
                return;
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!isServer || Holder != null) return;
        if (_holding)
        {
            transform.position = _holdAt;
            return;
        }
        if (!Wandering) FindCoopInRange();
    }

    public void ServerLeapTo(Vector3 landing, float height, float seconds, Action landed)
    {
        StartCoroutine(Leap(transform.position, landing, height, seconds, landed));
    }

    private IEnumerator Leap(Vector3 from, Vector3 to, float height, float seconds, Action landed)
    {
        for (float t = 0f; t < seconds; t += Time.deltaTime)
        {
            float k = Mathf.Clamp01(t / Mathf.Max(0.0001f, seconds));
            transform.position = Vector3.Lerp(from, to, k) + Vector3.up * (4f * height * k * (1f - k));
            yield return null;
        }
        transform.position = to;
        landed?.Invoke();
    }

    public void ServerHoldStill(Vector3 at)
    {
        _holding = true;
        Wandering = false;
        _holdAt = at;
        transform.position = at;
    }

    // Takes the chicken back from whoever holds it; false when it cannot be taken now.
    public bool ServerReclaimNow()
    {
        if (gameObject == null || !gameObject.activeInHierarchy) return false;
        if (Holder != null) ServerTakeFromHolder();
        return true;
    }

    public void ServerTakeFromHolder()
    {
        if (Holder == null) return;
        ServerReleaseToWorld();
    }

    // Let go by whoever held it, the chicken notes when it was dropped.
    public override void ServerReleaseToWorld()
    {
        base.ServerReleaseToWorld();
        LastDropTime = Time.time;
    }
}
