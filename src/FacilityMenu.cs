/*
 * Runs one IMGUI overlay component that owns the local config entries, the open state of the menu
 * and puzzle, and a tabbed menu opened by a configurable key. Each frame, Update reads the
 * keyboard to open or dismiss the menu. While the menu is open, typed characters feed a passphrase
 * matcher that unlocks a host debug tab or gives a guest access to host settings. OnGUI then draws
 * a timed notice, the menu or the puzzle overlay. Tab switches and unlocks are applied only on the
 * next Layout event. Host changes go through HostSessionSettings and are published, while guest
 * edits, reads and shop orders go to the host as FacilityWire requests.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace EndlessContainment;

// Settings, host controls and buyable tool recolours. Purchases and guest
// edits are sent to the host as requests.
internal sealed class FacilityMenu : MonoBehaviour
{
    /// <summary>
    /// Bound once in Install and null before that, which is why the static readers below fall back
    /// to literal defaults.
    /// </summary>
    static ConfigEntry<Key> menuKey;
    static ConfigEntry<bool> toss;
    static ConfigEntry<bool> shake;
    static ConfigEntry<float> intensity;
    static ConfigEntry<int> agitation;
    static ConfigEntry<int> sedation;
    static ConfigEntry<int> stalkerFootsteps;
    internal const int DefaultStalkerFootsteps = 150;
    internal const int MaxStalkerFootsteps = 200;
    /// <summary>
    /// The single component added by Install; every static entry point does nothing while it is
    /// null.
    /// </summary>
    static FacilityMenu instance;
    /// <summary>
    /// Tab sets by role. Index 2 is the events tab for hosts and Host Settings for unlocked guests,
    /// and index 3 exists only after a host unlocks debug; AgitationEventsTab and DebugTab depend
    /// on these positions.
    /// </summary>
    static readonly string[] tabs = { "Settings", "Shop" };
    static readonly string[] hostTabs = { "Settings", "Shop", "Agitation Events" };
    static readonly string[] debugTabs = { "Settings", "Shop", "Agitation Events", "Debug" };
    static readonly string[] guestTabs = { "Settings", "Shop", "Host Settings" };
    bool GuestUnlocked => guestAccess != HostSessionSettings.Access.None;
    static string notice;
    static float noticeUntil;
    /// <summary>
    /// settings is the general menu and solving is a puzzle; EnterPuzzle and Update keep them from
    /// both being true.
    /// </summary>
    bool settings, solving;
    /// <summary>
    /// -1 means no tab change is pending; any other value is applied on the next Layout event.
    /// </summary>
    int menuTab, requestedTab = -1;
    /// <summary>
    /// -1 makes DrawShop select the first tier of the current family.
    /// </summary>
    int toolTier = -1;
    ToolPaintStore.Family toolFamily;
    Vector2 shopScroll;
    Vector2 agitationEventsScroll;
    /// <summary>
    /// Unscaled time until which the buy buttons stay disabled. It stays non-zero after expiry
    /// until a reply or Close resets it, which is how the timeout message is detected.
    /// </summary>
    float orderUntil;
    string orderStatus;
    const int AgitationEventsTab = 2;
    const int DebugTab = 3;
    /// <summary>
    /// Frame number of the last Unlock, which lets HasModal keep reporting a modal for the rest of
    /// the frame in which the menu closed.
    /// </summary>
    static int closedFrame = -1;
    /// <summary>
    /// The keyboard whose onTextInput is subscribed, and how many passphrase characters have
    /// matched so far.
    /// </summary>
    Keyboard debugKeyboard;
    int debugMatch;
    /// <summary>
    /// Set by the text callback and turned into debugUnlocked on the next Layout event.
    /// </summary>
    bool debugRequested;
    bool debugUnlocked;
    /// <summary>
    /// guestRequested is a level matched from typing and not yet applied; guestAccess is the level
    /// in force for this opening of the menu.
    /// </summary>
    HostSessionSettings.Access guestRequested;
    HostSessionSettings.Access guestAccess;
    /// <summary>
    /// Unapplied slider values for the guest page; null means show the host snapshot value.
    /// </summary>
    int? guestAgitation, guestSedation;
    bool toolAgitationOpen;
    /// <summary>
    /// Pending open or close of the tool agitation page, applied on the next Layout event.
    /// </summary>
    bool? requestedToolAgitation;
    /// <summary>
    /// Text typed per tier index that has not been applied yet.
    /// </summary>
    readonly Dictionary<int, string> toolAgitationDrafts = new();
    Vector2 toolAgitationScroll, guestScroll, debugScroll;
    /// <summary>
    /// Text in the host agitation field; null means the field shows the current value.
    /// </summary>
    string debugStatus, agitationInput;

    // Host tremor and agitation settings, readable without a menu reference.
    internal static bool TossPlayers => HostSessionSettings.Toss ?? toss?.Value ?? true;
    /// <summary>
    /// A disabled toggle yields 0 rather than the stored intensity, so turning shake off keeps the
    /// slider value for later.
    /// </summary>
    internal static float ShakeIntensity => shake?.Value == true ? intensity.Value : 0f;
    /// <summary>
    /// A session value from HostSessionSettings wins over the config. For example, a null session
    /// value and a config of 150 give 150; before Install both are null and 100 is returned.
    /// </summary>
    internal static int AgitationPercent => HostSessionSettings.Agitation ?? agitation?.Value ?? 100;
    internal static int SedationPercent => HostSessionSettings.Sedation ?? sedation?.Value ?? 60;
    internal static int StalkerFootstepPercent => stalkerFootsteps?.Value ?? DefaultStalkerFootsteps;

    // True while the menu or a puzzle is open, and on the frame the menu closed.
    internal static bool HasModal => instance != null && (
        instance.settings || instance.solving || closedFrame == Time.frameCount);

    /// <summary>
    /// Binds every entry in the plugin's config file, then adds the menu to the plugin's
    /// GameObject. The range descriptions clamp stored values: agitation 0–500, sedation 0–100,
    /// intensity 0–2 and footsteps 0–200.
    /// </summary>
    internal static void Install(Plugin plugin)
    {
        menuKey = plugin.Config.Bind("Controls", "SettingsKey", Key.F7, "Opens the Endless Containment settings and tool shop.");
        toss = plugin.Config.Bind("Host", "TossHeldItems", true,
            "Tremors drop and toss items held by players in the lab.");
        agitation = plugin.Config.Bind("Host", "AgitationMultiplierPercent", 100,
            new ConfigDescription("Percent of the standard agitation buildup rate. Zero stops new buildup.",
                new AcceptableValueRange<int>(0, Hazards.MaxAgitationPercent)));
        sedation = plugin.Config.Bind("Host", "SedationMilestoneChancePercent", 60,
            new ConfigDescription("Chance of a sedation puzzle at each marked agitation threshold.",
                new AcceptableValueRange<int>(0, 100)));
        shake = plugin.Config.Bind("Accessibility", "TremorScreenShake", true,
            "Show containment tremor camera movement on this client.");
        intensity = plugin.Config.Bind("Accessibility", "TremorShakeIntensity", 1f,
            new ConfigDescription("Local containment tremor shake strength.",
                new AcceptableValueRange<float>(0f, 2f)));
        stalkerFootsteps = plugin.Config.Bind(
            "Accessibility",
            "StalkerFootstepVolumePercent",
            DefaultStalkerFootsteps,
            new ConfigDescription(
                "Local volume for blackout stalker footsteps. Zero mutes them.",
                new AcceptableValueRange<int>(0, MaxStalkerFootsteps)));
        instance = plugin.gameObject.AddComponent<FacilityMenu>();
    }

    // A notice stays visible for nine seconds and is also posted to crew
    // chat when asked.
    internal static void AddNotice(string text, bool chat)
    {
        notice = text;
        // Unscaled time, so the nine seconds run at the same speed when the game's time scale is
        // changed.
        noticeUntil = Time.unscaledTime + 9f;
        if (chat) CrewChat.Add(text);
    }

    /// <summary>
    /// Takes the host's reply to a shop order. Clearing orderUntil re-enables the buy buttons at
    /// once. If the menu is closed or showing Settings, the text is also queued as a notice, which
    /// OnGUI shows only once neither menu nor puzzle is open.
    /// </summary>
    internal static void ReceiveOrder(string text)
    {
        if (instance == null) return;
        instance.orderUntil = 0f;
        instance.orderStatus = text;
        if (!instance.settings || instance.menuTab == 0) AddNotice(text, false);
    }

    // A new puzzle cannot take over while the general menu is open.
    internal static bool EnterPuzzle()
    {
        // Refuses while the menu is open or input is held elsewhere; a false return tells the
        // caller the puzzle did not start.
        if (instance == null || instance.settings || !InputAvailable()) return false;
        instance.settings = false;
        instance.solving = true;
        instance.Lock();
        return true;
    }

    internal static void ClosePuzzle()
    {
        // Unlike Dismiss(true), this does not call Jam.LeaveLocal; it only releases input and the
        // cursor.
        if (instance == null || !instance.solving) return;
        instance.solving = false;
        instance.Unlock();
    }

    /// <summary>
    /// Dismisses without sending, then resets shop and order state so the next opening starts on a
    /// fresh tier with no stale status.
    /// </summary>
    internal static void Close()
    {
        notice = null;
        if (instance == null) return;
        instance.Dismiss(false);
        instance.orderStatus = null;
        instance.orderUntil = 0f;
        instance.toolTier = -1;
        instance.shopScroll = Vector2.zero;
        instance.agitationEventsScroll = Vector2.zero;
    }

    void Update()
    {
        if (!Run.Active || !Mirror.NetworkClient.ready || Player.Local == null)
        {
            // Losing the run, the client connection or the local player closes everything without
            // a network message.
            if (settings || solving) Dismiss(false); return;
        }
        if (settings || solving)
        {
            // The local player was replaced or can no longer act (asleep, ragdolled, detached).
            // Dismissing with send also leaves an open puzzle.
            if (Player.Local != lockedPlayer || !CanOperate(Player.Local)) { Dismiss(true); return; }
        }
        Keyboard keyboard = Keyboard.current;
        // The host listens until debug is unlocked or pending. A guest keeps listening until
        // permanent access is held or pending, because lower access can still be upgraded.
        bool needsDebug = LabDebug.IsHost ? !debugUnlocked && !debugRequested
                                          : guestAccess != HostSessionSettings.Access.Permanent
                                            && guestRequested != HostSessionSettings.Access.Permanent;
        // Subscribes only while the menu is open and something is left to unlock; passing null
        // drops the subscription.
        WatchDebugKeyboard(settings && needsDebug ? keyboard : null);
        if (keyboard == null) return;
        if ((settings || solving) && keyboard.escapeKey.wasPressedThisFrame)
        {
            Dismiss(true); return;
        }
        // Key.None turns the shortcut off.
        if (menuKey.Value == Key.None || !keyboard[menuKey.Value].wasPressedThisFrame) return;
        // The same key closes the menu. While a puzzle is open it does nothing.
        if (settings) Dismiss(false);
        else if (!solving && InputAvailable())
        {
            settings = true;
            Lock();
            // The call at the top of this frame passed null because the menu was still closed, so
            // this one subscribes straight away with a fresh match count.
            WatchDebugKeyboard(keyboard);
        }
    }

    /// <summary>
    /// Moves the onTextInput subscription to another keyboard, or drops it for null, and restarts
    /// the match whenever the target changes. The equality check stops the call made every frame
    /// from resetting progress.
    /// </summary>
    void WatchDebugKeyboard(Keyboard keyboard)
    {
        if (debugKeyboard == keyboard) return;
        if (debugKeyboard != null) debugKeyboard.onTextInput -= OnDebugText;
        debugKeyboard = keyboard;
        debugMatch = 0;
        if (debugKeyboard != null) debugKeyboard.onTextInput += OnDebugText;
    }

    /// <summary>
    /// For a host, LabDebug.Match returns the new progress against a fixed passphrase; a full match
    /// only sets debugRequested, so the tab opens on the next Layout event. For a guest,
    /// HostSessionSettings.MatchShortcut advances debugMatch by reference and returns an access
    /// level.
    /// </summary>
    void OnDebugText(char typed)
    {
        if (!settings) return;
        if (LabDebug.IsHost)
        {
            if (debugUnlocked || debugRequested) return;
            debugMatch = LabDebug.Match("debugsloth", debugMatch, typed);
            if (debugMatch == "debugsloth".Length) debugRequested = true;
        }
        else if (guestAccess != HostSessionSettings.Access.Permanent
                 && guestRequested != HostSessionSettings.Access.Permanent)
        {
            var requested = HostSessionSettings.MatchShortcut(ref debugMatch, typed);
            // Compares Access by enum value, so only a level above the one already held is
            // recorded.
            if (requested > guestAccess) guestRequested = requested;
        }
    }

    /// <summary>
    /// Removes the subscription so the keyboard no longer calls into a destroyed component.
    /// </summary>
    void OnDestroy() => WatchDebugKeyboard(null);

    internal static bool CanOperate(Player player) => player != null && player.IsInputReady
            && !player.IsAsleep && !player.IsRagdolled && !player.IsDetached;

    // False while a station, another menu, a loading screen or chat owns input.
    static bool InputAvailable()
    {
        // A missing singleton counts as a closed panel.
        return CanOperate(Player.Local) && !SaveManager.LoadInProgress
            && (LoadingScreen.Instance == null || !LoadingScreen.Instance.IsCovering)
            && Player.Local.CurrentStation == null
            && (GameMenu.instance == null || !GameMenu.instance.IsOpen)
            && (UpgradePanel.Instance == null || !UpgradePanel.Instance.IsOpen)
            && (BotPanel.Instance == null || !BotPanel.Instance.IsOpen)
            && !CrewChat.IsOpen;
    }

    // Disables local gameplay input and frees the cursor.
    Player lockedPlayer;
    CursorLockMode previousCursor;
    bool previousVisible;
    /// <summary>
    /// Returns early once a player is locked, so the cursor state saved on the first call is kept.
    /// </summary>
    void Lock()
    {
        if (lockedPlayer != null) return;
        var player = Player.Local;
        // Without ready input nothing is locked, and a later Unlock only records closedFrame.
        if (player == null || !player.IsInputReady) return;
        lockedPlayer = player;
        player.GameplayInput.Disable();
        previousCursor = Cursor.lockState;
        previousVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
    void Unlock()
    {
        closedFrame = Time.frameCount;
        if (lockedPlayer != null)
        {
            // Gameplay input goes back only to the same local player and not while the game menu
            // is open, but the cursor is restored either way.
            if (lockedPlayer == Player.Local && (GameMenu.instance == null || !GameMenu.instance.IsOpen))
                lockedPlayer.RestoreGameplayInput();
            Cursor.lockState = previousCursor;
            Cursor.visible = previousVisible;
        }
        lockedPlayer = null;
    }
    void Dismiss(bool send)
    {
        // send is true for Escape, for a lost or incapable player and for the puzzle overlay's own
        // close, so the local player leaves the jam. Toggling the key, Back and Close pass false.
        if (solving && send) Facility.Instance?.Jam?.LeaveLocal();
        // Unlock runs only if something was open, so a dismissal while idle does not move
        // closedFrame.
        if (settings || solving) Unlock();
        settings = solving = false;
        agitationInput = null;
        WatchDebugKeyboard(null);
        // Debug and guest unlocks last only for one opening of the menu; the passphrase must be
        // typed again after reopening.
        debugRequested = debugUnlocked = false;
        // Checked before guestAccess is cleared below, since GuestUnlocked reads it.
        if (GuestUnlocked && menuTab == AgitationEventsTab) menuTab = 0;
        guestRequested = guestAccess = HostSessionSettings.Access.None;
        guestAgitation = guestSedation = null;
        toolAgitationOpen = false;
        requestedToolAgitation = null;
        toolAgitationDrafts.Clear();
        toolAgitationScroll = Vector2.zero;
        guestScroll = Vector2.zero;
        debugStatus = null; debugScroll = Vector2.zero; requestedTab = -1;
        if (menuTab == DebugTab) menuTab = 0;
    }

    void OnGUI()
    {
        if (!Run.Active || !Mirror.NetworkClient.ready || Player.Local == null) return;
        // An expired notice is not cleared, only hidden; it also stays hidden while any modal is
        // open.
        if (notice != null && noticeUntil > Time.unscaledTime && !settings && !solving)
        {
            var width = Mathf.Min(Screen.width - 36f, 620f);
            GUI.Box(new Rect((Screen.width - width) / 2f, 34f, width, 54f), notice,
                new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 15 });
        }
        if (settings) DrawMenu();
        if (solving)
            Facility.Instance?.Jam?.DrawOverlay(() => Dismiss(true));
    }

    void DrawMenu()
    {
        var host = LabDebug.IsHost;
        // Requests from buttons and key callbacks are applied only at Layout, so the Layout and
        // Repaint passes of one frame draw the same controls.
        if (Event.current.type == EventType.Layout)
        {
            if (requestedTab >= 0) { menuTab = requestedTab; requestedTab = -1; toolAgitationOpen = false; }
            if (requestedToolAgitation != null)
            {
                toolAgitationOpen = requestedToolAgitation.Value;
                requestedToolAgitation = null;
                // Drops keyboard focus so no text field keeps focus across the page change.
                GUIUtility.keyboardControl = 0;
            }
            if (debugRequested && host)
            {
                debugRequested = false; debugUnlocked = true; agitationInput = null;
                menuTab = DebugTab; toolAgitationOpen = false;
                GUIUtility.keyboardControl = 0;
            }
            if (guestRequested != HostSessionSettings.Access.None && !host)
            {
                guestAccess = guestRequested;
                guestRequested = HostSessionSettings.Access.None;
                menuTab = AgitationEventsTab; toolAgitationOpen = false;
                GUIUtility.keyboardControl = 0;
                // A new guest level immediately asks the host for a snapshot, using the code that
                // matches permanent or session access.
                RequestHostSettings();
            }
        }
        // Host: debug or host tabs. Other players: guest tabs if unlocked, else the plain pair.
        var activeTabs = host ? debugUnlocked ? debugTabs : hostTabs : GuestUnlocked ? guestTabs : tabs;
        // Falls back to Settings when the active set shrinks, for example a player on index 2
        // whose access has just been cleared.
        if (menuTab >= activeTabs.Length) menuTab = 0;
        var width = Mathf.Min(Screen.width - 32f, 600f);
        // The plain Settings page uses 412 pixels and every other page 495, both capped at the
        // screen height minus 32.
        var height = Mathf.Min(Screen.height - 32f, menuTab == 0 && !toolAgitationOpen ? 412f : 495f);
        GUILayout.BeginArea(new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height), GUI.skin.box);
        GUILayout.Space(8f);
        GUILayout.Label("Endless Containment", new GUIStyle(GUI.skin.label)
        { fontSize = 20, alignment = TextAnchor.MiddleCenter });
        GUILayout.Space(6f);
        var tab = GUILayout.Toolbar(menuTab, activeTabs, GUILayout.Height(30f));
        // A click only records the tab; it takes effect on the next Layout event.
        if (tab != menuTab) requestedTab = tab;
        // The tool agitation page takes over whatever tab is selected, but only for a host or an
        // unlocked guest.
        if (toolAgitationOpen && (host || GuestUnlocked)) DrawToolAgitation(host);
        else if (menuTab == 0) DrawSettings();
        else if (menuTab == AgitationEventsTab) { if (host) DrawAgitationEvents(); else DrawHostSettings(); }
        else if (menuTab == DebugTab) DrawDebug();
        else DrawShop(width);
        GUILayout.FlexibleSpace();
        var back = GUILayout.Button("Back to game", GUILayout.Height(30f));
        GUILayout.EndArea();
        // Dismiss runs only after EndArea, so the area's Begin and End calls stay paired.
        if (back) Dismiss(false);
    }

    void DrawSettings()
    {
        GUILayout.Space(8f);
        // Only the server gets the host controls; a solo game is its own server.
        if (Mirror.NetworkServer.active)
        {
            DrawAgitation();
            if (GUILayout.Button("Tool agitation")) requestedToolAgitation = true;
            GUILayout.Space(10f);
            var playerTremors = GUILayout.Toggle(TossPlayers, "Toss players' held items during tremors");
            // The toggle stores 1 or 0 through SetHostSetting, which also publishes the change.
            if (playerTremors != TossPlayers) SetHostSetting(HostSessionSettings.Field.Tremor, playerTremors ? 1 : 0);
            GUILayout.Label("Sedation chance per agitation milestone  " + SedationPercent + "%");
            // The slider is rounded before comparing, so a drag within one percent writes nothing.
            var chance = Mathf.RoundToInt(GUILayout.HorizontalSlider(SedationPercent, 0, 100));
            if (chance != SedationPercent) SetHostSetting(HostSessionSettings.Field.Sedation, chance);
        }
        Set(shake, GUILayout.Toggle(shake.Value, "Containment tremor screen shake"));
        // Intensity 0–2 is shown as a percent; for example 1.25 displays as 125%.
        GUILayout.Label("Shake intensity  " + Mathf.RoundToInt(intensity.Value * 100f) + "%");
        Set(intensity, GUILayout.HorizontalSlider(intensity.Value, 0f, 2f));
        GUILayout.Space(8f);
        var footstepPercent = StalkerFootstepPercent;
        GUILayout.Label("Stalker footstep volume  " + footstepPercent + "%");
        Set(stalkerFootsteps, Mathf.RoundToInt(GUILayout.HorizontalSlider(
            footstepPercent,
            0,
            MaxStalkerFootsteps)));
    }

    void DrawShop(float width)
    {
        var incremental = IncrementalTools.Instance;
        var tiers = incremental != null ? incremental.List?.tiers : null;
        if (tiers == null) { GUILayout.Label("Tool stock is loading."); return; }
        // Pairs each tier with its original list index and drops tiers whose family is None. The
        // index is what NameOf, OnSale and the order request use.
        var purchasable = tiers.Select((tier, index) =>
            (index, family: ToolPaintStore.Category(tier))).Where(entry => entry.family != ToolPaintStore.Family.None)
            .ToArray();
        if (purchasable.Length == 0) { GUILayout.Label("No tools are available."); return; }
        // Families are sorted by enum value, and a selection no longer offered falls back to the
        // first.
        var families = purchasable.Select(entry => entry.family).Distinct().OrderBy(family => family).ToArray();
        if (!families.Contains(toolFamily)) toolFamily = families[0];
        GUILayout.Space(6f);
        var wallet = WalletInterop.PersonalWallets ? "Your wallet" : "Crew funds";
        GUILayout.Label(IncrementalTools.LocalMoneyKnown ? wallet + "  " + Money.Exact(IncrementalTools.LocalCrewMoney) :
            "Loading balance…");
        shopScroll = GUILayout.BeginScrollView(shopScroll);
        // Wrap the family toggles into rows that fit the menu width.
        var columns = Mathf.Max(1, Mathf.FloorToInt((width - 48f) / 127f));
        var selectedFamily = toolFamily;
        for (var start = 0; start < families.Length; start += columns)
        {
            GUILayout.BeginHorizontal();
            for (var i = start; i < System.Math.Min(start + columns, families.Length); i++)
            {
                var family = families[i];
                if (GUILayout.Toggle(family == toolFamily, ToolPaintStore.Label(family), GUI.skin.button,
                    GUILayout.Height(26f)))
                    selectedFamily = family == toolFamily ? selectedFamily : family;
            }
            GUILayout.EndHorizontal();
        }
        var tierValues = purchasable.Where(entry => entry.family == toolFamily)
            .Select(entry => entry.index).ToArray();
        // tierValues is never empty, because toolFamily always comes from purchasable.
        if (!tierValues.Contains(toolTier)) toolTier = tierValues[0];
        var selectedTier = toolTier;
        GUILayout.Space(5f);
        if (tierValues.Length > 1)
        {
            foreach (var value in tierValues)
                if (GUILayout.Toggle(value == toolTier, incremental.NameOf(value), GUI.skin.button,
                    GUILayout.Height(24f))) selectedTier = value == toolTier ? selectedTier : value;
        }
        else GUILayout.Label(incremental.NameOf(toolTier));
        var open = incremental.OnSale(toolTier);
        // A locked tier has price 0.
        var price = open ? incremental.PriceOf(toolTier) : 0;
        if (!open) GUILayout.Label(incremental.ToolUnlockHint(toolTier) ?? "Locked");
        var buyCooling = orderUntil > Time.unscaledTime;
        var affordable = IncrementalTools.LocalMoneyKnown && IncrementalTools.LocalCrewMoney >= price;
        var funding = IncrementalTools.LocalMoneyKnown && WalletInterop.ToolFundingAvailable;
        // "Buy" when the balance covers the price or funding is unavailable, "Fund" when it is
        // short but funding is possible. For example, a balance of 80 for a price of 100 with
        // funding shows Fund.
        var labelText = open ? (affordable || !funding ? "Buy  " : "Fund  ") + Money.Exact(price) : "Locked";
        var wasEnabled = GUI.enabled;
        for (var index = 0; index < ToolPaintStore.Finishes.Length; index++)
        {
            var paint = ToolPaintStore.Finishes[index];
            GUILayout.BeginHorizontal();
            var swatch = GUILayoutUtility.GetRect(28f, 28f, GUILayout.Width(28f), GUILayout.Height(28f));
            // Swatches are painted only on Repaint. A metallic finish gets a 4-pixel stripe mixed
            // 65% towards white.
            if (Event.current.type == EventType.Repaint)
            {
                var oldColor = GUI.color;
                GUI.color = paint.color;
                GUI.DrawTexture(swatch, Texture2D.whiteTexture);
                if (paint.metallic > 0f)
                {
                    GUI.color = Color.Lerp(paint.color, Color.white, 0.65f);
                    GUI.DrawTexture(new Rect(swatch.x, swatch.y + 7f, swatch.width, 4f), Texture2D.whiteTexture);
                }
                GUI.color = oldColor;
            }
            GUILayout.Label(paint.name, GUILayout.Height(28f));
            // Enabled only for an open tier that can be bought or funded while no order is
            // pending, and never above the caller's enabled state.
            GUI.enabled = wasEnabled && open && (affordable || funding) && !buyCooling;
            if (GUILayout.Button(labelText, GUILayout.Width(122f), GUILayout.Height(28f)))
            {
                // Blocks further buys for eight seconds unless ReceiveOrder clears the wait
                // sooner.
                orderUntil = Time.unscaledTime + 8f;
                orderStatus = null;
                // The request carries the tier index, the finish as a 1-based number in revision,
                // and the price the client saw in subject.
                FacilityWire.Send(new FacilityWire.Request
                {
                    kind = FacilityWire.Action.BuyRecolor, index = toolTier,
                    revision = index + 1, subject = (ulong)price
                });
            }
            GUI.enabled = wasEnabled;
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();
        // Shows the pending state first, then the host's reply, then a timeout message once eight
        // seconds pass with no reply.
        if (orderUntil > Time.unscaledTime) GUILayout.Label("Placing your order…");
        else if (!string.IsNullOrEmpty(orderStatus)) GUILayout.Label(orderStatus);
        else if (orderUntil > 0f) GUILayout.Label("No order confirmation yet. Check the delivery platform.");
        // Picks from this frame's toggles take effect here, after every control has been drawn.
        toolFamily = selectedFamily;
        toolTier = selectedTier;
    }

    void DrawDebug()
    {
        var director = EventDirector.instance;
        GUILayout.Space(6f);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Deliver MK1 pickaxe", GUILayout.Height(28f)))
            debugStatus = LabDebug.Dispense(false);
        if (GUILayout.Button("Deliver MK1 shovel", GUILayout.Height(28f)))
            debugStatus = LabDebug.Dispense(true);
        GUILayout.EndHorizontal();
        GUILayout.Space(7f);
        GUILayout.Label("Agitation events");
        debugScroll = GUILayout.BeginScrollView(debugScroll);
        if (director != null && director.Events != null) foreach (var hazard in director.Events)
        {
            // Skips missing, inactive and ineligible events.
            if (hazard == null || !hazard.isActiveAndEnabled || !Hazards.EligibleType(hazard)) continue;
            if (GUILayout.Button(LabDebug.Name(hazard), GUILayout.Height(25f)))
                debugStatus = LabDebug.Start(director, hazard);
        }
        GUILayout.EndScrollView();
        if (GUILayout.Button("Stop current event", GUILayout.Height(28f)))
            debugStatus = LabDebug.Stop(director);
        if (debugStatus != null) GUILayout.Label(debugStatus, new GUIStyle(GUI.skin.label) { wordWrap = true });
    }

    void DrawAgitationEvents()
    {
        if (!LabDebug.IsHost) return;
        GUILayout.Space(8f);
        var director = EventDirector.instance;
        if (director == null || director.Events == null) { GUILayout.Label("Agitation events are loading."); return; }
        GUILayout.Label("Choose which events can be picked when agitation fills.",
            new GUIStyle(GUI.skin.label) { wordWrap = true });
        agitationEventsScroll = GUILayout.BeginScrollView(agitationEventsScroll);
        // One toggle per event type: the first instance of each type stands for all of them, and
        // the names are sorted ignoring case.
        foreach (var hazard in director.Events.Where(hazard => hazard != null && Hazards.EligibleType(hazard))
                     .GroupBy(hazard => hazard.GetType()).Select(group => group.First()).OrderBy(LabDebug.Name,
                     StringComparer.OrdinalIgnoreCase))
        {
            var selected = AgitationPool.Includes(hazard);
            var chosen = GUILayout.Toggle(selected, LabDebug.Name(hazard), GUILayout.Height(26f));
            // Publishes only when SetEvent reports that it changed something.
            if (chosen != selected && HostSessionSettings.SetEvent(hazard, chosen, true))
                HostSessionSettings.Publish();
        }
        GUILayout.EndScrollView();
    }

    void DrawAgitation()
    {
        var value = AgitationPercent;
        GUILayout.Label("Agitation multiplier");
        GUILayout.BeginHorizontal();
        // Dragging applies at once and copies the new value into the text field so the two stay in
        // step.
        var slider = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, 0f, Hazards.MaxAgitationPercent));
        if (slider != value) { SetHostSetting(HostSessionSettings.Field.Agitation, slider);
            agitationInput = slider.ToString(CultureInfo.InvariantCulture); }
        // The text field takes at most three characters, so values up to 999 can be typed.
        agitationInput = GUILayout.TextField(agitationInput ?? value.ToString(CultureInfo.InvariantCulture),
            3, GUILayout.Width(44f));
        GUILayout.Label("%", GUILayout.Width(15f));
        // NumberStyles.None rejects signs and spaces. For example, "650" parses but fails the
        // 0–500 range, which keeps Apply disabled.
        var valid = int.TryParse(agitationInput, NumberStyles.None, CultureInfo.InvariantCulture,
            out var percent) && percent is >= 0 and <= Hazards.MaxAgitationPercent;
        var wasEnabled = GUI.enabled;
        GUI.enabled = wasEnabled && valid && percent != AgitationPercent;
        if (GUILayout.Button("Apply", GUILayout.Width(58f))) SetHostSetting(HostSessionSettings.Field.Agitation, percent);
        GUI.enabled = wasEnabled;
        GUILayout.EndHorizontal();
        var rate = Hazards.AgitationRate(AgitationPercent);
        GUILayout.Label($"Base buildup is {rate:0.##%} of the original rate on every egg.");
    }

    static void SetHostSetting(HostSessionSettings.Field field, int value)
    {
        // The host applies with permanent access and publishes only when Apply reports success.
        if (HostSessionSettings.Apply(field, value, 0, HostSessionSettings.Access.Permanent))
            HostSessionSettings.Publish();
    }

    /// <summary>
    /// Writes a host value to the config. It returns false for fields without a config entry, such
    /// as events or tool agitation, and before Install. For Tremor, only 1 means true.
    /// </summary>
    internal static bool SaveHostValue(HostSessionSettings.Field field, int value)
    {
        switch (field)
        {
            case HostSessionSettings.Field.Agitation:
                if (agitation != null) { Set(agitation, value); return true; }
                break;
            case HostSessionSettings.Field.Sedation:
                if (sedation != null) { Set(sedation, value); return true; }
                break;
            case HostSessionSettings.Field.Tremor:
                if (toss != null) { Set(toss, value == 1); return true; }
                break;
        }
        return false;
    }

    /// <summary>
    /// Sends a different settings code depending on whether the guest holds permanent or session
    /// access.
    /// </summary>
    void RequestHostSettings() => FacilityWire.Send(new FacilityWire.Request
    {
        kind = FacilityWire.Action.ReadHostSettings,
        settingsCode = guestAccess == HostSessionSettings.Access.Permanent ? "hostslothtrue" : "hostsloth"
    });

    void DrawHostSettings()
    {
        // Until a snapshot arrives, the page offers a manual retry in place of any controls.
        if (HostSessionSettings.Remote is not FacilityWire.HostSettings snapshot)
        {
            GUILayout.Label("Waiting for the host's session settings.");
            if (GUILayout.Button("Request settings")) RequestHostSettings();
            return;
        }
        GUILayout.Label(guestAccess == HostSessionSettings.Access.Permanent
            ? "Changes are saved as the host's defaults." : "Changes apply to this session.");
        if (GUILayout.Button("Tool agitation")) requestedToolAgitation = true;
        guestScroll = GUILayout.BeginScrollView(guestScroll);
        // Slider changes stay local drafts until Apply; the tremor toggle below sends at once.
        DrawGuestPercent("Agitation multiplier", snapshot.agitation, Hazards.MaxAgitationPercent,
            HostSessionSettings.Field.Agitation, ref guestAgitation);
        DrawGuestPercent("Sedation chance per agitation milestone", snapshot.sedation, 100,
            HostSessionSettings.Field.Sedation, ref guestSedation);
        var guestTremors = GUILayout.Toggle(snapshot.toss, "Toss players' held items during tremors");
        if (guestTremors != snapshot.toss)
            SendGuestSetting(HostSessionSettings.Field.Tremor, guestTremors ? 1 : 0);
        GUILayout.Space(8f);
        GUILayout.Label("Agitation events");
        var hazards = EventDirector.instance?.Events;
        if (hazards != null)
            foreach (var index in Enumerable.Range(0, Math.Min(hazards.Count, 32))
                         .Where(i => (snapshot.available & (1 << i)) != 0 && hazards[i] != null)
                         .OrderBy(i => LabDebug.Name(hazards[i]), StringComparer.OrdinalIgnoreCase))
            {
                var selected = (snapshot.enabled & (1 << index)) != 0;
                if (GUILayout.Toggle(selected, LabDebug.Name(hazards[index])) != selected)
                    SendGuestSetting(HostSessionSettings.Field.Event, selected ? 0 : 1, (ulong)index);
            }
        GUILayout.EndScrollView();
    }

    void DrawToolAgitation(bool host)
    {
        if (GUILayout.Button(host ? "Back to settings" : "Back to host settings")) requestedToolAgitation = false;
        GUILayout.Label("Enter a multiplier from 0 to 2 with up to five decimal places.");
        var incremental = IncrementalTools.Instance;
        var tiers = ToolAgitationSettings.Tiers;
        // A host reads live values by tier key; a guest reads the snapshot array by tier index and
        // waits until it exists.
        var multipliers = host ? null : HostSessionSettings.Remote?.toolMultipliers;
        if (incremental == null || tiers == null || (!host && multipliers == null)) { GUILayout.Label("Waiting for tool settings."); return; }
        toolAgitationScroll = GUILayout.BeginScrollView(toolAgitationScroll);
        for (var index = 0; index < tiers.Length; index++)
        {
            var tier = tiers[index];
            // Rows that cannot be adjusted are hidden, and so, for guests, are rows past the
            // snapshot array or holding an invalid value.
            if (!ToolAgitationSettings.IsAdjustable(tier) || !host && (index >= multipliers.Length
                || !ToolAgitationSettings.IsValid(multipliers[index]))) continue;
            var current = host ? ToolAgitationSettings.Current(tier.key) : multipliers[index];
            var shown = toolAgitationDrafts.TryGetValue(index, out var draft)
                ? draft : ToolAgitationSettings.Format(current);
            GUILayout.BeginHorizontal();
            GUILayout.Label(incremental.NameOf(index));
            var typed = GUILayout.TextField(shown, 16, GUILayout.Width(96f));
            var valid = ToolAgitationSettings.TryParse(typed, out var value);
            // Only text the player changed becomes a draft, so untouched rows keep following the
            // current value.
            if (typed != shown) toolAgitationDrafts[index] = typed;
            var wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && valid && value != current;
            if (GUILayout.Button("Apply", GUILayout.Width(58f)))
            {
                if (host)
                {
                    if (ToolAgitationSettings.Apply(index, value, true)) HostSessionSettings.Publish();
                }
                else SendGuestSetting(HostSessionSettings.Field.ToolAgitation, value, (ulong)index);
                // Clearing the draft makes the row show the stored value again once the change
                // comes back.
                toolAgitationDrafts.Remove(index);
            }
            GUI.enabled = wasEnabled;
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();
    }

    /// <summary>
    /// Example: with current 60, dragging to 75 makes draft 75 and enables Apply; Apply sends 75
    /// and clears the draft. Dragging back to 60 also clears it.
    /// </summary>
    static void DrawGuestPercent(string label, int current, int max, HostSessionSettings.Field field, ref int? draft)
    {
        var value = draft ?? current;
        GUILayout.Label(label + "  " + value + "%");
        GUILayout.BeginHorizontal();
        var slider = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, 0f, max));
        if (slider != value) draft = slider == current ? null : slider;
        var wasEnabled = GUI.enabled;
        GUI.enabled = wasEnabled && draft != null && draft.Value != current;
        if (GUILayout.Button("Apply", GUILayout.Width(58f)) && draft != null)
        { SendGuestSetting(field, draft.Value); draft = null; }
        GUI.enabled = wasEnabled;
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Packs a guest edit into a request: the field goes in index, the value in revision, and the
    /// event or tier index in subject, which is 0 for plain fields.
    /// </summary>
    static void SendGuestSetting(HostSessionSettings.Field field, int value, ulong slot = 0) =>
        FacilityWire.Send(new FacilityWire.Request
        { kind = FacilityWire.Action.EditHostSettings, index = (int)field,
          revision = value, subject = slot });

    /// <summary>
    /// Skips writes of an equal value, so the entry's setter, which in BepInEx raises
    /// SettingChanged and can save the file, runs only on real changes.
    /// </summary>
    static void Set<T>(ConfigEntry<T> entry, T value) { if (!Equals(entry.Value, value)) entry.Value = value; }
}
