// Stand-in for the game's lab scene (host content, not rebuilt as a scene): what the scene holds that the
// plug-in reads, built in C# into the active scene when the host loads it. Networked scene objects carry
// the scene ids the editor would give them, so the server spawns them when it starts; what the editor
// serializes into private fields is set the same way here. The project assets the scene references (the
// egg sequence, terrain and deposit types, the lantern and beetle prefabs, the survey app) are made once.
//
// A main room floor around the lab (x and z within 8.5 of it, top at 0), and in its walls: a garage door
// east (wall section) with a side room floor beyond, a swing door west (wall section) with no floor
// beyond, a boarded swing door south with a side room floor beyond, and the workbot garage door north.
// Deposit boxes stand in the main room; a danger board with its readout and the outage card are there
// too. The egg stands at the lab's centre: mesh, terrain, material registry (a tissue and a plating
// type), membrane, deposits and progress, with the swap that carries a finished egg out, applied from the authored sequence (three size templates). The
// event director holds the game's world events: the power cut with its lantern item, the beetle swarm,
// the pipe burst, the eyeballs, the magnetic field and the tentacle.
using System;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

public sealed class LabScene
{
    public const int DefaultBoxes = 3;

    public GarageDoor East, Workbot;
    public SwingDoor West, South;
    public BoardedDoor Board;
    public CashInMachine[] Boxes;
    public DangerApp DangerBoard;
    public PowerOutageUI OutageCard;
    public EventDirector Director;
    public EggTerrain Terrain;
    public TerrainTypeRegistry Registry;
    public EggMembrane Membrane;
    public TerrainDepositManager Deposits;

    public static EggRecipe[] Templates;
    public static TerrainType Tissue, Plating;
    public static TerrainDepositType Ore, Geode, Crystal;
    public static Flashlight Lantern;
    public static Beetle BeetlePrefab;

    private static ShopItemData lanternItem;
    private static ulong sceneIds;

    /// <summary>Builds the scene's content into the active scene.</summary>
    public static LabScene Load(int boxes = DefaultBoxes)
    {
        if (Templates == null) MakeAssets();
        var lab = new LabScene();
        lab.BuildRoom(boxes);
        EggMeshGenerator egg = lab.BuildEgg();
        lab.BuildEvents(egg);
        return lab;
    }

    private static T Asset<T>(string name) where T : ScriptableObject
    {
        T asset = ScriptableObject.CreateInstance<T>();
        asset.name = name;
        return asset;
    }

    private static GameObject Prefab(string name, params Type[] with)
    {
        GameObject prefab = new GameObject(name);
        prefab.AddComponent<NetworkIdentity>();
        foreach (Type type in with) prefab.AddComponent(type);
        Host.MakeAsset(prefab);
        return prefab;
    }

    private static void MakeAssets()
    {
        TerrainDepositType Deposit(string name, ResourceType resource)
        {
            Geode geode = Prefab(name, typeof(Geode)).GetComponent<Geode>();
            geode.Resource = resource;
            TerrainDepositType type = Asset<TerrainDepositType>(name);
            type.resourceType = resource;
            type.freedDepositPrefab = geode;
            return type;
        }
        Ore = Deposit("Ore", ResourceType.Metal);
        Geode = Deposit("Geode", ResourceType.Geode);
        Crystal = Deposit("Crystal", ResourceType.Crystal);
        Templates = new[] { 2f, 2.5f, 3f }.Select((s, i) =>
        {
            EggRecipe recipe = Asset<EggRecipe>("Egg " + (i + 1));
            recipe.scale = s;
            recipe.warbleStrength = i + 1;
            recipe.deposits = new[] { new EggRecipe.DepositEntry { type = Ore, count = 2 } };
            return recipe;
        }).ToArray();
        EggSequence sequence = Asset<EggSequence>("EggSequence");
        sequence.eggs = Templates;
        Host.AddResource("Incremental/EggSequence", sequence);

        Shader lit = Shader.Find("Universal Render Pipeline/Lit");
        Tissue = Asset<TerrainType>("Tissue");
        Tissue.resourceType = ResourceType.Flesh;
        Tissue.material = new Material(lit);
        Plating = Asset<TerrainType>("Plating");
        Plating.resourceType = ResourceType.Metal;
        Plating.hard = true;
        Plating.material = new Material(lit);

        GameObject lantern = new GameObject("Lantern");
        lantern.AddComponent<NetworkIdentity>().assetId = 23001;
        GameObject lamp = new GameObject("Lamp");
        lamp.transform.SetParent(lantern.transform, false);
        lamp.AddComponent<Light>().range = 5f;
        lamp.AddComponent<ToggleableLight>();
        Lantern = lantern.AddComponent<Flashlight>();
        Host.MakeAsset(lantern);
        lanternItem = Asset<ShopItemData>("Lantern");
        lanternItem.spawnPrefab = lantern;
        BeetlePrefab = Prefab("Beetle", typeof(NavMeshAgent), typeof(Beetle)).GetComponent<Beetle>();

        GameObject survey = new GameObject("PF_App_Survey", typeof(RectTransform), typeof(SurveyApp));
        Host.MakeAsset(survey);
        Host.AddResource("Incremental/PF_App_Survey", survey);
    }

    private void BuildRoom(int boxes)
    {
        GameObject root = new GameObject("IncrementalLab");
        GameObject mat = new GameObject("DeliveryMat");
        mat.transform.SetParent(root.transform, false);
        root.AddComponent<IncrementalLab>().Mat = mat.transform;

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
        new GameObject("PowerCutController").AddComponent<PowerCutController>();
    }

    private EggMeshGenerator BuildEgg()
    {
        GameObject root = new GameObject("Egg");
        EggMeshGenerator mesh = root.AddComponent<EggMeshGenerator>();
        Registry = root.AddComponent<TerrainTypeRegistry>();
        Registry.SetTypes(new[] { Tissue, Plating });
        Terrain = root.AddComponent<EggTerrain>();
        Terrain.EggMesh = mesh;
        Terrain.TypeRegistry = Registry;
        Terrain.SetGrid(new Vector3Int(2, 2, 2), 23);
        Membrane = root.AddComponent<EggMembrane>();
        Deposits = root.AddComponent<TerrainDepositManager>();
        Deposits.Terrain = Terrain;
        Deposits.DepositTypes = new[] { Geode, Crystal };
        root.AddComponent<EggProgress>().Terrain = Terrain;
        Networked("Egg swap").AddComponent<IncrementalEggSwap>();
        return mesh;
    }

    private void BuildEvents(EggMeshGenerator egg)
    {
        GameObject root = Networked("EventDirector");
        Director = root.AddComponent<EventDirector>();
        PowerCutEvent cut = root.AddComponent<PowerCutEvent>();
        Serialize(cut, "lanternItem", lanternItem);
        BeetleSwarmEvent swarm = root.AddComponent<BeetleSwarmEvent>();
        Serialize(swarm, "beetlePrefab", BeetlePrefab);
        Serialize(swarm, "egg", egg);
        MagneticFieldEvent field = root.AddComponent<MagneticFieldEvent>();
        Serialize(field, "ripple", egg.gameObject.AddComponent<MagneticFieldRipple>());
        Serialize(field, "egg", egg);
        TentacleEvent tentacle = root.AddComponent<TentacleEvent>();
        Serialize(tentacle, "egg", egg);
        Serialize(Director, "events", new WorldEvent[]
        {
            cut, swarm, root.AddComponent<PipeBurstEvent>(), root.AddComponent<EyeballEvent>(), field, tentacle,
        });
    }

    /// <summary>What the editor serializes into a private field of the component.</summary>
    private static void Serialize(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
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
