// Stand-in for the game's lab scene (host content, not rebuilt as a scene): what the scene holds that the
// plug-in reads, built in C# into the active scene when the host loads it. Networked scene objects carry
// the scene ids the editor would give them, so the server spawns them when it starts; what the editor
// serializes into private fields is set the same way here. The project assets the scene and the game use
// (the egg sequence, terrain and deposit types, the prefabs, the survey app, the coat catalog and coat
// shader, the sedation puzzle, the hit effects, the tool tiers and role upgrades) are made once.
//
// A main room floor around the lab (x and z within 8.5 of it, top at 0), and in its walls: a garage door
// east (wall section) with a side room floor beyond, a swing door west (wall section) with no floor
// beyond, a boarded swing door south with a side room floor beyond, and the workbot garage door north.
// Deposit boxes stand along the main room's north wall, clear of the egg; a danger board with its readout
// and the outage card are there too. The egg stands at the lab's centre: mesh, terrain with its network
// sync and heal director, material registry (a tissue and a plating type), membrane, deposits, progress
// and the sweep of its last crumbs, its shell with six plates, and the swap that carries a finished egg
// out, applied from the authored sequence (three size templates). The event director holds the game's
// world events: the power cut with its lantern item, the beetle swarm, the pipe burst, the eyeballs and
// the magnetic field (both shake consequences) and the tentacle; the agitation gauge and the creature
// warning with its sedation computer drive them. In the main room's corners, clear of the egg: the
// delivery mat under its hatch, the recycler, the sedation computer, and the tool and uniform shops; a
// tool rack by the mat, the collector depot, a collector in the east room, and a purchased delivery drone
// at its pad by the east wall. A pipe with two leaks runs along the east wall; a lamp hangs over the egg;
// the flood's water covers the main floor. The crew quarters, each with its floor, lie beyond the south
// wall. The story content that the mode setup removes or puts out of service: story-only pieces, a
// scanner desk, an egg stand, a story shop, the selling and shredding machines (by the south wall, each
// with its intake), the cart and exit machines, a solid cart seat, the bot fleet with its garage terminal
// and the daily tasks. Doorways and intakes are trigger volumes on the Ignore Raycast layer. The tool
// tiers, the role upgrades and the player prefab are in Resources where the game loads them (the player
// with its view camera and screen shaker, body and coat); the chicken, tool, lantern and puzzle prefabs
// are the network manager's spawnable prefabs (SpawnPrefabs).
using System;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

public sealed class LabScene
{
    public const int DefaultBoxes = 3;
    // The layer of the trigger volumes (doorways, hoppers), which the interact ray passes through.
    private const int IgnoreRaycast = 2;

    public GarageDoor East, Workbot;
    public AgitationManager Gauge;
    public EggTerrainSync Egg;
    public EggShellSync Shell;
    public ShopDelivery Hatch;
    public Light Lamp;
    public ComputerStation Sedation;
    public CreatureWarningDirector Warning;
    public QuartersRoom[] Quarters;
    public BurstPipe Pipe;
    public IncrementalTank Tank;
    public ToolRecycler Recycler;
    public UpgradePanel Upgrades;
    public CartCargoBed Rack;
    public CollectorDepot Depot;
    public IncrementalCollector Collector;
    public DeliveryDrone Drone;
    public CoatWardrobeManager Coats;
    public CoatShopApp CoatShop;
    public BadgeReader Badge;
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
    public static ToolTierList Tools;
    public static readonly System.Collections.Generic.List<GameObject> SpawnPrefabs = new System.Collections.Generic.List<GameObject>();

    private static ShopItemData lanternItem;
    private static GameObject puzzle;
    private static CoatCatalog catalog;
    private static SoundDefinition hatchSound;
    private static Shader coatShader;
    private static ulong sceneIds;

    /// <summary>Builds the scene's content into the active scene.</summary>
    public static LabScene Load(int boxes = DefaultBoxes)
    {
        if (Templates == null) MakeAssets();
        var lab = new LabScene();
        lab.BuildRoom(boxes);
        EggMeshGenerator egg = lab.BuildEgg();
        lab.BuildEvents(egg);
        lab.BuildMachines();
        lab.BuildStory();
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
            Geode geode = Prefab(name, typeof(BoxCollider), typeof(Rigidbody), typeof(Geode)).GetComponent<Geode>();
            geode.GetComponent<BoxCollider>().size = Vector3.one * 0.3f;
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
        lantern.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.3f, 0.2f);
        lantern.AddComponent<Rigidbody>();
        GameObject lamp = new GameObject("Lamp");
        lamp.transform.SetParent(lantern.transform, false);
        lamp.AddComponent<Light>().range = 5f;
        lamp.AddComponent<ToggleableLight>();
        Lantern = lantern.AddComponent<Flashlight>();
        Host.MakeAsset(lantern);
        lanternItem = Asset<ShopItemData>("Lantern");
        lanternItem.spawnPrefab = lantern;
        BeetlePrefab = Prefab("Beetle", typeof(NavMeshAgent), typeof(Beetle)).GetComponent<Beetle>();
        GameObject hen = Prefab("Chicken", typeof(BoxCollider), typeof(Rigidbody), typeof(Chicken));
        hen.GetComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.5f);
        hen.GetComponent<NetworkIdentity>().assetId = 24001;
        SpawnPrefabs.Add(hen);
        SpawnPrefabs.Add(lantern);
        puzzle = Prefab("Sedation puzzle", typeof(ComputerApp));
        puzzle.GetComponent<NetworkIdentity>().assetId = 25001;
        SpawnPrefabs.Add(puzzle);
        hatchSound = Asset<SoundDefinition>("Hatch doors");
        catalog = Asset<CoatCatalog>("Coats");
        catalog.Entries = new[] { "standard", "lab", "night" }.Select((id, i) =>
            new CoatCatalogEntry { id = id, nameKey = id, priceCents = 1000 * (i + 1), ownedByDefault = i == 0 }).ToArray();
        coatShader = Shader.Find("Game/Coat");
        coatShader.AddProperty("_CoatColor", UnityEngine.Rendering.ShaderPropertyType.Color);
        coatShader.AddProperty("_Metallic", UnityEngine.Rendering.ShaderPropertyType.Range);
        coatShader.AddProperty("_Smoothness", UnityEngine.Rendering.ShaderPropertyType.Range);
        // The hit effects: one for each authored layer and one for any terrain.
        HitEffectProfile Hit(string name)
        {
            HitEffectProfile profile = Asset<HitEffectProfile>(name);
            profile.sound = Asset<SoundDefinition>(name);
            return profile;
        }
        HitEffectProfileSet effects = Asset<HitEffectProfileSet>("HitEffects");
        effects.entries = new[]
        {
            new HitEffectProfileSet.Entry { surface = SurfaceType.Terrain, layers = new TerrainLayerSet(Tissue), profile = Hit("Tissue hit") },
            new HitEffectProfileSet.Entry { surface = SurfaceType.Terrain, layers = new TerrainLayerSet(Plating), profile = Hit("Plating hit") },
            new HitEffectProfileSet.Entry { surface = SurfaceType.Terrain, profile = Hit("Terrain hit") },
        };
        Host.AddResource("HitEffects", effects);
        MakeTools(lit);
        MakePlayer();

        GameObject survey = new GameObject("PF_App_Survey", typeof(RectTransform), typeof(SurveyApp));
        Host.MakeAsset(survey);
        Host.AddResource("Incremental/PF_App_Survey", survey);
    }

    /// <summary>The tool shop's tiers (each prefab a spawnable project asset) and the role upgrades, in Resources.</summary>
    private static void MakeTools(Shader lit)
    {
        // Shovels are soft tools that break the tissue, pickaxes sharp ones that break the plating too.
        (string key, string name, Type type, int cents)[] tiers =
        {
            ("shovel1", "MK1 shovel", typeof(Shovel), 2500), ("shovel2", "MK2 shovel", typeof(Shovel), 7500),
            ("pickaxe1", "MK1 pickaxe", typeof(Pickaxe), 5000), ("pickaxe2", "MK2 pickaxe", typeof(Pickaxe), 10000),
            ("rig1", "Mining rig", typeof(MiningRig), 25000), ("dynamite1", "Dynamite", typeof(Dynamite), 1500),
            ("launcher1", "Dynamite launcher", typeof(DynamiteLauncher), 15000), ("jackhammer1", "Jackhammer", typeof(Jackhammer), 30000),
        };
        Tools = Asset<ToolTierList>("ToolTiers");
        Tools.tiers = tiers.Select((tier, i) =>
        {
            GameObject prefab = new GameObject(tier.key);
            prefab.AddComponent<NetworkIdentity>().assetId = 33001u + (uint)i;
            prefab.AddComponent<Rigidbody>();
            // The handle and the head are separate parts, each with its own material.
            foreach ((string part, Vector3 at, Vector3 size) in new[] { ("Handle", Vector3.zero, new Vector3(0.05f, 0.9f, 0.05f)), ("Head", Vector3.up * 0.45f, new Vector3(0.3f, 0.08f, 0.08f)) })
            {
                GameObject mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
                mesh.name = part;
                mesh.transform.SetParent(prefab.transform, false);
                mesh.transform.localPosition = at;
                mesh.transform.localScale = size;
                mesh.GetComponent<Renderer>().sharedMaterial = new Material(lit) { name = part == "Head" ? "Steel" : "Wood" };
            }
            HeldItem item = (HeldItem)prefab.AddComponent(tier.type);
            Host.MakeAsset(prefab);
            SpawnPrefabs.Add(prefab);
            bool sharp = tier.type == typeof(Pickaxe), soft = tier.type == typeof(Shovel);
            return new ToolTierList.Tier
            {
                key = tier.key, displayName = tier.name, prefab = item, priceCents = tier.cents, stocked = tier.type == typeof(Dynamite),
                role = sharp ? ToolTierList.Role.Sharp : soft ? ToolTierList.Role.Soft : ToolTierList.Role.None,
                breaks = sharp ? new[] { Tissue, Plating } : soft ? new[] { Tissue } : Array.Empty<TerrainType>(),
            };
        }).ToArray();
        Host.AddResource("Incremental/ToolTiers", Tools);
        RoleUpgradeList roles = Asset<RoleUpgradeList>("RoleUpgrades");
        roles.upgrades = new[]
        {
            new RoleUpgradeList.Upgrade { key = "speed", stat = RoleUpgradeList.Stat.MoveSpeed },
            new RoleUpgradeList.Upgrade { key = "budget", stat = RoleUpgradeList.Stat.ToolBudget },
        };
        Host.AddResource("Incremental/RoleUpgrades", roles);
    }

    /// <summary>The player prefab (Resources "Prefabs/PF_Player"): the networked player with its character, whose
    /// capsule, body model and footstep emitter make the body that others see, hit and hear.</summary>
    private static void MakePlayer()
    {
        GameObject player = new GameObject("PF_Player");
        player.AddComponent<NetworkIdentity>();
        player.AddComponent<PlayerController>();
        player.AddComponent<NetworkItemSync>();
        player.AddComponent<PlayerItemHolder>();
        GameObject character = Child(player, "Character", Vector3.zero).gameObject;
        character.AddComponent<PlayerCharacter>();
        CapsuleCollider capsule = character.AddComponent<CapsuleCollider>();
        capsule.center = Vector3.up * 0.9f;
        capsule.height = 1.8f;
        capsule.radius = 0.35f;
        character.AddComponent<PlayerFootstepEmitter>();
        // The view, switched on for the local player only: its camera and the screen's shaker.
        GameObject view = Child(character, "View", Vector3.up * 1.6f).gameObject;
        view.SetActive(false);
        Camera camera = view.AddComponent<Camera>();
        view.AddComponent<EZCameraShake.CameraShaker>();
        GameObject body = Child(character, "Body", Vector3.zero).gameObject;
        SkinnedMeshRenderer mesh = body.AddComponent<SkinnedMeshRenderer>();
        mesh.sharedMesh = Primitives.MeshFor(PrimitiveType.Capsule);
        PlayerCharacterModel model = body.AddComponent<PlayerCharacterModel>();
        Serialize(model, "bodyMesh", mesh);
        Serialize(model, "coatRenderer", Outfit(body, "Coat"));
        Serialize(player.AddComponent<Player>(), "viewCamera", camera);
        Host.MakeAsset(player);
        Host.AddResource("Prefabs/PF_Player", player);
    }

    /// <summary>A coat on the game's coat shader, whose colour, metal and gloss the wardrobe sets.</summary>
    private static Renderer Outfit(GameObject parent, string name)
    {
        SkinnedMeshRenderer coat = Child(parent, name, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        coat.sharedMesh = Primitives.MeshFor(PrimitiveType.Capsule);
        coat.sharedMaterial = new Material(coatShader);
        return coat;
    }

    private void BuildRoom(int boxes)
    {
        GameObject root = new GameObject("IncrementalLab");
        GameObject mat = new GameObject("DeliveryMat");
        mat.transform.SetParent(root.transform, false);
        mat.transform.localPosition = new Vector3(-7f, 0f, -7f);
        root.AddComponent<IncrementalLab>().Mat = mat.transform;

        Floor("Main floor", new Vector3(0f, -0.25f, 0f), new Vector3(17f, 0.5f, 17f));
        Floor("East room floor", new Vector3(11.5f, -0.25f, 0f), new Vector3(6f, 0.5f, 8f));
        Floor("South room floor", new Vector3(0f, -0.25f, -11.5f), new Vector3(8f, 0.5f, 6f));
        East = Door<GarageDoor>("lab_east", new Vector3(8f, 0f, 0f), Vector3.right);
        West = Door<SwingDoor>("lab_west", new Vector3(-8f, 0f, 0f), Vector3.left);
        South = Door<SwingDoor>("lab_south", new Vector3(0f, 0f, -8f), Vector3.back);
        Workbot = Door<GarageDoor>("workbot_garage", new Vector3(0f, 0f, 8f), Vector3.forward, true);
        Section(East);
        Section(West);
        GameObject planks = Networked("Planks");
        planks.transform.position = South.transform.position;
        Board = planks.AddComponent<BoardedDoor>();
        Board.SwingDoor = South;

        Boxes = new CashInMachine[boxes];
        for (int i = 0; i < boxes; i++)
        {
            GameObject box = Networked("Deposit box " + i);
            box.transform.position = new Vector3(-6f + 1.5f * i, 0f, 7.5f);
            Solid(box, new Vector3(0.8f, 1f, 0.8f));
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
        GameObject root = new GameObject("Egg", typeof(NetworkIdentity));
        EggMeshGenerator mesh = root.AddComponent<EggMeshGenerator>();
        Registry = root.AddComponent<TerrainTypeRegistry>();
        Registry.SetTypes(new[] { Tissue, Plating });
        Terrain = root.AddComponent<EggTerrain>();
        Terrain.EggMesh = mesh;
        Terrain.TypeRegistry = Registry;
        Terrain.SetGrid(new Vector3Int(2, 2, 2), 23);
        root.GetComponent<NetworkIdentity>().sceneId = ++sceneIds;
        Egg = root.AddComponent<EggTerrainSync>();
        Egg.Terrain = Terrain;
        root.AddComponent<EggHealDirector>();
        Membrane = root.AddComponent<EggMembrane>();
        Deposits = root.AddComponent<TerrainDepositManager>();
        Deposits.Terrain = Terrain;
        Deposits.DepositTypes = new[] { Geode, Crystal };
        GameObject shell = Networked("Egg shell");
        EggShellManager plates = shell.AddComponent<EggShellManager>();
        for (int i = 0; i < 6; i++)
            plates.AddChunk(i, Quaternion.Euler(0f, 60f * i, 0f) * new Vector3(0f, 1f, IncrementalEgg.BaseRadius * 2f), 0.17f);
        Shell = shell.AddComponent<EggShellSync>();
        EggProgress progress = root.AddComponent<EggProgress>();
        progress.Terrain = Terrain;
        progress.Shell = plates;
        Serialize(root.AddComponent<EggSweep>(), "_progress", progress);
        IncrementalEggSwap swap = Networked("Egg swap").AddComponent<IncrementalEggSwap>();
        Serialize(swap, "_terrainSync", Egg);
        Serialize(swap, "shellSync", Shell);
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
        field.ShakeConsequence = true;
        EyeballEvent eyes = root.AddComponent<EyeballEvent>();
        eyes.ShakeConsequence = true;
        TentacleEvent tentacle = root.AddComponent<TentacleEvent>();
        Serialize(tentacle, "egg", egg);
        Serialize(Director, "events", new WorldEvent[]
        {
            cut, swarm, root.AddComponent<PipeBurstEvent>(), eyes, field, tentacle,
        });
    }

    private void BuildMachines()
    {
        Gauge = Networked("Agitation").AddComponent<AgitationManager>();
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("Impact effects").AddComponent<ImpactCFX.ImpactCFXGlobal>();
        new GameObject("PA").AddComponent<PADirector>();
        new GameObject("Intercom").AddComponent<IncrementalAnnouncements>();
        new GameObject("HUD").AddComponent<HudWaypoints>();
        Tank = new GameObject("Tank").AddComponent<IncrementalTank>();
        // The flood's water covers the main room's floor.
        GameObject flood = Networked("Flood");
        Transform water = Child(flood, "Water", Vector3.zero);
        water.localScale = new Vector3(17f, 0.01f, 17f);
        water.gameObject.AddComponent<MeshFilter>().sharedMesh = Primitives.MeshFor(PrimitiveType.Cube);
        Serialize(flood.AddComponent<LabFlood>(), "waterRenderer", water.gameObject.AddComponent<MeshRenderer>());
        GameObject bake = new GameObject("Bake light", typeof(IncrementalBakeLight));
        bake.transform.position = new Vector3(0f, 4f, 0f);
        Lamp = Child(bake, "Lamp", Vector3.zero).gameObject.AddComponent<Light>();

        Transform mat = IncrementalLab.Instance.Mat;
        GameObject hatch = Networked("Delivery hatch");
        hatch.transform.position = mat.position + Vector3.up * 3f;
        Hatch = hatch.AddComponent<ShopDelivery>();
        Hatch.MatPoint = mat;
        Serialize(Hatch, "openSound", hatchSound);

        GameObject pipe = Networked("Pipe east");
        pipe.transform.position = new Vector3(7.5f, 1f, 3f);
        Pipe = pipe.AddComponent<BurstPipe>();
        Pipe.SaveId = "pipe-east";
        Pipe.Leaks = new[] { -0.5f, 0.5f }.Select(z =>
        {
            GameObject spot = Child(pipe, "Leak", new Vector3(0f, 0f, z)).gameObject;
            SphereCollider reach = spot.AddComponent<SphereCollider>();
            reach.radius = 0.15f;
            reach.isTrigger = true;
            PipeLeak leak = spot.AddComponent<PipeLeak>();
            leak.Pipe = Pipe;
            return leak;
        }).ToArray();

        // The recycler: the hopper's trigger, and the intake from its start to its end.
        GameObject recycler = Networked("Recycler");
        recycler.transform.position = new Vector3(7f, 0f, -7f);
        Recycler = recycler.AddComponent<ToolRecycler>();
        Recycler.EnterStart = Child(recycler, "Enter start", new Vector3(0f, 1f, 0f));
        Recycler.EnterEnd = Child(recycler, "Enter end", new Vector3(0.5f, 0.5f, 0f));
        Transform hopper = Child(recycler, "Hopper", new Vector3(0f, 1f, 0.6f));
        hopper.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        hopper.gameObject.layer = IgnoreRaycast;
        Recycler.DetectionTrigger = hopper.gameObject.AddComponent<CollisionEventForwarder>();

        // A tool rack on the west wall by the mat.
        GameObject rack = Networked("Tool rack");
        rack.transform.position = new Vector3(-7.5f, 1f, -4f);
        Rack = Woken<CartCargoBed>(rack, bed => bed.Slots = new[] { -0.5f, 0f, 0.5f }.Select(z => Child(rack, "Slot", new Vector3(0.2f, 0f, z))).ToArray());
        rack.AddComponent<ToolRackSpot>();

        // The collector depot, and a collector in the east room driving to it.
        GameObject depot = Networked("Collector depot");
        depot.transform.position = new Vector3(-6f, 0f, 2f);
        Depot = depot.AddComponent<CollectorDepot>();
        GameObject bot = Networked("Collector");
        bot.transform.position = new Vector3(12f, 0f, 0f);
        Collector = bot.AddComponent<IncrementalCollector>();
        Serialize(Collector, "_driver", bot.AddComponent<CollectorDriver>());
        Serialize(Collector, "depot", Depot);
        GameObject drone = Networked("Delivery drone");
        drone.transform.position = new Vector3(7f, 0f, -4f);
        Drone = drone.AddComponent<DeliveryDrone>();
        Drone.IsPurchased = true;

        // The sedation computer, whose puzzle calms the creature warning, and the warning's alarm.
        GameObject sedation = Networked("Sedation computer");
        sedation.transform.position = new Vector3(7f, 0f, 7f);
        Solid(sedation, new Vector3(0.8f, 1.2f, 0.8f));
        Sedation = sedation.AddComponent<ComputerStation>();
        Light alarm = Child(sedation, "Alarm light", Vector3.up * 2.5f).gameObject.AddComponent<Light>();
        alarm.enabled = false;
        Warning = Networked("Creature warning").AddComponent<CreatureWarningDirector>();
        Serialize(Warning, "calmingStation", new CreatureWarningDirector.Terminal { station = Sedation, waypoint = Child(sedation, "Waypoint", Vector3.up * 2f), alarm = alarm });
        Serialize(Warning, "puzzlePrefabs", new[] { puzzle });

        // The tool shop's terminal with its upgrade panel, one row per tier.
        GameObject terminal = new GameObject("Upgrade terminal", typeof(UpgradeTerminal));
        terminal.transform.position = new Vector3(-7f, 0f, 5.5f);
        Solid(terminal, new Vector3(0.8f, 1.2f, 0.8f));
        Upgrades = Child(terminal, "Upgrade panel", Vector3.up).gameObject.AddComponent<UpgradePanel>();
        Serialize(Upgrades, "rows", Tools.tiers.Select((tier, i) =>
        {
            UpgradeRow row = Child(Upgrades.gameObject, tier.displayName + " row", Vector3.zero).gameObject.AddComponent<UpgradeRow>();
            row.Bind(i, true);
            row.stateText = row.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            return row;
        }).ToList());
        Serialize(Upgrades, "nowValue", Child(Upgrades.gameObject, "Now value", Vector3.zero).gameObject.AddComponent<TMPro.TextMeshProUGUI>());
        Serialize(Upgrades, "detailNote", Child(Upgrades.gameObject, "Detail note", Vector3.zero).gameObject.AddComponent<TMPro.TextMeshProUGUI>());

        // The uniform shop: the wardrobe's coats, a computer with a badge reader running the shop.
        Coats = Woken<CoatWardrobeManager>(Networked("Coat wardrobe"), wardrobe => wardrobe.Catalog = catalog);
        ComputerStation station = new GameObject("Uniform computer").AddComponent<ComputerStation>();
        station.transform.position = new Vector3(-7f, 0f, 7f);
        Solid(station.gameObject, new Vector3(0.8f, 1.2f, 0.8f));
        Badge = station.BadgeReader = station.gameObject.AddComponent<BadgeReader>();
        RectTransform list = new GameObject("Coat list", typeof(RectTransform)).GetComponent<RectTransform>();
        CoatShop = Woken<CoatShopApp>(Networked("Uniform shop"), app => { app.Catalog = catalog; app.OwnerStation = station; app.CoatListContainer = list; });
    }

    /// <summary>The crew quarters beyond the south wall, and the story content the mode setup acts on.</summary>
    private void BuildStory()
    {
        GameObject wing = new GameObject("Quarters", typeof(StoryOnly));
        Quarters = new[] { new Vector3(-15f, 0f, -15f), new Vector3(15f, 0f, -15f) }.Select((at, i) =>
        {
            QuartersRoom room = Child(wing, "Quarters " + i, at).gameObject.AddComponent<QuartersRoom>();
            room.Index = i;
            room.SpawnPoint = Child(room.gameObject, "Spawn", Vector3.zero);
            Floor("Quarters " + i + " floor", at + Vector3.down * 0.25f, new Vector3(4f, 0.5f, 4f));
            GameObject door = Networked("Quarters door " + i);
            door.transform.position = at + new Vector3(0f, 0f, 2f);
            door.AddComponent<QuartersDoor>();
            return room;
        }).ToArray();
        Wardrobe locker = Child(Quarters[0].gameObject, "Wardrobe", new Vector3(1.5f, 0f, 0f)).gameObject.AddComponent<Wardrobe>();
        locker.OutfitRenderer = Outfit(locker.gameObject, "Preview outfit");
        Solid(locker.gameObject, new Vector3(0.8f, 2f, 0.6f));
        new GameObject("Poster", typeof(StoryOnly));

        // The resource scanner's computer with its keyboard on a desk, an egg stand, a story shop terminal.
        ComputerStation scanner = new GameObject("Scanner computer", typeof(ResourceScannerApp)).AddComponent<ComputerStation>();
        scanner.transform.position = new Vector3(-5f, 0.9f, -5f);
        scanner.KeyboardPoint = Child(scanner.gameObject, "Keyboard", Vector3.zero);
        GameObject desk = GameObject.CreatePrimitive(PrimitiveType.Cube);
        desk.name = "Desk";
        desk.transform.position = new Vector3(-5f, 0.4f, -5f);
        desk.transform.localScale = new Vector3(1.5f, 0.8f, 0.8f);
        GameObject stand = new GameObject("Egg stand", typeof(EggStand));
        stand.transform.position = new Vector3(5f, 0f, -5f);
        GameObject.CreatePrimitive(PrimitiveType.Cylinder).transform.SetParent(stand.transform, false);
        GameObject shop = new GameObject("Shop terminal", typeof(ComputerStation), typeof(ShopApp));
        shop.transform.position = new Vector3(3f, 0f, 7f);
        Solid(shop, new Vector3(0.8f, 1.2f, 0.8f));

        // The selling machine and the shredder by the south wall, each with its intake's trigger.
        Woken<DepositMachine>(Networked("Selling machine"), machine => Serialize(machine, "intakeTrigger", Intake(machine.gameObject, new Vector3(-4f, 0f, -7.5f))));
        Woken<ShreddingMachine>(Networked("Shredder"), machine => Serialize(machine, "intakeTrigger", Intake(machine.gameObject, new Vector3(4f, 0f, -7.5f))));
        Serialize(Networked("Cart terminal").AddComponent<CartTerminal>(), "cartPrefab", Prefab("Golf cart"));
        Networked("Exit door").AddComponent<ExitDoor>();
        GameObject seat = new GameObject("Cart seat");
        seat.transform.position = new Vector3(5f, 0f, 7f);
        Solid(seat, new Vector3(0.6f, 1f, 0.6f));
        seat.AddComponent<GolfCartDriverSeat>();
        new GameObject("Daily tasks").AddComponent<DailyTaskManager>();
        BotFleetManager fleet = new GameObject("Bot fleet").AddComponent<BotFleetManager>();
        GarageTerminal garage = Networked("Workbot garage terminal").AddComponent<GarageTerminal>();
        Serialize(garage, "_doors", new System.Collections.Generic.List<Door> { Workbot });
        Serialize(garage, "_priceProvider", fleet);
        Serialize(fleet, "pads", new[] { new BotFleetManager.Pad { terminal = garage } });
    }

    /// <summary>A scene object built inactive, filled as the editor serializes it, then woken.</summary>
    private static T Woken<T>(GameObject go, Action<T> fill) where T : Component
    {
        go.SetActive(false);
        T component = go.AddComponent<T>();
        fill(component);
        go.SetActive(true);
        return component;
    }

    /// <summary>A machine placed at a point, with an intake a metre up whose trigger entries are passed on.</summary>
    private static CollisionEventForwarder Intake(GameObject machine, Vector3 at)
    {
        machine.transform.position = at;
        Transform intake = Child(machine, "Intake", Vector3.up);
        intake.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        intake.gameObject.layer = IgnoreRaycast;
        return intake.gameObject.AddComponent<CollisionEventForwarder>();
    }

    private static Transform Child(GameObject parent, string name, Vector3 at)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent.transform, false);
        child.localPosition = at;
        return child;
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

    /// <summary>A solid box on the floor under a piece, so a player's aim finds it.</summary>
    private static void Solid(GameObject piece, Vector3 size)
    {
        BoxCollider box = piece.AddComponent<BoxCollider>();
        box.center = Vector3.up * (size.y / 2f);
        box.size = size;
    }

    private static void Floor(string name, Vector3 centre, Vector3 size)
    {
        BoxCollider floor = new GameObject(name).AddComponent<BoxCollider>();
        floor.transform.position = centre;
        floor.size = size;
    }

    /// <summary>A door facing out of the main room, with its doorway box and a leaf across the doorway.</summary>
    private static T Door<T>(string id, Vector3 at, Vector3 outward, bool startsOpen = false) where T : Door
    {
        GameObject go = Networked(id);
        go.SetActive(false);
        go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(outward));
        BoxCollider doorway = go.AddComponent<BoxCollider>();
        doorway.isTrigger = true;
        go.layer = IgnoreRaycast;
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
        Serialize(door, "startsOpen", startsOpen);
        go.SetActive(true);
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
