// Stand-in for the game's EventDirector (host program, not rebuilt): holds the lab's world events,
// plans the story day and heat events, runs a lead-in, begins, ticks (server, every frame) and ends
// events, keeps the running mask and the power restore time, and hands event messages to the client
// side of the event they name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class EventDirector : NetworkBehaviour
{
    public static EventDirector instance;

    sealed class ScheduledEvent
    {
        public int index;
        public bool fromHeat;
        public bool forced;
    }

    [SerializeField] WorldEvent[] events = Array.Empty<WorldEvent>();
    [SerializeField] float dayStartHour = 9f, dayEndHour = 17f;
    uint _activeMask;
    double _powerRestoreAtNetTime;
    bool _hazardActive;
    ScheduledEvent _leadIn;
    double _leadInEndsAt;
    int _plannedDay = -1;
    readonly List<int> _dayPlan = new List<int>();

    /// <summary>
    /// This stub fills the message serializers by calling Init from the static constructor, whereas
    /// Mirror's weaver registers its generated readers and writers through a method that Unity runs
    /// at load.
    /// </summary>
    static EventDirector() { GeneratedNetworkCode.Init(); }

    public IReadOnlyList<WorldEvent> Events => events;
    /// <summary>
    /// These Network_ setters, and the one on the next line, only assign the field, so no dirty bit
    /// is set and clients never get the change. The setter that Mirror's weaver generates for a
    /// SyncVar marks it dirty so that the new value is sent.
    /// </summary>
    public uint Network_activeMask { get => _activeMask; set => _activeMask = value; }
    public double Network_powerRestoreAtNetTime { get => _powerRestoreAtNetTime; set => _powerRestoreAtNetTime = value; }
    public bool ServerAnnouncing => _leadIn != null;
    public int RunningCount => events.Count(e => e != null && e.IsRunning);
    public float PowerRestoreSecondsLeft => _powerRestoreAtNetTime > 0
        ? (float)Math.Max(0, _powerRestoreAtNetTime - GameTime.Now) : 0f;

    void Awake()
    {
        instance = this;
        if (NetworkClient.active) RegisterClientHandler();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static void RegisterClientHandler() => NetworkClient.ReplaceHandler<WorldEventMessage>(OnClientMessage, false);

    static void OnClientMessage(WorldEventMessage message)
    {
        EventDirector director = instance;
        if (director == null || message.index < 0 || message.index >= director.events.Length) return;
        WorldEvent target = director.events[message.index];
        if (target == null) return;
        target.ClientReceive(message.kind, new NetworkReader(message.payload ?? Array.Empty<byte>()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!NetworkServer.active) return;
        ServerPlanDay();
        ServerTryHeatEvent();
        if (_leadIn != null && GameTime.Now >= _leadInEndsAt)
        {
            ScheduledEvent due = _leadIn;
            _leadIn = null;
            BeginNow(due);
        }
        foreach (WorldEvent running in events.Where(e => e != null && e.IsRunning).ToArray())
            if (running.IsRunning) running.ServerTick();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ServerPlanDay()
    {
        int day = (int)(GameTime.Now / 86400d);
        if (day == _plannedDay) return;
        _plannedDay = day;
        _dayPlan.Clear();
        for (int i = 0; i < events.Length; i++)
            if (events[i] != null && !events[i].ReadsAsHazard) _dayPlan.Add(i);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ServerTryHeatEvent()
    {
        AgitationManager gauge = AgitationManager.instance;
        if (gauge == null || !gauge.IsFull || !InEventHours() || RunningCount > 0 || ServerAnnouncing) return;
        WorldEvent[] pool = events.Where(e => e != null && e.isActiveAndEnabled && e.ReadsAsHazard
            && e.ServerCanRun() && ServerBlockedBy(e) == null).ToArray();
        if (pool.Length > 0) ServerForceRun(pool[UnityEngine.Random.Range(0, pool.Length)], true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool InEventHours()
    {
        double hour = GameTime.Now / 3600d % 24d;
        return hour >= dayStartHour && hour < dayEndHour;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerForceRun(WorldEvent evt, bool fromHeat)
    {
        int index = IndexOf(evt);
        if (index < 0 || evt.IsRunning || _leadIn != null) return false;
        ScheduledEvent entry = new ScheduledEvent { index = index, fromHeat = fromHeat, forced = true };
        if (evt.LeadInSeconds <= 0f) { BeginNow(entry); return true; }
        _leadIn = entry;
        _leadInEndsAt = GameTime.Now + evt.LeadInSeconds;
        return true;
    }

    void BeginNow(ScheduledEvent entry)
    {
        if (entry == null || entry.index < 0 || entry.index >= events.Length || events[entry.index] == null) return;
        if (_leadIn != null && _leadIn.index == entry.index) _leadIn = null;
        events[entry.index].ServerBegin(entry.fromHeat, false);
    }

    void ServerCancelLeadIn() => _leadIn = null;

    public void ServerEnd(WorldEvent evt)
    {
        if (evt != null) evt.ServerEndNow();
    }

    public void ServerEndAll(string reason)
    {
        _leadIn = null;
        foreach (WorldEvent running in events.Where(e => e != null && e.IsRunning).ToArray()) ServerEnd(running);
        Debug.Log("Events ended: " + reason);
    }

    public WorldEvent ServerBlockedBy(WorldEvent evt)
    {
        if (evt == null) return null;
        return events.FirstOrDefault(e => e != null && e != evt && e.IsRunning && e.ReadsAsHazard && evt.ReadsAsHazard);
    }

    public int IndexOf(WorldEvent evt) => evt == null ? -1 : Array.IndexOf(events, evt);

    internal void ServerMarkRunning(WorldEvent evt, bool running)
    {
        int index = IndexOf(evt);
        if (index >= 0 && index < 32)
        {
            if (running) _activeMask |= 1u << index;
            else _activeMask &= ~(1u << index);
        }
        ServerRefreshHazard();
    }

    void ServerRefreshHazard()
    {
        _hazardActive = false;
        for (int i = 0; i < events.Length && i < 32; i++)
            if ((_activeMask & (1u << i)) != 0 && events[i] != null && events[i].ReadsAsHazard) _hazardActive = true;
    }

    public void ServerSetPowerRestoreTime(double netTime) => _powerRestoreAtNetTime = netTime;
}
