// Stand-in for the game's Player (host program, not rebuilt): the networked crew member on the
// player object (next to PlayerController, PlayerItemHolder and NetworkItemSync). Its position is
// its character's transform, and its view camera is on for the local player; it can be teleported,
// ragdolled for a while, put to sleep in a bed, and it owns the gameplay input switch.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class Player : NetworkBehaviour
{
    static readonly List<Player> all = new List<Player>();
    public static IReadOnlyList<Player> All => all;

    public static Player Local
    {
        get
        {
            NetworkIdentity local = NetworkClient.localPlayer;
            if (local != null && local.TryGetComponent(out Player player)) return player;
            return all.FirstOrDefault(p => p != null && p.isLocalPlayer);
        }
    }

    // The gameplay action map the player's input runs through.
    public sealed class InputMap
    {
        public bool enabled { get; private set; } = true;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    [SerializeField] PlayerCharacter character;
    [SerializeField] Camera viewCamera;
    public PlayerController playerController;
    public readonly InputMap GameplayInput = new InputMap();

    float _ragdollUntil = float.NegativeInfinity;
    bool _asleep;
    bool _detached;
    bool _inputReady = true;

    public InteractionStation CurrentStation { get; set; }
    public PlayerItemHolder ItemHolder => GetComponent<PlayerItemHolder>();
    public HeldItem HeldItem => ItemHolder != null ? ItemHolder.CurrentItem : null;
    public Camera ViewCamera => viewCamera != null ? viewCamera : GetComponentInChildren<Camera>();
    public Vector3 WorldPosition => character != null ? character.transform.position : transform.position;
    public bool IsRagdolled => Time.time < _ragdollUntil;
    public bool IsAsleep => _asleep;
    public bool IsDetached { get => _detached; set => _detached = value; }
    public bool IsInputReady => _inputReady && !_detached;

    void Awake()
    {
        if (playerController == null) playerController = GetComponent<PlayerController>();
        // The prefab links both ways; a controller added before its Player finds it here.
        if (playerController != null && playerController.player == null) playerController.player = this;
        if (character == null) character = GetComponentInChildren<PlayerCharacter>();
    }

    // The local player's view (its camera and the screen's shaker) is switched on; the others' stay off.
    public override void OnStartLocalPlayer()
    {
        if (viewCamera != null) viewCamera.gameObject.SetActive(true);
    }

    void OnEnable() { if (!all.Contains(this)) all.Add(this); }
    void OnDisable() => all.Remove(this);

    void Update()
    {
        if (IsRagdolled) StowFromRagdollHands();
    }

    public PlayerCharacter GetCharacter() => character;

    public void RestoreGameplayInput() => GameplayInput.Enable();

    public void ServerTeleport(Vector3 position, Quaternion rotation)
    {
        Transform moved = character != null ? character.transform : transform;
        moved.SetPositionAndRotation(position, rotation);
        if (character != null) character.OnTeleported(position, rotation);
    }

    public void ServerRagdoll(float duration, Vector3 impulse, Vector3 point)
    {
        UserCode_TargetRagdoll__NetworkConnectionToClient__Single__Vector3__Vector3(connectionToClient, duration, impulse, point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_TargetRagdoll__NetworkConnectionToClient__Single__Vector3__Vector3(NetworkConnectionToClient conn, float duration, Vector3 impulse, Vector3 point)
    {
        EmptyHandsForRagdoll();
        _ragdollUntil = Time.time + Mathf.Max(0f, duration);
        if (character != null) character.ApplyRagdollImpulse(impulse, point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EmptyHandsForRagdoll()
    {
        PlayerItemHolder holder = ItemHolder;
        HeldItem held = holder != null ? holder.CurrentItem : null;
        if (held == null) return;
        NetworkItemSync sync = holder.networkSync;
        if (sync != null) sync.ServerTakeItem(held);
        held.ServerReleaseToWorld();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StowFromRagdollHands()
    {
        PlayerItemHolder holder = ItemHolder;
        HeldItem held = holder != null ? holder.CurrentItem : null;
        if (held == null || holder.networkSync == null) return;
        holder.networkSync.ServerPutInPocket(held);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdRequestSleepInBed__Vector3(Vector3 bedPosition)
    {
        if (IsRagdolled || IsDetached) return;
        _asleep = true;
        ServerTeleport(bedPosition, transform.rotation);
    }
}
