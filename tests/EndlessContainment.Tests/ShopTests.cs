// Jobs 33-35: the tool finish shop (game purchase or Separate Wallets), lantern recycling and the extra
// uniforms bought with your own badge.
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace EndlessContainment.Tests;

public class ShopTests : SessionTest
{
    private const float Coarse = 0.1f;

    /// <summary>The Steam ids of the host and of the guest on connection 1.</summary>
    private static ulong HostId => HostSession.Player.playerController.steamId;

    private static ulong GuestId => NetworkServer.connections[1].identity.GetComponent<PlayerController>().steamId;

    private static NetworkConnectionToClient Join(int id) => Join(id, new Vector3(2f, 0f, 0f));

    /// <summary>The coat the host's body wears.</summary>
    private static Renderer Coat()
    {
        var model = HostSession.Player.GetCharacter().GetModel();
        return (Renderer)model.GetType().GetField("coatRenderer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(model);
    }

    /// <summary>An outfit's property block of each material slot (the host's coat by default).</summary>
    private static MaterialPropertyBlock[] Wear(Renderer coat = null)
    {
        coat ??= Coat();
        return Enumerable.Range(0, coat.sharedMaterials.Length).Select(i =>
        {
            var block = new MaterialPropertyBlock();
            coat.GetPropertyBlock(block, i);
            return block;
        }).ToArray();
    }

    /// <summary>A player (the host by default) walks up to the uniform computer and sits down at it, which reads their badge.</summary>
    private static void SignIn(BadgeReader badge, Player player = null)
    {
        player ??= HostSession.Player;
        Use(player, badge.transform.position + Vector3.up * 0.6f, Vector3.right * 1.5f);
        Assert.Same(player, badge.SignedInPlayer);
    }

    /// <summary>The host walks up to the wardrobe and presses Interact: the next coat they own is shown and put on.</summary>
    private static Wardrobe Dress()
    {
        Wardrobe locker = Object.FindFirstObjectByType<Wardrobe>();
        Assert.Same(locker, Use(HostSession.Player, locker.transform.position + Vector3.up, Vector3.left * 1.2f));
        return locker;
    }

    /// <summary>An item the host picks up from the floor near the recycler, carries over its hopper and lets go.</summary>
    private static T Drop<T>(T prefab, ToolRecycler recycler) where T : HeldItem
    {
        T item = Spawn(prefab, new Vector3(5f, 0f, -5f));
        PickUp(HostSession.Player, item);
        LetGo(HostSession.Player, recycler.DetectionTrigger.transform.position);
        return item;
    }

    [Fact]
    public void ExtraUniformsAreBoughtWithYourOwnBadgeOwnedSavedAndWornWithTheirBands()
    {
        int mark = LogMark;
        HostSession.Start(35, true);
        var guest = Join(1);
        var (wardrobe, shop, badge) = (HostSession.Lab.Coats, HostSession.Lab.CoatShop, HostSession.Lab.Badge);
        Assert.Contains("Added 193 outfits to 3 original uniforms.", LogSince(mark));
        shop.BuildCoatList();
        Assert.Equal(3 + 193, shop.ListedCount);

        int gradient = 3 + 128;
        IncrementalTools.CrewMoney = 100_000_000;
        SignIn(badge);
        shop.SelectedCoat = gradient;
        shop.UserCode_CmdBuy__NetworkConnectionToClient(guest);
        Assert.Contains("Use your own badge to buy a uniform.", guest.SentOf<FacilityWire.Notice>().Select(n => n.text));
        Assert.False(wardrobe.IsOwned(GuestId, gradient));
        long money = IncrementalTools.CrewMoney;
        int total = shop.ComputeBreakdown().total;
        shop.CmdBuy();
        Assert.Equal(money - total, IncrementalTools.CrewMoney);
        Assert.True(wardrobe.IsOwned(HostId, gradient));
        Assert.False(wardrobe.IsOwned(GuestId, gradient));
        // At the wardrobe the host steps from the standard coat on to the gradient.
        Wardrobe locker = Dress();

        SaveManager.Save(35);
        SaveManager.Load(35);
        Assert.True(wardrobe.IsOwned(HostId, gradient));
        Assert.False(wardrobe.IsOwned(GuestId, gradient));
        Assert.Equal(gradient, wardrobe.GetEquipped(HostId));

        // The gradient is drawn on the coat as bands running from one tone to the other.
        var bands = Wear().Select(block => block.GetColor("_CoatColor")).ToArray();
        Assert.True(bands.Length > 2);
        Assert.NotEqual(bands.First(), bands.Last());
        // The wardrobe's preview shows it in bands too.
        var preview = Wear(locker.OutfitRenderer).Select(block => block.GetColor("_CoatColor")).ToArray();
        Assert.NotEqual(preview.First(), preview.Last());

        // A palette outfit, two steps on at the wardrobe (past the standard coat), is worn in its colour.
        int palette = 3 + 5;
        shop.SelectedCoat = palette;
        shop.CmdBuy();
        Dress();
        Dress();
        var worn = new MaterialPropertyBlock();
        Coat().GetPropertyBlock(worn);
        Assert.Equal(wardrobe.Catalog.Get(palette).color, worn.GetColor("_CoatColor"));

        // Once the host leaves the computer, the guest sits down at it and signs in with their own badge.
        badge.GetComponent<ComputerStation>().CmdRequestLeave(HostSession.Player.netId);
        SignIn(badge, guest.identity.GetComponent<Player>());
    }

    [Fact]
    public void TheGoldOutfitCostsAFlatPriceWithoutTaxAndIsWornAsMetal()
    {
        HostSession.Start(135, true);
        var (wardrobe, shop, badge) = (HostSession.Lab.Coats, HostSession.Lab.CoatShop, HostSession.Lab.Badge);
        int gold = 3 + 192;
        shop.SelectedCoat = 3 + 128;
        Assert.True(shop.ComputeBreakdown().tax > 0);
        shop.SelectedCoat = gold;
        Assert.Equal((5_000_000, 0, 5_000_000), shop.ComputeBreakdown());
        IncrementalTools.CrewMoney = 5_000_000;
        SignIn(badge);
        shop.CmdBuy();
        Assert.Equal(0, IncrementalTools.CrewMoney);
        Dress();
        Assert.All(Wear(), block => Assert.Equal(0.92f, block.GetFloat("_Metallic")));
    }

    public override void Dispose()
    {
        Menu.Close();
        base.Dispose();
    }

    [Fact]
    public void AToolFinishBoughtInTheShopTabArrivesPaintedSavedAndSentToEveryClient()
    {
        HostSession.Start(33, true);
        var guest = Join(1);
        IncrementalTools.CrewMoney = 20000;

        Menu.Open();
        GUIHost.Press("Shop");
        Frames();
        GUIHost.Press("MK2 pickaxe");
        Frames();
        // The third finish, Cobalt Blue, at the MK2 price.
        GUIHost.Press("Buy  $100.00", 2);
        Frames();
        Assert.Contains("Order placed. Collect your tool at the delivery platform.", GUIHost.Texts());
        Assert.Equal(10000, IncrementalTools.CrewMoney);
        Assert.Equal("endless-containment:paint:3:pickaxe2", Assert.Single(ShopDelivery.Queue).key);

        Host.Run(25f, 0.5f);
        Assert.Same(Assert.Single(ShopDelivery.Boxes), Use(HostSession.Player, ShopDelivery.Boxes[0].transform.position, Vector3.right));
        var tool = Object.FindObjectsByType<Pickaxe>(FindObjectsSortMode.None).Single();
        Assert.Equal(3, IncrementalTools.TierIndexOf(tool));
        var block = new MaterialPropertyBlock();
        tool.transform.Find("Head").GetComponent<Renderer>().GetPropertyBlock(block, 0);
        Assert.Equal((Color)UniformPalette.FromRgb(0x365FC4), block.GetColor("_BaseColor"));
        tool.transform.Find("Handle").GetComponent<Renderer>().GetPropertyBlock(block, 0);
        Assert.False(block.HasColor("_BaseColor"));
        Assert.Contains(guest.SentOf<FacilityWire.ToolFinish>(), m => m.itemId == tool.netId && m.variant == 3);
        var late = Join(2);
        NetworkServer.Receive(late, new FacilityWire.Request { kind = FacilityWire.Action.Join });
        Assert.Contains(late.SentOf<FacilityWire.ToolFinish>(), m => m.itemId == tool.netId && m.variant == 3);
        // Saved with the item: the tool loaded back from the save is painted again.
        SaveManager.Save(33);
        NetworkServer.Destroy(tool.gameObject);
        Frames();
        SaveManager.Load(33);
        var loaded = Object.FindObjectsByType<Pickaxe>(FindObjectsSortMode.None).Single();
        loaded.transform.Find("Head").GetComponent<Renderer>().GetPropertyBlock(block, 0);
        Assert.Equal((Color)UniformPalette.FromRgb(0x365FC4), block.GetColor("_BaseColor"));

        // A guest whose shop still shows the old price is refused.
        NetworkServer.Receive(guest, new FacilityWire.Request { kind = FacilityWire.Action.BuyRecolor, index = 3, revision = 1, subject = 7500 });
        Assert.Equal("The price or availability changed. Check the shop and try again.", guest.SentOf<FacilityWire.ShopReceipt>().Last().text);
        Assert.Equal(10000, IncrementalTools.CrewMoney);
    }

    [Fact]
    public void WithSeparateWalletsTheBuyersWalletPaysOrAFundingRequestOrdersOnceFunded()
    {
        HostSession.Start(33, true);
        var guest = Join(1);
        IncrementalTools.CrewMoney = 100000;
        var buy = new FacilityWire.Request { kind = FacilityWire.Action.BuyRecolor, index = 3, revision = 9, subject = 10000 };
        try
        {
            SeparateWallets.Wire.HostSupportsWallets = true;
            SeparateWallets.Wallets.Deposit(GuestId, 10000);
            NetworkServer.Receive(guest, buy);
            Assert.Equal("Order placed. Collect your tool at the delivery platform.", guest.SentOf<FacilityWire.ShopReceipt>().Last().text);
            Assert.Equal(0, SeparateWallets.Wallets.Balance(GuestId));

            NetworkServer.Receive(guest, buy);
            Assert.Equal("Funding request opened in Wallet.", guest.SentOf<FacilityWire.ShopReceipt>().Last().text);
            Assert.Single(ShopDelivery.Queue);
            SeparateWallets.Wallets.Deposit(HostId, 10000);
            Assert.True(SeparateWallets.Wallets.Contribute(SeparateWallets.Wallets.Requests.Single(), HostId, 10000));
            Assert.Equal("Order placed. Collect your tool at the delivery platform.", guest.SentOf<FacilityWire.ShopReceipt>().Last().text);
            Assert.Equal(new[] { "endless-containment:paint:9:pickaxe2", "endless-containment:paint:9:pickaxe2" }, ShopDelivery.Queue.Select(o => o.key));
            // A purchase at a stale price is refused and the wallet gets its money back.
            SeparateWallets.Wallets.Deposit(GuestId, 10000);
            buy.subject = 7500;
            NetworkServer.Receive(guest, buy);
            Assert.Equal("The price or availability changed. Check the shop and try again.", guest.SentOf<FacilityWire.ShopReceipt>().Last().text);
            Assert.Equal(10000, SeparateWallets.Wallets.Balance(GuestId));
            // The wallets paid both: the crew's money is as it was.
            Assert.Equal(100000, IncrementalTools.CrewMoney);

            // The host's Shop tab shows the host's wallet, which is short of the MK2 price: it offers to fund.
            SeparateWallets.Wallets.Deposit(HostId, 5000);
            Menu.Open();
            GUIHost.Press("Shop");
            Frames();
            GUIHost.Press("MK2 pickaxe");
            Frames();
            Assert.Contains("Your wallet  $50.00", GUIHost.Texts());
            Assert.Contains("Fund  $100.00", GUIHost.Texts());
        }
        finally
        {
            SeparateWallets.Wallets.Reset();
        }
    }

    [Fact]
    public void ALanternDroppedIntoTheRecyclerIsTakenForAThousandCents()
    {
        HostSession.Start(34, true);
        var recycler = HostSession.Lab.Recycler;
        long money = IncrementalTools.CrewMoney;

        // The host lets the lantern fall into the hopper: the engine reports it to the hopper's trigger.
        var lantern = Drop(LabScene.Lantern, recycler);
        Host.Run(2.5f, Coarse);
        Assert.Equal(("lantern", "Lantern", 1000), (recycler.LastRecycledKey, recycler.LastRecycledName, recycler.LastPaidCents));
        Assert.Equal(money + 1000, IncrementalTools.CrewMoney);
        Assert.True(lantern == null);

        // Tools keep their own payout: half the MK2 pickaxe's price.
        Drop(LabScene.Tools.tiers[3].prefab, recycler);
        Host.Run(2.5f, Coarse);
        Assert.Equal(("pickaxe2", "MK2 pickaxe", 5000), (recycler.LastRecycledKey, recycler.LastRecycledName, recycler.LastPaidCents));
    }
}

/// <summary>The F7 menu as a player opens and leaves it: it outlives sessions, so it may already be open.</summary>
internal static class Menu
{
    private static bool Shown => GUIHost.Texts().Contains("Endless Containment");

    private static void Tap(Key key)
    {
        Keyboard.current.Press(key);
        Host.Step(HostSession.Frame);
        Host.Step(HostSession.Frame);
        Keyboard.current.Release(key);
        Host.Step(HostSession.Frame);
    }

    internal static void Open()
    {
        Host.Step(HostSession.Frame);
        if (!Shown) Tap(Key.F7);
    }

    internal static void Close()
    {
        if (Shown) Tap(Key.Escape);
    }
}
