// Stand-in for the game's WorldEvent (host program, not rebuilt): one lab event the EventDirector
// starts, ticks on the server and ends. Its messages travel through the director by the event's
// index in EventDirector.Events, so an event needs no NetworkIdentity of its own.
using System;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public abstract class WorldEvent : MonoBehaviour
{
    [SerializeField] string eventId;
    [SerializeField] int minPlayers = 1;
    [SerializeField] bool shakeConsequence;

    protected bool _running;
    protected bool startedFromHeat;
    protected bool startedFromShake;

    static WorldEvent() { GeneratedNetworkCode.Init(); }

    public string EventId => string.IsNullOrEmpty(eventId) ? GetType().Name : eventId;
    public int MinPlayers => minPlayers;
    public bool ShakeConsequence { get => shakeConsequence; set => shakeConsequence = value; }
    public bool IsRunning => _running;

    public virtual float LeadInSeconds => 3f;
    public virtual bool ReadsAsHazard => true;
    public virtual bool ServerCanRun() => true;
    public virtual void ServerTick() { }
    public virtual void ServerReplayTo(NetworkConnectionToClient conn) { }
    protected virtual void OnServerBegin() { }
    protected virtual void OnServerEnd() { }
    protected virtual void OnEventMessage(NetworkReader reader) { }
    protected virtual void OnEventStarted() { }
    protected virtual void OnEventStopped() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ServerBegin(bool fromHeat, bool fromShake)
    {
        if (_running) return;
        _running = true;
        startedFromHeat = fromHeat;
        startedFromShake = fromShake;
        EventDirector director = EventDirector.instance;
        if (director != null) director.ServerMarkRunning(this, true);
        OnServerBegin();
        SendState(WorldEventMessage.Started);
    }

    internal void ServerEndNow()
    {
        if (!_running) return;
        _running = false;
        EventDirector director = EventDirector.instance;
        if (director != null) director.ServerMarkRunning(this, false);
        OnServerEnd();
        ServerCloseHotSpots();
        SendState(WorldEventMessage.Stopped);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ServerCloseHotSpots()
    {
        AgitationManager gauge = AgitationManager.instance;
        if (gauge != null) gauge.ServerClearHeat();
    }

    protected void ServerRequestEnd()
    {
        if (EventDirector.instance != null) EventDirector.instance.ServerEnd(this);
        else ServerEndNow();
    }

    protected void ServerBroadcast(Action<NetworkWriter> write)
    {
        if (!NetworkServer.active) return;
        NetworkServer.SendToAll(Pack(WorldEventMessage.Message, write));
    }

    protected void ServerSendTo(NetworkConnectionToClient conn, Action<NetworkWriter> write)
    {
        if (conn == null || !NetworkServer.active) return;
        conn.Send(Pack(WorldEventMessage.Message, write));
    }

    void SendState(byte kind)
    {
        if (NetworkServer.active) NetworkServer.SendToAll(Pack(kind, null));
    }

    WorldEventMessage Pack(byte kind, Action<NetworkWriter> write)
    {
        if (NetworkClient.active) EventDirector.RegisterClientHandler();
        NetworkWriter writer = new NetworkWriter();
        write?.Invoke(writer);
        EventDirector director = EventDirector.instance;
        return new WorldEventMessage
        {
            kind = kind,
            index = director != null ? director.IndexOf(this) : -1,
            payload = writer.ToArray()
        };
    }

    internal void ClientReceive(byte kind, NetworkReader reader)
    {
        if (kind == WorldEventMessage.Message) OnEventMessage(reader);
        else if (kind == WorldEventMessage.Started) OnEventStarted();
        else if (kind == WorldEventMessage.Stopped) OnEventStopped();
    }
}

// The message a world event's server side sends to its client side: kind (message, started,
// stopped), the event's index in EventDirector.Events and the payload the event wrote.
public struct WorldEventMessage : NetworkMessage
{
    public const byte Message = 0, Started = 1, Stopped = 2;
    public byte kind;
    public int index;
    public byte[] payload;
}
