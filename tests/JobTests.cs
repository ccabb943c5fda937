/*
 * Each xunit test drives the loaded mod through the stubbed lobby, using the mod, local player, me
 * and helpers it inherits from Game. Lobby changes go through the Lobby stub so that the mod's
 * hooks fire, and Frame runs the mod's updates, which several checks need before their effects
 * show. Saved permissions are checked in the MelonPreferences file in the working directory, and
 * OnDeinitializeMelon followed by Load acts as a restart.
 */
using BoneLib.BoneMenu;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Utilities;
using UnityEngine;
using Xunit;

public class JobTests : Game
{
    private const string GrabToggle = "Allow grabbing me", DamageToggle = "Take damage while they grab me";

    [Fact]
    public void LoadAddsPageWithPlayerSettings()
    {
        Assert.Equal(new[] { "Player settings" }, Page.Root.Elements.Single(e => e.Name == "Anti-Grab v1.0.0").Link.Elements.Select(e => e.Name));
    }

    [Fact]
    public void LoadSkipsUnparsableAndZeroSavedIds()
    {
        mod.OnDeinitializeMelon();
        Directory.CreateDirectory("UserData");
        // Of the saved IDs, x cannot be parsed and 0 is skipped, so only 200 comes back: A, with
        // PlatformID 200, has damage on, and Zero, with 0, does not.
        File.WriteAllText("UserData/MelonPreferences.cfg", "[AntiGrab]\nDamageAllowedPlayers = x,0,200\n");
        Load();
        Host();
        Lobby.Join(1, 200, "A");
        Lobby.Join(2, 0, "Zero");
        Open("A [#1]");
        Assert.True(Element(DamageToggle).Value);
        Open("Zero [#2]");
        Assert.False(Element(DamageToggle).Value);
    }

    [Fact]
    public void PlayersMenuListsOthersAndNotices()
    {
        Open();
        Assert.Equal(new[] { "Join a Fusion lobby" }, Shown);
        Host();
        Open();
        Assert.Equal(new[] { "No other players in this lobby" }, Shown);
        var leaving = Lobby.Join(2, 300, "<b>A\nB");
        Lobby.Join(1, 200, null);
        Frame();
        // The list waits for a Frame and sorts by SmallID rather than join order. A null name
        // shows as Player, and <b>A\nB becomes ‹b›A B, with its angle brackets swapped for ‹ › and
        // its newline for a space.
        Assert.Equal(new[] { "Player [#1]", "‹b›A B [#2]" }, Shown);
        Assert.Equal(Color.white, Element("Player [#1]").Color);
        Press("‹b›A B [#2]");
        Assert.Equal("‹b›A B", Menu.CurrentPage.Name);
        Lobby.Leave(leaving);
        Frame();
        // Once the player being viewed is gone, the next frame replaces their page with a notice
        // and a way back.
        Assert.Equal(new[] { "Player left the lobby", "Back to players" }, Shown);
    }

    [Fact]
    public void GrabPermissionAllowsAndRevokingReleases()
    {
        Host();
        var other = Lobby.Join(1, 200, "A");
        Open("A [#1]");
        Press(GrabToggle);
        Assert.True(Grab(other, local));
        Press(GrabToggle);
        // Presses alternate on, off, on; turning grabbing off makes A's left hand let go of the
        // local rig, and the last press leaves A green in the list.
        Assert.Null(other.RigRefs.LeftHand.AttachedReceiver);
        Press(GrabToggle);
        Press("Back to players");
        Assert.Equal(Color.green, Element("A [#1]").Color);
    }

    [Fact]
    public void DamagePermissionIsSavedAndComesBack()
    {
        Host();
        Lobby.Join(2, 300, "B");
        Lobby.Join(1, 200, "A");
        Open("B [#2]");
        Press(DamageToggle);
        Open("A [#1]");
        Press(DamageToggle);
        // Saved IDs come out in ascending order, not the order they were pressed: 300 was allowed
        // first, yet the line reads 200,300.
        Assert.Contains("DamageAllowedPlayers = 200,300", File.ReadAllText("UserData/MelonPreferences.cfg"));
        mod.OnDeinitializeMelon();
        Load();
        Open("A [#1]");
        Assert.True(Element(DamageToggle).Value);
    }

    [Fact]
    public void RemoteGrabOfLocalRigIsRefusedOthersPass()
    {
        Host();
        var other = Lobby.Join(1, 200, null);
        var third = Lobby.Join(2, 300, null);
        // Only a remote hand on the local rig is refused; a remote player grabbing a third player,
        // or the local player grabbing them, passes.
        Assert.False(Grab(other, local));
        Assert.True(Grab(other, third));
        Assert.True(Grab(local, other));
    }

    [Fact]
    public void DamageFromHolderIsDroppedUntilRelease()
    {
        Host();
        var other = Lobby.Join(1, 200, "A");
        Grab(other, local);
        // Each Damage call sends 10 and returns the local health: the hit from holder #1 is
        // dropped, while those with no sender or from unknown #9 land; after Release, or once
        // damage is allowed for A, #1's hits land again.
        Assert.Equal(100, Damage(1));
        Assert.Equal(90, Damage(null));
        Assert.Equal(80, Damage(9));
        Release(other);
        Assert.Equal(70, Damage(1));
        Grab(other, local);
        Open("A [#1]");
        Press(DamageToggle);
        Assert.Equal(60, Damage(1));
    }

    [Fact]
    public void PublishesAllowedListAndRetriesFailedWrites()
    {
        Host();
        Assert.Equal("1:", Published);
        Lobby.Join(1, 200, "A");
        Open("A [#1]");
        // A refused write leaves Published at 1: and the next Frame retries it; after the values
        // are wiped and initial metadata is applied again, the next frame writes 1:200 back.
        me.Metadata.Metadata.ReadOnly = true;
        Press(GrabToggle);
        Assert.Equal("1:", Published);
        me.Metadata.Metadata.ReadOnly = false;
        Frame();
        Assert.Equal("1:200", Published);
        me.Metadata.Metadata.Values.Clear();
        LocalPlayer.OnApplyInitialMetadata();
        Frame();
        Assert.Equal("1:200", Published);
    }

    [Fact]
    public void LocalHandLetsGoWhenTheirListLeavesUsOut()
    {
        Host();
        var other = Lobby.Join(1, 200, null);
        Grab(local, other);
        Frame();
        // Only a 1: list is read: 2:300 leaves the hand alone, 1:300,100 still names the local
        // PlatformID 100, and 1:300 makes it let go.
        other.PlayerID.Metadata.Metadata.TrySetMetadata(Key, "2:300");
        Frame();
        Assert.NotNull(local.RigRefs.LeftHand.AttachedReceiver);
        other.PlayerID.Metadata.Metadata.TrySetMetadata(Key, "1:300,100");
        Frame();
        Assert.NotNull(local.RigRefs.LeftHand.AttachedReceiver);
        other.PlayerID.Metadata.Metadata.TrySetMetadata(Key, "1:300");
        Frame();
        Assert.Null(local.RigRefs.LeftHand.AttachedReceiver);
    }

    [Fact]
    public void LobbyChangesClearPermissionsAndRecords()
    {
        Host();
        var first = Lobby.Join(1, 200, "A");
        var second = Lobby.Join(2, 300, "B");
        Open("A [#1]");
        Press(GrabToggle);
        Grab(second, local);
        // Leaving forgets #2's grab, so after rejoining its hit lands at 90; A leaving drops its
        // grab permission, and OnJoinedServer likewise clears B's permission and grab record.
        Lobby.Leave(second);
        second = Lobby.Join(2, 300, "B");
        Assert.Equal(90, Damage(2));
        Lobby.Leave(first);
        Frame();
        Assert.Equal("1:", Published);
        Open("B [#2]");
        Press(GrabToggle);
        Grab(second, local);
        MultiplayerHooking.OnJoinedServer();
        Frame();
        Assert.Equal("1:", Published);
        Assert.Equal(80, Damage(2));
    }

    [Fact]
    public void UnloadRemovesKeyHooksAndPage()
    {
        Host();
        // Unloading removes the published key and the root menu entry, and leaves every hook null.
        mod.OnDeinitializeMelon();
        Assert.Null(Published);
        Assert.DoesNotContain(Page.Root.Elements, e => e.Name == "Anti-Grab v1.0.0");
        Assert.All(new Delegate[] { Menu.OnPageOpened, LocalPlayer.OnApplyInitialMetadata, MultiplayerHooking.OnPlayerJoined,
            MultiplayerHooking.OnPlayerLeft, MultiplayerHooking.OnDisconnected, MultiplayerHooking.OnJoinedServer,
            MultiplayerHooking.OnStartedServer }, Assert.Null);
    }
}
