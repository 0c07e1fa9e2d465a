// Stand-in for the game's ComputerStation (host program, not rebuilt): a desk computer a player enters;
// it runs apps on its screen and reads the badge of the player who enters at its badge reader.
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class ComputerStation : InteractionStation
{
    [SerializeField] private Transform keyboardPoint;
    [SerializeField] private Transform mouseObject;
    [SerializeField] private Transform screen;
    [SerializeField] private BadgeReader badgeReader;
    private readonly List<ComputerApp> _apps = new List<ComputerApp>();

    public Transform KeyboardPoint { get => keyboardPoint; set => keyboardPoint = value; }
    public BadgeReader BadgeReader { get => badgeReader; set => badgeReader = value; }
    public IReadOnlyList<ComputerApp> Apps => _apps;

    protected override void OnEntered(Player player)
    {
        if (badgeReader != null)
            badgeReader.SignIn(player);
    }

    public ComputerApp SpawnApp(GameObject prefab, int difficulty, Action onSolved, Action onCancelled)
    {
        if (prefab == null)
            return null;
        GameObject instance = UnityEngine.Object.Instantiate(prefab, screen != null ? screen : transform, false);
        ComputerApp app = instance.GetComponent<ComputerApp>();
        if (app == null)
        {
            UnityEngine.Object.Destroy(instance);
            return null;
        }
        app.Open(this, prefab, difficulty, onSolved, onCancelled);
        _apps.Add(app);
        if (NetworkServer.active && instance.GetComponent<NetworkIdentity>() != null)
            NetworkServer.Spawn(instance);
        return app;
    }

    public void CloseApp(ComputerApp app)
    {
        if (app == null || !_apps.Remove(app))
            return;
        app.Closed();
        if (NetworkServer.active && app.netId != 0)
            NetworkServer.Destroy(app.gameObject);
        else
            UnityEngine.Object.Destroy(app.gameObject);
    }
}
