// The host's part of a session, as the game does it: BepInEx loads the plug-ins, then the game hosts an
// endless run on a save slot with its lab scene. Used by the start (Program.cs) and by the tests.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class HostSession
{
    public const float Frame = 1f / 30f;
    public static MyNetworkManager Manager;
    public static LabScene Lab;
    public static EventDirector Director;
    public static Player Player;

    /// <summary>BepInEx: every plug-in type of the plug-in folder's assemblies, loaded onto the manager object.</summary>
    public static void LoadPlugins(string data)
    {
        Paths.ConfigPath = Path.Combine(data, "config");
        Application.persistentDataPath = Path.Combine(data, "persistent");
        SaveSlots.Folder = Path.Combine(data, "saves");
        foreach (string name in new[] { "Peers.dll", "EndlessContainment.dll" })
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, name));
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                Chainloader.Load(type);
            }
        }
    }

    /// <summary>The game: the endless mode chosen on a save slot, the lab scene loaded (with boxes deposit boxes),
    /// a host with a local player, the lab set up and its egg applied, and a
    /// continued slot's world loaded.</summary>
    public static Scene Start(int slot, bool newGame, int boxes = LabScene.DefaultBoxes)
    {
        GameMode.Set(GameModeKind.Incremental);
        SaveSlots.SelectedSlot = slot;
        IncrementalEgg.ResolveForHost(slot, newGame, 0);
        Scene scene = SceneManager.GetActiveScene();
        Lab = LabScene.Load(boxes);
        Director = Lab.Director;
        GameObject net = new GameObject("NetworkManager");
        VersionAuthenticator authenticator = net.AddComponent<VersionAuthenticator>();
        Manager = net.AddComponent<MyNetworkManager>();
        Manager.authenticator = authenticator;
        Manager.autoCreatePlayer = false;
        Manager.spawnPrefabs.AddRange(LabScene.SpawnPrefabs);
        Manager.StartHost();
        Player = AddPlayer(NetworkServer.localConnection, Lab.Quarters[0].SpawnPoint.position);
        ModeSetup.Apply(scene);
        IncrementalEgg.Apply(scene);
        IncrementalScene.Apply(scene);
        if (!newGame) SaveManager.Load(slot);
        Host.Step(Frame);
        return scene;
    }

    public static Player AddPlayer(NetworkConnectionToClient conn, Vector3 at)
    {
        Player player = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/PF_Player")).GetComponent<Player>();
        player.name = "Player";
        NetworkServer.AddPlayerForConnection(conn, player.gameObject);
        player.ServerTeleport(at, Quaternion.identity);
        return player;
    }

    /// <summary>Leaves the session: the host stops and the scene's objects go, the plug-ins stay loaded.</summary>
    public static void Stop()
    {
        if (Manager != null) Manager.StopHost();
        foreach (Scene scene in Enumerable.Range(0, SceneManager.sceneCount).Select(SceneManager.GetSceneAt))
            foreach (GameObject root in scene.GetRootGameObjects())
                if (root != Chainloader.ManagerObject) UnityEngine.Object.DestroyImmediate(root);
        Host.Step(Frame);
    }
}
