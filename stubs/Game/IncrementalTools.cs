// Stand-in for the game's IncrementalTools (host program, not rebuilt): the endless mode's tool
// shop. It knows the tier catalogue and role upgrades, sells tiers to a client's BuyMessage (charging
// the crew's money and taking stock, or telling the buyer why not), orders them through the delivery
// hatch, spawns the delivered tool, restocks stocked tiers (dynamite) over time, and tells which tier a
// held tool is. The local player's money is the crew's, or the wallet a wallet plug-in hooks in.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

public class IncrementalTools : MonoBehaviour
{
    public struct BuyMessage : NetworkMessage
    {
        public int tier;
        public int cents;
    }

    public struct RefusedMessage : NetworkMessage
    {
        public string reasonKey;
    }

    public const string RefusedMoney = "Upgrade_Refused_Money";
    public const string RefusedStock = "Upgrade_Refused_Stock";
    public const string RefusedPrice = "Upgrade_Refused_Price";

    public static IncrementalTools Instance { get; private set; }
    public static long CrewMoney;
    // What the local player may spend when a wallet plug-in says so, in place of the crew's money.
    public static Func<long> LocalWallet;
    public static bool LocalMoneyKnown => Instance != null;
    public static long LocalCrewMoney => LocalWallet != null ? LocalWallet() : CrewMoney;

    private static readonly Dictionary<HeldItem, int> s_spawnedTiers = new Dictionary<HeldItem, int>();

    [SerializeField] private ToolTierList list;
    [SerializeField] private RoleUpgradeList upgrades;
    [SerializeField] private double restockSeconds = 120;
    private int[] _stock = Array.Empty<int>();
    private double[] _restockAt = Array.Empty<double>();
    private bool _dirty;

    public ToolTierList List => list;
    public RoleUpgradeList Upgrades => upgrades;

    public int MostInStock
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return 5; }
    }

    private void Awake()
    {
        Instance = this;
        NetworkServer.ReplaceHandler<BuyMessage>(OnBuy);
        NetworkClient.ReplaceHandler<RefusedMessage>(OnRefused);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // Puts the shop into the scene (once) with the catalogue from Resources.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IncrementalTools Create(Scene scene)
    {
        if (Instance != null && Instance.gameObject.scene == scene) return Instance;
        var go = new GameObject("Incremental Tools");
        if (scene.IsValid()) SceneManager.MoveGameObjectToScene(go, scene);
        IncrementalTools tools = go.AddComponent<IncrementalTools>();
        ToolTierList tiers = Resources.Load<ToolTierList>("Incremental/ToolTiers");
        RoleUpgradeList roles = Resources.Load<RoleUpgradeList>("Incremental/RoleUpgrades");
        tools.list = tiers != null ? tiers : ScriptableObject.CreateInstance<ToolTierList>();
        tools.Init(roles != null ? roles : ScriptableObject.CreateInstance<RoleUpgradeList>());
        return tools;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(RoleUpgradeList upgrades)
    {
        this.upgrades = upgrades;
        SetList(list);
    }

    public void SetList(ToolTierList value)
    {
        list = value;
        int count = list != null && list.tiers != null ? list.tiers.Length : 0;
        _stock = new int[count];
        _restockAt = new double[count];
        for (int i = 0; i < count; i++)
            if (Stocked(i)) _stock[i] = MostInStock;
        _dirty = true;
    }

    private ToolTierList.Tier TierAt(int tier)
    {
        return list != null && list.tiers != null && tier >= 0 && tier < list.tiers.Length ? list.tiers[tier] : null;
    }

    public bool Stocked(int tier) => TierAt(tier)?.stocked ?? false;
    public int Stock(int tier) => tier >= 0 && tier < _stock.Length ? _stock[tier] : 0;
    public bool Discounted(int tier) => false;
    public bool OnSale(int tier) => TierAt(tier) is ToolTierList.Tier t && !t.hidden && IncrementalEgg.Number >= t.unlockAtEgg;
    public int PriceOf(int tier) => TierAt(tier)?.priceCents ?? 0;
    public string NameOf(int tier) => TierAt(tier) is ToolTierList.Tier t ? (string.IsNullOrEmpty(t.displayName) ? t.key : t.displayName) : "";
    public string NameArg(int tier) => NameOf(tier);
    public int RecycleCents(int tier) => TierAt(tier) is ToolTierList.Tier t ? (t.recycleCents > 0 ? t.recycleCents : t.priceCents / 2) : 0;

    public string ToolUnlockHint(int tier)
    {
        ToolTierList.Tier t = TierAt(tier);
        return t == null || OnSale(tier) ? null : "Unlocks at egg " + (t.unlockAtEgg + 1);
    }

    // The tier a tool was spawned as, or else the tier whose prefab it was made from; -1 if none.
    public static int TierIndexOf(HeldItem item)
    {
        if (item == null) return -1;
        if (s_spawnedTiers.TryGetValue(item, out int spawned)) return spawned;
        ToolTierList.Tier[] tiers = Instance != null && Instance.list != null ? Instance.list.tiers : null;
        if (tiers == null) return -1;
        for (int i = 0; i < tiers.Length; i++)
            if (tiers[i]?.prefab != null && (tiers[i].prefab == item
                || (tiers[i].prefab.GetType() == item.GetType() && item.name.StartsWith(tiers[i].prefab.name, StringComparison.Ordinal))))
                return i;
        return -1;
    }

    public static bool TryGetRole(HeldItem tool, out ToolTierList.Role role)
    {
        int tier = TierIndexOf(tool);
        ToolTierList.Tier t = Instance != null ? Instance.TierAt(tier) : null;
        role = t != null ? t.role : ToolTierList.Role.None;
        return t != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static TerrainType[] LayersFor(HeldItem tool)
    {
        int tier = TierIndexOf(tool);
        ToolTierList.Tier t = Instance != null ? Instance.TierAt(tier) : null;
        return t?.breaks ?? Array.Empty<TerrainType>();
    }

    private void Update()
    {
        if (NetworkServer.active) ServerRestock();
    }

    // Each stocked tier below the maximum gains one item when its timer runs out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerRestock()
    {
        double now = GameTime.Now;
        for (int i = 0; i < _stock.Length; i++)
        {
            if (!Stocked(i) || _stock[i] >= MostInStock || _restockAt[i] <= 0 || now < _restockAt[i]) continue;
            _stock[i]++;
            _restockAt[i] = _stock[i] < MostInStock ? now + restockSeconds : 0;
            _dirty = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerTakeFromStock(int tier)
    {
        if (!Stocked(tier)) return true;
        if (_stock[tier] <= 0) return false;
        _stock[tier]--;
        if (_restockAt[tier] <= 0) _restockAt[tier] = GameTime.Now + restockSeconds;
        _dirty = true;
        return true;
    }

    // A purchase: the tier must be on sale at the price the buyer saw, in stock and affordable; the
    // crew pays and the tool is ordered through the delivery hatch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnBuy(NetworkConnectionToClient conn, BuyMessage msg)
    {
        ToolTierList.Tier tier = TierAt(msg.tier);
        if (tier == null || !OnSale(msg.tier)) return;
        int price = PriceOf(msg.tier);
        if (msg.cents != price)
        {
            ServerRefuse(conn, RefusedPrice);
            return;
        }
        if (CrewMoney < price)
        {
            ServerRefuse(conn, RefusedMoney);
            return;
        }
        if (Stocked(msg.tier) && Stock(msg.tier) <= 0)
        {
            ServerRefuse(conn, RefusedStock);
            return;
        }
        if (!ServerTakeFromStock(msg.tier))
        {
            ServerRefuse(conn, RefusedStock);
            return;
        }
        CrewMoney -= price;
        ShopDelivery.ServerOrder(new ShopDelivery.Order { kind = ShopDelivery.Kind.Tool, key = tier.key, paidCents = price });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerRefuse(NetworkConnectionToClient conn, string reasonKey)
    {
        conn.Send(new RefusedMessage { reasonKey = reasonKey });
    }

    // The buyer's shop panel shows why the purchase was refused.
    private static void OnRefused(RefusedMessage msg)
    {
        if (UpgradePanel.Instance != null) UpgradePanel.Instance.ShowRefusal(msg.reasonKey);
    }

    // Save form of the stock counts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int[] CollectStock()
    {
        _dirty = false;
        return (int[])_stock.Clone();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStock(int[] stock)
    {
        if (stock == null) return;
        for (int i = 0; i < _stock.Length && i < stock.Length; i++)
            _stock[i] = Mathf.Clamp(stock[i], 0, MostInStock);
        _dirty = true;
    }

    // A delivery box opened: spawns the tool of the delivered tier at the mat. False when the key
    // names no tier or nothing could be spawned.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ServerSpawnDelivered(string key, Vector3 at, Quaternion facing)
    {
        int tier = list != null ? list.IndexOf(key) : -1;
        if (tier < 0) return false;
        return SpawnTool(tier, at, facing) != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private HeldItem SpawnTool(int tier, Vector3 at, Quaternion facing)
    {
        ToolTierList.Tier t = TierAt(tier);
        if (t == null || t.prefab == null) return null;
        HeldItem item = Instantiate(t.prefab, at, facing);
        s_spawnedTiers[item] = tier;
        if (NetworkServer.active) NetworkServer.Spawn(item.gameObject);
        return item;
    }
}
