/*
 * Stops remote players in a LabFusion lobby from grabbing the local player's rig unless the local
 * user has allowed them. It can also drop damage messages from players whose hand is on that rig.
 * A Harmony prefix on RigGrabber.Attach decides each grab and records, in GrabProtection, which
 * remote hands hold the local rig; the release and damage message prefixes read that record.
 * AntiGrabMod keeps the per-lobby allow list, publishes it as player metadata "1:" plus
 * comma-separated platform IDs, and releases the local player's own hands from rigs whose metadata
 * excludes it. Damage permissions persist through MelonPreferences, and a BoneMenu page of other
 * players is rebuilt only when flagged and on screen.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Extensions;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(AntiGrab.AntiGrabMod), "Anti-Grab", "1.0.0")]

namespace AntiGrab;

[HarmonyLib.HarmonyPatch(typeof(RigGrabber), nameof(RigGrabber.Attach))]
internal static class GrabFilter
{
    /// <summary>
    /// Returning false skips the original Attach, so a blocked grab never connects.
    /// </summary>
    private static bool Prefix(RigGrabber __instance,
                               RigRefs ____references,
                               Handedness handedness,
                               Il2CppSLZ.Marrow.Grip grip)
    {
        // Only filter grabbing someone else's rig (our own rig also owns a RigGrabber).
        var localNetworkPlayer = LocalPlayer.GetNetworkPlayer();
        // The local rig's own grabber is never filtered.
        if (localNetworkPlayer == null || __instance == localNetworkPlayer.Grabber)
            return true;

        var targetsLocal = IsLocalGrip(grip, localNetworkPlayer);
        // A grabbing rig that maps to no network player falls to the else branch and is blocked
        // only if it targets the local rig.
        if (NetworkPlayerManager.TryGetPlayer(____references.RigManager, out var grabbingPlayer))
        {
            // The mark is also recorded with false when the grab targets something else, so a hand
            // that moves off the local rig clears its entry.
            GrabProtection.MarkGrab(grabbingPlayer.PlayerID, handedness, targetsLocal);
            if (!targetsLocal || AntiGrabMod.IsAllowed(grabbingPlayer.PlayerID))
                return true;
        }
        else if (!targetsLocal)
            return true;

        // The grabber is detached as well as the call skipped, so no hand state lingers from the
        // rejected grab.
        __instance.Detach(handedness);
        return false;
    }

    /// <summary>
    /// A grip counts as local only when Fusion's grip cache maps it to the very entity of the local
    /// network player; a null grip is never local.
    /// </summary>
    private static bool IsLocalGrip(Il2CppSLZ.Marrow.Grip grip, NetworkPlayer local)
    {
        return grip != null
            && LabFusion.Marrow.Extenders.GripExtender.Cache.TryGet(grip, out var entity)
            && entity == local.NetworkEntity;
    }

    /// <summary>
    /// Used when permission is revoked: detaches each hand of the remote rig that currently holds
    /// one of the local player's grips, leaving its other grabs alone.
    /// </summary>
    internal static void ReleaseLocalGrips(NetworkPlayer remote)
    {
        var local = LocalPlayer.GetNetworkPlayer();
        void ReleaseHand(Il2CppSLZ.Marrow.Hand hand)
        {
            if (hand == null || hand.AttachedReceiver == null)
                return;
            if (IsLocalGrip(hand.AttachedReceiver.TryCast<Il2CppSLZ.Marrow.Grip>(), local))
                remote.Grabber.Detach(hand.handedness);
        }

        if (local == null)
            return;
        ReleaseHand(remote.RigRefs.LeftHand);
        ReleaseHand(remote.RigRefs.RightHand);
    }
}

internal static class GrabProtection
{
    /// <summary>
    /// The metadata value starts with "1:", and Release ignores any value without that prefix.
    /// </summary>
    internal const string MetadataKey = "AntiGrab.permissions.v1";

    /// <summary>
    /// Maps a player's SmallID to the hands currently holding the local rig; an emptied set is
    /// removed, so ContainsKey means at least one hand is holding.
    /// </summary>
    private static readonly Dictionary<byte, HashSet<Handedness>> grabbingHands = new();

    /// <summary>
    /// Example: left then right marked true gives {Left, Right}; releasing Left leaves {Right};
    /// releasing Right removes the player entry.
    /// </summary>
    internal static void MarkGrab(PlayerID player, Handedness hand, bool active)
    {
        if (player == null)
            return;
        if (!active)
        {
            if (grabbingHands.TryGetValue(player.SmallID, out var hands))
            {
                hands.Remove(hand);
                if (hands.Count == 0)
                    grabbingHands.Remove(player.SmallID);
            }
            return;
        }
        if (!grabbingHands.TryGetValue(player.SmallID, out var activeHands))
        {
            activeHands = new HashSet<Handedness>();
            grabbingHands[player.SmallID] = activeHands;
        }
        activeHands.Add(hand);
    }

    internal static void Forget(byte id)
    {
        grabbingHands.Remove(id);
    }

    internal static void Clear()
    {
        grabbingHands.Clear();
    }

    /// <summary>
    /// Blocks only when the sender resolves to a PlayerID, has a recorded hand on the local rig and
    /// is not on the damage allow list.
    /// </summary>
    internal static bool BlockDamage(byte sender)
    {
        var player = PlayerIDManager.GetPlayerID(sender);
        return player != null && grabbingHands.ContainsKey(sender) && !AntiGrabMod.CanDamageWhileGrabbing(player);
    }

    internal static void ReleaseForbiddenLocalHands()
    {
        var localNetworkPlayer = LocalPlayer.GetNetworkPlayer();
        // Release needs LocalID for its platform ID, so nothing runs until it exists.
        if (localNetworkPlayer == null || !localNetworkPlayer.HasRig || PlayerIDManager.LocalID == null)
            return;
        Release(localNetworkPlayer.RigRefs.LeftHand);
        Release(localNetworkPlayer.RigRefs.RightHand);
    }

    private static void Release(Il2CppSLZ.Marrow.Hand hand)
    {
        if (hand == null || hand.AttachedReceiver == null)
            return;

        var grip = hand.AttachedReceiver.TryCast<Il2CppSLZ.Marrow.Grip>();
        if (grip == null || !LabFusion.Marrow.Extenders.GripExtender.Cache.TryGet(grip, out var entity))
            return;

        var networkPlayer = entity.GetExtender<NetworkPlayer>();
        var metadata = networkPlayer?.PlayerID?.Metadata?.Metadata;
        // The local player's own rig and players without this key or format are skipped, so
        // grabbing players who publish no list is never restricted.
        if (networkPlayer == null
            || networkPlayer.PlayerID.IsMe
            || metadata == null
            || !metadata.TryGetMetadata(MetadataKey, out string value)
            || value == null
            || !value.StartsWith("1:", System.StringComparison.Ordinal))
        {
            return;
        }

        var localId = PlayerIDManager.LocalID.PlatformID.ToString();
        // Substring(2) strips "1:"; for "1:11,22" and local ID 22 the hand stays, for local ID 33
        // it is detached, and "1:" alone splits to one empty entry so every grab is dropped.
        if (System.Array.IndexOf(value.Substring(2).Split(','), localId) < 0)
            hand.TryDetach();
    }
}

[HarmonyLib.HarmonyPatch(typeof(PlayerRepReleaseMessage), nameof(PlayerRepReleaseMessage.OnHandleMessage))]
internal static class GrabReleasePatch
{
    private static void Prefix(ReceivedMessage received)
    {
        // A remote release clears that hand's mark, so damage blocking stops once the player lets
        // go.
        if (received.Sender.HasValue)
            GrabProtection.MarkGrab(PlayerIDManager.GetPlayerID(received.Sender.Value),
                received.ReadData<PlayerRepReleaseData>().Handedness, false);
    }
}

[HarmonyLib.HarmonyPatch(typeof(PlayerRepDamageMessage), nameof(PlayerRepDamageMessage.OnHandleMessage))]
internal static class GrabDamagePatch
{
    private static bool Prefix(ReceivedMessage received)
    {
        // Returning false drops the damage message; messages without a sender always pass.
        return !received.Sender.HasValue || !GrabProtection.BlockDamage(received.Sender.Value);
    }
}

public sealed class AntiGrabMod : MelonMod
{
    /// <summary>
    /// Stores the PlayerID object itself so IsAllowed can reject a newer player who reuses the same
    /// SmallID; the list lasts only for the current lobby.
    /// </summary>
    private static readonly Dictionary<byte, PlayerID> exceptions = new();
    /// <summary>
    /// Keyed by platform ID because it is saved between sessions, unlike the SmallID-keyed allow
    /// list.
    /// </summary>
    private static readonly HashSet<ulong> damageAllowedPlayers = new();
    private Page page;
    private Page playerPage;
    /// <summary>
    /// Both flags start true so the first visible menu is built and the first eligible physics step
    /// publishes metadata.
    /// </summary>
    private bool rosterChanged = true;
    private bool permissionsDirty = true;
    private PlayerID selectedPlayer;
    private static MelonPreferences_Entry<string> savedDamagePermissions;

    internal static bool CanDamageWhileGrabbing(PlayerID player)
    {
        return player != null && damageAllowedPlayers.Contains(player.PlatformID);
    }

    internal static bool IsAllowed(PlayerID player)
    {
        return player != null && exceptions.TryGetValue(player.SmallID, out var allowed) && ReferenceEquals(allowed, player);
    }

    public override void OnInitializeMelon()
    {
        var saved = MelonPreferences.CreateCategory(nameof(AntiGrab));
        savedDamagePermissions = saved.CreateEntry("DamageAllowedPlayers", string.Empty);
        damageAllowedPlayers.Clear();
        // Entries that fail to parse or equal 0 are skipped, matching the refusal of 0 in
        // SetDamagePermission.
        foreach (var value in savedDamagePermissions.Value.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            if (ulong.TryParse(value, out var id) && id != 0)
                damageAllowedPlayers.Add(id);
        }

        var version = typeof(AntiGrabMod).Assembly.GetName().Version.ToString(3);
        page = Page.Root.CreatePage("Anti-Grab v" + version, Color.cyan);
        playerPage = page.CreatePage("Player settings", Color.cyan);
        Menu.OnPageOpened += OnPageOpened;
        MultiplayerHooking.OnPlayerJoined += OnRosterChanged;
        MultiplayerHooking.OnPlayerLeft += OnPlayerLeft;
        MultiplayerHooking.OnDisconnected += ResetLobby;
        MultiplayerHooking.OnJoinedServer += ResetLobby;
        MultiplayerHooking.OnStartedServer += ResetLobby;
        LocalPlayer.OnApplyInitialMetadata += MarkPermissionsDirty;
    }

    private void MarkPermissionsDirty() => permissionsDirty = true;

    private void OnPageOpened(Page opened)
    {
        if (ReferenceEquals(opened, page) || ReferenceEquals(opened, playerPage))
            rosterChanged = true;
    }

    private void OnRosterChanged(PlayerID _) => rosterChanged = true;

    private void OnPlayerLeft(PlayerID player)
    {
        // The exception is removed only if it belongs to this exact PlayerID, not to a newer
        // holder of the SmallID.
        if (IsAllowed(player))
        {
            exceptions.Remove(player.SmallID);
            permissionsDirty = true;
        }
        GrabProtection.Forget(player.SmallID);
        rosterChanged = true;
    }

    private void ResetLobby()
    {
        exceptions.Clear();
        GrabProtection.Clear();
        permissionsDirty = true;
        rosterChanged = true;
    }

    public override void OnLateUpdate()
    {
        // Rebuilds happen only while one of the two pages is on screen; otherwise the flag stays
        // set until one is opened.
        if (!rosterChanged || page == null
            || (!ReferenceEquals(Menu.CurrentPage, page) && !ReferenceEquals(Menu.CurrentPage, playerPage)))
        {
            return;
        }
        rosterChanged = false;

        if (ReferenceEquals(Menu.CurrentPage, playerPage))
        {
            RefreshPlayerPage();
            return;
        }

        page.RemoveAll();
        if (NetworkInfo.HasServer)
        {
            // Players are listed in SmallID order, excluding the local player.
            var others = PlayerIDManager.PlayerIDs.Where(p => !p.IsMe).OrderBy(p => p.SmallID);
            foreach (var player in others)
            {
                if (!MetadataHelper.TryGetDisplayName(player, out var name) || string.IsNullOrWhiteSpace(name))
                    name = "Player";
                // Angle brackets become look-alike characters and line breaks become spaces, so a
                // display name stays one plain-text row.
                name = name.Replace('<', '‹').Replace('>', '›').Replace('\n', ' ').Replace('\r', ' ');

                page.CreateFunction($"{name} [#{player.SmallID}]",
                    IsAllowed(player) ? Color.green : Color.white,
                    () =>
                    {
                        selectedPlayer = player;
                        playerPage.Name = name;
                        Menu.OpenPage(playerPage);
                        // Flags a rebuild so the next late update fills the player page that was
                        // just opened.
                        rosterChanged = true;
                    });
            }
        }

        // A placeholder keeps the page from showing empty.
        if (page.ElementCount == 0)
            page.CreateFunction(NetworkInfo.HasServer ? "No other players in this lobby" : "Join a Fusion lobby", Color.gray, () => { });
    }

    private void RefreshPlayerPage()
    {
        playerPage.RemoveAll();
        var player = selectedPlayer;
        // If the selected PlayerID is no longer the object registered for its SmallID, the player
        // has left, so only a notice and a back button are shown.
        if (player == null || !NetworkInfo.HasServer || PlayerIDManager.GetPlayerID(player.SmallID) != player)
        {
            playerPage.CreateFunction("Player left the lobby", Color.gray, () => { });
            playerPage.CreateFunction("Back to players", Color.cyan, () => { Menu.OpenPage(page); });
            return;
        }

        playerPage.CreateBool("Allow grabbing me", Color.green,
            IsAllowed(player),
            allow => SetPermission(player, allow));
        playerPage.CreateBool("Take damage while they grab me", new Color(1f, 0.7f, 0.35f),
            CanDamageWhileGrabbing(player),
            allow => SetDamagePermission(player, allow));
        playerPage.CreateFunction("Back to players", Color.cyan, () => { Menu.OpenPage(page); });
    }

    public override void OnFixedUpdate()
    {
        if (!NetworkInfo.HasServer)
            return;

        // Publishes the allow list once the local metadata is usable; the dirty flag stays set
        // while TrySetMetadata fails, so each physics step retries.
        if (permissionsDirty && PlayerIDManager.LocalID != null
            && LocalPlayer.Metadata != null
            && LocalPlayer.Metadata.IsValid)
        {
            // Example: allowed platform IDs 11 and 22 give "1:11,22"; an empty list gives "1:".
            var value = string.Join(",", exceptions.Values.Select(p => p.PlatformID.ToString()));
            permissionsDirty = !LocalPlayer.Metadata.Metadata
                .TrySetMetadata(GrabProtection.MetadataKey, "1:" + value);
        }

        // Runs every physics step so a grab made before the other player's metadata arrived is
        // dropped once it does.
        GrabProtection.ReleaseForbiddenLocalHands();
    }

    private void SetPermission(PlayerID player, bool allow)
    {
        if (!NetworkInfo.HasServer || PlayerIDManager.GetPlayerID(player.SmallID) != player)
            return;

        if (allow)
        {
            exceptions[player.SmallID] = player;
        }
        else
        {
            exceptions.Remove(player.SmallID);
            // Revoking also detaches the remote player's existing hold on the local rig instead of
            // waiting for them to let go.
            if (NetworkPlayerManager.TryGetPlayer(player.SmallID, out var remote) && remote.HasRig)
                GrabFilter.ReleaseLocalGrips(remote);
        }

        permissionsDirty = true;
    }

    private void SetDamagePermission(PlayerID player, bool allow)
    {
        // A zero platform ID is refused because the saved list discards 0 on load.
        if (!NetworkInfo.HasServer || player.PlatformID == 0 || PlayerIDManager.GetPlayerID(player.SmallID) != player)
            return;
        if (allow)
            damageAllowedPlayers.Add(player.PlatformID);
        else
            damageAllowedPlayers.Remove(player.PlatformID);
        // Saved sorted and comma-joined, in the form OnInitializeMelon parses.
        savedDamagePermissions.Value = string.Join(",", damageAllowedPlayers.OrderBy(id => id));
        MelonPreferences.Save();
    }

    /// <summary>
    /// Removes the published key, unhooks every handler added in OnInitializeMelon, clears lobby
    /// state and removes the menu page.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        if (LocalPlayer.Metadata != null && LocalPlayer.Metadata.IsValid)
            LocalPlayer.Metadata.Metadata.TryRemoveMetadata(GrabProtection.MetadataKey);
        Menu.OnPageOpened -= OnPageOpened;
        MultiplayerHooking.OnPlayerJoined -= OnRosterChanged;
        MultiplayerHooking.OnPlayerLeft -= OnPlayerLeft;
        MultiplayerHooking.OnDisconnected -= ResetLobby;
        MultiplayerHooking.OnJoinedServer -= ResetLobby;
        MultiplayerHooking.OnStartedServer -= ResetLobby;
        LocalPlayer.OnApplyInitialMetadata -= MarkPermissionsDirty;
        ResetLobby();
        if (page != null)
            Page.Root.RemovePage(page);
    }
}
