// The host's part for the lab jobs: the game's lab scene content, built in C# before the session starts;
// its networked objects carry scene ids, so the server spawns them when it starts. A main room
// floor around the lab (x and z within 8.5 of it, top at 0), and in its walls: a garage door east
// (wall section) with a side room floor beyond, a swing door west (wall section) with no floor beyond,
// a boarded swing door south with a side room floor beyond, and the workbot garage door north. Deposit
// boxes stand in the main room; a danger board, the outage card and the survey prefab are there too.
using System.Linq;
using Mirror;
using UnityEngine;

namespace EndlessContainment.Tests;

internal sealed class LabScene
{
    public GarageDoor East, Workbot;
    public SwingDoor West, South;
    public BoardedDoor Board;
    public CashInMachine[] Boxes;
    public DangerApp DangerBoard;
    public PowerOutageUI OutageCard;

    private static GameObject surveyTemplate;
    private static ulong sceneIds;

    /// <summary>Builds the scene (plus what furnish adds) and hosts the session on it.</summary>
    public static LabScene Start(int slot, bool newGame, int boxes = 0, System.Action furnish = null)
    {
        var lab = new LabScene();
        lab.Build(boxes);
        furnish?.Invoke();
        HostSession.Start(slot, newGame);
        return lab;
    }

    /// <summary>Runs frames until the facility's survey has placed the consoles.</summary>
    public static Facility Survey()
    {
        for (int i = 0; i < 100 && (Facility.Instance == null || !Facility.Instance.Surveyed); i++) Host.Step(0.1f);
        Xunit.Assert.True(Facility.Instance != null && Facility.Instance.Surveyed, "The facility was not surveyed.");
        return Facility.Instance;
    }

    private void Build(int boxes)
    {
        Floor("Main floor", new Vector3(0f, -0.25f, 0f), new Vector3(17f, 0.5f, 17f));
        Floor("East room floor", new Vector3(11.5f, -0.25f, 0f), new Vector3(6f, 0.5f, 8f));
        Floor("South room floor", new Vector3(0f, -0.25f, -11.5f), new Vector3(8f, 0.5f, 6f));
        East = Door<GarageDoor>("lab_east", new Vector3(8f, 0f, 0f), Vector3.right);
        West = Door<SwingDoor>("lab_west", new Vector3(-8f, 0f, 0f), Vector3.left);
        South = Door<SwingDoor>("lab_south", new Vector3(0f, 0f, -8f), Vector3.back);
        Workbot = Door<GarageDoor>("workbot_garage", new Vector3(0f, 0f, 8f), Vector3.forward);
        Section(East);
        Section(West);
        GameObject planks = Networked("Planks");
        planks.transform.position = South.transform.position;
        Board = planks.AddComponent<BoardedDoor>();
        Board.SwingDoor = South;
        Workbot.ServerOpen();

        Boxes = new CashInMachine[boxes];
        for (int i = 0; i < boxes; i++)
        {
            GameObject box = Networked("Deposit box " + i);
            box.transform.position = new Vector3(-4f + 2f * i, 0f, 5f);
            Boxes[i] = box.AddComponent<CashInMachine>();
            Boxes[i].Index = (byte)i;
        }

        GameObject board = new GameObject("Danger board", typeof(RectTransform));
        DangerBoard = board.AddComponent<DangerApp>();
        new GameObject("Heat readout", typeof(RectTransform)).transform.SetParent(board.transform, false);
        OutageCard = new GameObject("Outage card").AddComponent<PowerOutageUI>();
        if (surveyTemplate == null)
        {
            surveyTemplate = new GameObject("PF_App_Survey", typeof(RectTransform), typeof(SurveyApp));
            Object.DontDestroyOnLoad(surveyTemplate);
        }
        Host.AddResource("Incremental/PF_App_Survey", surveyTemplate);
    }

    /// <summary>A scene object with a NetworkIdentity and the scene id the editor would give it.</summary>
    private static GameObject Networked(string name)
    {
        GameObject go = new GameObject(name);
        go.AddComponent<NetworkIdentity>().sceneId = ++sceneIds;
        return go;
    }

    private static void Floor(string name, Vector3 centre, Vector3 size)
    {
        BoxCollider floor = new GameObject(name).AddComponent<BoxCollider>();
        floor.transform.position = centre;
        floor.size = size;
    }

    /// <summary>A door facing out of the main room, with its doorway box and a leaf across the doorway.</summary>
    private static T Door<T>(string id, Vector3 at, Vector3 outward) where T : Door
    {
        GameObject go = Networked(id);
        go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(outward));
        BoxCollider doorway = go.AddComponent<BoxCollider>();
        doorway.isTrigger = true;
        doorway.center = new Vector3(0f, 1.1f, 0f);
        doorway.size = new Vector3(2f, 2.2f, 0.3f);
        GameObject leaf = new GameObject("Leaf");
        leaf.transform.SetParent(go.transform, false);
        BoxCollider blocker = leaf.AddComponent<BoxCollider>();
        blocker.center = new Vector3(0f, 1.1f, 0f);
        blocker.size = new Vector3(2f, 2.2f, 0.1f);
        T door = go.AddComponent<T>();
        door.DoorId = id;
        door.Leaf = blocker;
        if (door is GarageDoor garage) garage.DoorwayCollider = doorway;
        if (door is SwingDoor swing) swing.DoorwayCollider = doorway;
        return door;
    }

    private static void Section(Door door)
    {
        GameObject go = new GameObject(door.DoorId + " section");
        LabWallSection section = go.AddComponent<LabWallSection>();
        section.Door = door;
        section.Sign = new GameObject("Sign");
        section.Sign.transform.SetParent(go.transform, false);
        section.Cover = new GameObject("Cover");
        section.Cover.transform.SetParent(go.transform, false);
        section.Cover.SetActive(false);
    }
}
