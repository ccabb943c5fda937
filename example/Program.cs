// Stands in for the game, MelonLoader and a Fusion lobby: loads the mod as MelonLoader does, then
// plays a lobby from typed commands, one frame after each.
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;

const string Usage = "usage: host | join ID PLATFORMID NAME | leave ID | disconnect | menu | press N | grab ID HAND [TARGET]"
    + " | release ID HAND | damage ID AMOUNT | hold ID HAND | meta ID KEY VALUE | status | quit";

// The mod is found as MelonLoader finds it: the assembly's MelonInfo attribute names the type to
// create, and PatchAll applies every Harmony patch in that assembly before OnInitializeMelon runs.
var assembly = Assembly.Load("AntiGrab");
var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
new HarmonyLib.Harmony(info.Name).PatchAll(assembly);
mod.OnInitializeMelon();
Console.WriteLine($"Loaded {info.Name} {info.Version}");

// LocalID is set before the local NetworkPlayer is built, so IsMe is true for it; the constructor
// also adds the player to the list and caches its grip.
var me = PlayerIDManager.LocalID = new() { SmallID = 0, PlatformID = 100 };
var local = new NetworkPlayer(me);
// Opening the root page gives menu and press a current page from the first command on.
Menu.OpenPage(Page.Root);

string line;
// Stops at end of input or at a line that is quit with any surrounding spaces.
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    Func<string> print;
    try
    {
        // Run acts at once but hands back the printing for later; whatever it changed before
        // throwing stays changed.
        print = Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
    catch (Exception e) when (e is FormatException or OverflowException or IndexOutOfRangeException
                                  or ArgumentException or KeyNotFoundException)
    {
        print = () => Usage;
    }
    // A frame runs after every line, failed ones too, and print is called only afterwards, so the
    // output shows the state after the mod's fixed and late updates, for example whether a grab
    // survived them.
    mod.OnFixedUpdate();
    mod.OnLateUpdate();
    Console.WriteLine(print());
}
mod.OnDeinitializeMelon();
Console.WriteLine(Status());

// Runs a command and returns what prints its outcome after the frame.
Func<string> Run(string[] a)
{
    // Parsed case-insensitively, so left and LEFT both work; as a local function it reads a[2]
    // only for commands that need a hand.
    Handedness Hand() => Enum.Parse<Handedness>(a[2], true);
    switch (a[0])
    {
        case "host":
            Lobby.Start();
            return () => "lobby started";
        case "join":
            var id = byte.Parse(a[1]);
            // Joining needs a started lobby and a free SmallID; either failure prints the usage
            // line.
            if (!NetworkInfo.HasServer || PlayerIDManager.GetPlayerID(id) != null)
                throw new KeyNotFoundException();
            // The name is every remaining word joined by single spaces, so join 1 200 A B names
            // the player A B; with no words it is empty.
            Lobby.Join(id, ulong.Parse(a[2]), string.Join(' ', a[3..]));
            return () => $"#{id} joined";
        case "leave":
            Lobby.Leave(Other(a[1]));
            return () => $"#{a[1]} left";
        case "disconnect":
            Lobby.Disconnect();
            return () => "left the lobby";
        case "menu":
            return ShowMenu;
        case "press":
            // N counts from 1, as ShowMenu numbers the elements, so press 1 presses the first
            // element.
            Menu.CurrentPage.Elements[int.Parse(a[1]) - 1].Press();
            return ShowMenu;
        case "grab":
            var grabber = Other(a[1]);
            // Without TARGET the remote player reaches for the local rig's grip; Attach is the
            // patched call, and the deferred Holds shows whether the grip stayed attached.
            grabber.Grabber.Attach(Hand(), (a.Length > 3 ? Other(a[3]) : local).RigRefs.Grip);
            return () => Holds(grabber, Hand());
        case "release":
            // Replays a release message as if it came from that player, with Sender as their
            // SmallID.
            new PlayerRepReleaseMessage().OnHandleMessage(new()
            {
                Sender = Other(a[1]).PlayerID.SmallID, Data = new PlayerRepReleaseData { Handedness = Hand() }
            });
            return () => Holds(Other(a[1]), Hand());
        case "damage":
            new PlayerRepDamageMessage().OnHandleMessage(new()
            {
                Sender = Other(a[1]).PlayerID.SmallID, Data = new PlayerRepDamageData { Damage = float.Parse(a[2]) }
            });
            // Health is read after the frame, so it shows whether the mod let the hit through.
            return () => $"health {local.RigRefs.RigManager.health}";
        case "hold":
            local.Grabber.Attach(Hand(), Other(a[1]).RigRefs.Grip);
            return () => Holds(local, Hand());
        case "meta":
            var store = Other(a[1]).PlayerID.Metadata.Metadata;
            // A value of - removes the key; done is false when the store refuses the write or, for
            // removal, the key was absent.
            var done = a[3] == "-" ? store.TryRemoveMetadata(a[2]) : store.TrySetMetadata(a[2], a[3]);
            return () => done ? "metadata set" : "metadata unchanged";
        case "status":
            return Status;
        default:
            throw new KeyNotFoundException();
    }
}

// Another player in the lobby, by SmallID.
NetworkPlayer Other(string smallId)
{
    var id = PlayerIDManager.GetPlayerID(byte.Parse(smallId));
    // Rejects unknown IDs, the local player and IDs with no NetworkPlayer, so each command that
    // takes an ID acts on a remote player.
    if (id == null || id.IsMe || !NetworkPlayerManager.TryGetPlayer(id.SmallID, out var player))
        throw new KeyNotFoundException();
    return player;
}

// Numbers the elements from 1 and adds [on] or [off] for those whose Value is a bool.
string ShowMenu() => Menu.CurrentPage.Name + string.Concat(Menu.CurrentPage.Elements.Select((e, i) =>
    $"\n  {i + 1}. {e.Name} {e.Color}" + (e.Value is bool on ? (on ? " [on]" : " [off]") : "")));

string Holds(NetworkPlayer player, Handedness hand)
{
    var grip = player.RigRefs.GetHand(hand).AttachedReceiver as Grip;
    // A hand holds someone only if its receiver is a Grip found in GripExtender.Cache; any other
    // receiver prints as nothing.
    var owner = grip != null && GripExtender.Cache.TryGet(grip, out var entity) ? entity.GetExtender<NetworkPlayer>() : null;
    return $"#{player.PlayerID.SmallID} {hand} hand holds {(owner == null ? "nothing" : $"#{owner.PlayerID.SmallID}'s rig")}";
}

// The local metadata, the hands that hold something and the local health.
string Status() => string.Join('\n', NetworkPlayerManager.Players
    .SelectMany(p => new[] { Handedness.LEFT, Handedness.RIGHT }.Where(h => p.RigRefs.GetHand(h).AttachedReceiver != null)
        .Select(h => Holds(p, h)))
    .Prepend("metadata: " + string.Join(", ", me.Metadata.Metadata.Values.Select(kv => $"{kv.Key}={kv.Value}")))
    .Append($"health {local.RigRefs.RigManager.health}"));
