// Stand-in for the game's Beetle (host program, not rebuilt): a creature that hunts, eats dropped
// resource chunks and wanders, steering a NavMeshAgent that carries it toward its destination.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

public class Beetle : NetworkBehaviour
{
    private enum State
    {
        Wandering,
        Hunting,
        Eating
    }

    [SerializeField] private NavMeshAgent agent;
    [SerializeField] private Transform mouthPoint;
    [SerializeField] private float senseRadiusPeckish = 6f;
    [SerializeField] private float senseRadiusStarving = 14f;
    [SerializeField] private float huntAbove = 0.3f;
    [SerializeField] private float fullnessPerMeal = 0.5f;
    [SerializeField] private float chewTime = 1f;
    [SerializeField] private float hungerPerSecond = 0.02f;
    public float hunger = 0.5f;
    private State _state;
    private float _pauseTimeRemaining;
    private ResourcePickup _target;
    private float _noFoodUntil;
    private float _fleeUntil;
    private float _chewEnds;

    public bool IsEating => _state == State.Eating;
    public int MealsEaten { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer()
    {
        base.OnStartServer();
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        _state = State.Wandering;
    }

    private void Update()
    {
        if (!isServer) return;
        hunger = Mathf.Clamp01(hunger + hungerPerSecond * Time.deltaTime);
        if (_pauseTimeRemaining > 0f) _pauseTimeRemaining -= Time.deltaTime;
        else if (agent != null && agent.isActiveAndEnabled && agent.hasPath)
            transform.position = Vector3.MoveTowards(transform.position, agent.destination, agent.speed * Time.deltaTime);
        UpdateFeeding();
    }

    // Picks the nearest resource chunk within sense range once hungry enough, walks to it and eats it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFeeding()
    {
        if (_fleeUntil > Time.time || _noFoodUntil > Time.time) return;
        if (_target == null)
        {
            if (hunger < huntAbove) return;
            float range = Mathf.Lerp(senseRadiusPeckish, senseRadiusStarving, hunger);
            float best = range * range;
            foreach (ResourcePickup pickup in Object.FindObjectsByType<ResourcePickup>(FindObjectsSortMode.None))
            {
                float d = (pickup.transform.position - transform.position).sqrMagnitude;
                if (d <= best) { best = d; _target = pickup; }
            }
            if (_target == null) { _noFoodUntil = Time.time + 2f; return; }
            _state = State.Hunting;
            TrySetDestination(_target.transform.position);
            return;
        }
        Vector3 mouth = mouthPoint != null ? mouthPoint.position : transform.position;
        if ((_target.transform.position - mouth).sqrMagnitude > 0.55f * 0.55f) return;
        if (_state != State.Eating) { _state = State.Eating; _chewEnds = Time.time + chewTime; return; }
        if (Time.time < _chewEnds) return;
        hunger = Mathf.Clamp01(hunger - fullnessPerMeal);
        MealsEaten++;
        PlayEatEffect();
        Destroy(_target.gameObject);
        ReleaseTarget();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReleaseTarget()
    {
        _target = null;
        _state = State.Wandering;
    }

    private bool TrySetDestination(Vector3 point)
    {
        return agent != null && agent.isActiveAndEnabled && agent.SetDestination(point);
    }

    private void PlayEatEffect()
    {
        EatEffects++;
    }

    public int EatEffects { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerArriveFromEgg(EggStand stand)
    {
        _state = State.Wandering;
        _pauseTimeRemaining = stand != null ? 1.5f : 0f;
        if (stand != null) TrySetDestination(stand.Axis + Vector3.forward * (stand.Radius + 0.5f));
    }
}
