using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Plays the game's part: loads the mod as MelonLoader does, in an empty lobby and a fresh
// preferences folder, and unloads it after each test.
public abstract class Game : IDisposable
{
    private static readonly Assembly modAssembly = Assembly.Load("AntiGrab");
    protected const string Key = "AntiGrab.permissions.v1";
    protected readonly PlayerID me = new() { SmallID = 0, PlatformID = 100 };
    protected readonly NetworkPlayer local;
    protected MelonMod mod;

    static Game() => new HarmonyLib.Harmony("tests").PatchAll(modAssembly);

    protected Game()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        PlayerIDManager.PlayerIDs.Clear();
        NetworkPlayerManager.Players.Clear();
        NetworkInfo.HasServer = false;
        PlayerIDManager.LocalID = me;
        local = new(me);
        Load();
    }

    protected void Load()
    {
        mod = (MelonMod)Activator.CreateInstance(modAssembly.GetCustomAttribute<MelonInfoAttribute>().SystemType);
        mod.OnInitializeMelon();
        Menu.OpenPage(Page.Root);
    }

    public void Dispose() => mod.OnDeinitializeMelon();

    protected void Frame()
    {
        mod.OnFixedUpdate();
        mod.OnLateUpdate();
    }

    protected void Host()
    {
        Lobby.Start();
        Frame();
    }

    protected static Element Element(string name) => Menu.CurrentPage.Elements.Single(e => e.Name == name);

    protected static string[] Shown => Menu.CurrentPage.Elements.Select(e => e.Name).ToArray();

    // Presses an element of the current page, then runs a frame.
    protected void Press(string name)
    {
        Element(name).Press();
        Frame();
    }

    // Opens the mod's page from BoneMenu's root, then that player's page when one is named.
    protected void Open(string player = null)
    {
        Menu.OpenPage(Page.Root);
        Press("Anti-Grab v1.0.0");
        if (player != null)
            Press(player);
    }

    protected static bool Grab(NetworkPlayer grabber, NetworkPlayer target)
    {
        grabber.Grabber.Attach(Handedness.LEFT, target.RigRefs.Grip);
        return grabber.RigRefs.LeftHand.AttachedReceiver != null;
    }

    protected static void Release(NetworkPlayer grabber) =>
        new PlayerRepReleaseMessage().OnHandleMessage(new()
        {
            Sender = grabber.PlayerID.SmallID, Data = new PlayerRepReleaseData { Handedness = Handedness.LEFT }
        });

    // Sends 10 damage and returns the local health left.
    protected float Damage(byte? sender)
    {
        new PlayerRepDamageMessage().OnHandleMessage(new() { Sender = sender, Data = new PlayerRepDamageData { Damage = 10 } });
        return local.RigRefs.RigManager.health;
    }

    protected string Published => me.Metadata.Metadata.TryGetMetadata(Key, out var value) ? value : null;
}
