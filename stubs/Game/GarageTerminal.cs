// Stand-in for the game's GarageTerminal (host program, not rebuilt): buys and unlocks a garage bay by
// holding its button; an unlocked bay opens its doors. The price comes from a provider component.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class GarageTerminal : NetworkBehaviour
{
    [Serializable]
    public class SaveData
    {
        public bool unlocked;
    }

    [SerializeField] private string terminalId = "";
    [SerializeField] private List<Door> _doors = new List<Door>();
    [SerializeField] private MonoBehaviour _priceProvider;
    [SerializeField] private float holdSeconds = 1.5f;
    private bool _unlocked;
    private float _holdUntil = -1f;

    public string TerminalId { get => terminalId; set => terminalId = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer()
    {
        base.OnStartServer();
        if (_unlocked)
            OpenDoors();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerBeginHold()
    {
        if (!_unlocked)
            _holdUntil = Time.time + holdSeconds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerForceUnlock()
    {
        _unlocked = true;
        _holdUntil = -1f;
        OpenDoors();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadSaveData(SaveData data)
    {
        if (data == null)
            return;
        _unlocked = data.unlocked;
        if (_unlocked)
            OpenDoors();
    }

    private void Update()
    {
        if (_holdUntil >= 0f && Time.time >= _holdUntil)
            ServerForceUnlock();
    }

    private void OpenDoors()
    {
        foreach (Door door in _doors)
            if (door != null)
                door.ServerOpen();
    }
}
