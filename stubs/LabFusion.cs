// Stand-in for LabFusion: the lobby's players, their rigs, grabbers and metadata, the two rep
// messages and the multiplayer hooks. A host (example/ or the tests) plays the lobby through it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Player;
using LabFusion.Utilities;

namespace LabFusion.Data
{
    public class RigRefs
    {
        public RigManager RigManager = new();
        public Hand LeftHand = new() { handedness = Handedness.LEFT };
        public Hand RightHand = new() { handedness = Handedness.RIGHT };
        // The grip others take hold of; GripExtender.Cache maps it to the rig's player.
        public Grip Grip = new();

        public Hand GetHand(Handedness handedness) => handedness == Handedness.LEFT ? LeftHand : RightHand;
    }
}

namespace LabFusion.Extensions
{
    public static class HandExtensions
    {
        public static void TryDetach(this Hand hand) => hand.AttachedReceiver = null;
    }
}

namespace LabFusion.Marrow.Extenders
{
    public class GripCache : Dictionary<Grip, NetworkEntity>
    {
        public bool TryGet(Grip grip, out NetworkEntity entity) => TryGetValue(grip, out entity);
    }

    public static class GripExtender
    {
        public static readonly GripCache Cache = new();
    }
}

namespace LabFusion.Entities
{
    public class NetworkEntity
    {
        internal NetworkPlayer Player;

        public T GetExtender<T>() where T : class => Player as T;
    }

    public class RigGrabber
    {
        private readonly RigRefs _references;

        public RigGrabber(RigRefs references) => _references = references;

        // NoInlining keeps the Harmony patch on every call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attach(Handedness handedness, Grip grip) => _references.GetHand(handedness).AttachedReceiver = grip;

        public void Detach(Handedness handedness) => _references.GetHand(handedness).AttachedReceiver = null;
    }

    public class NetworkPlayer
    {
        public PlayerID PlayerID;
        public RigRefs RigRefs = new();
        public RigGrabber Grabber;
        public NetworkEntity NetworkEntity = new();

        // A new player gets a rig whose grip is cached for its entity.
        public NetworkPlayer(PlayerID playerId)
        {
            PlayerID = playerId;
            Grabber = new(RigRefs);
            NetworkEntity.Player = this;
            Marrow.Extenders.GripExtender.Cache[RigRefs.Grip] = NetworkEntity;
            NetworkPlayerManager.Players.Add(this);
        }

        public bool HasRig => RigRefs != null;
    }

    public static class NetworkPlayerManager
    {
        public static readonly List<NetworkPlayer> Players = new();

        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player) =>
            (player = Players.Find(p => p.PlayerID.SmallID == smallId)) != null;

        public static bool TryGetPlayer(RigManager rigManager, out NetworkPlayer player) =>
            (player = Players.Find(p => p.RigRefs.RigManager == rigManager)) != null;
    }
}

namespace LabFusion.Player
{
    public class PlayerID
    {
        public byte SmallID;
        public ulong PlatformID;
        public PlayerMetadata Metadata = new();

        public bool IsMe => this == PlayerIDManager.LocalID;
    }

    public class PlayerMetadata
    {
        public NetworkMetadata Metadata = new();

        // Valid while its player is in the lobby.
        public bool IsValid => PlayerIDManager.PlayerIDs.Exists(p => p.Metadata == this);
    }

    public class NetworkMetadata
    {
        public readonly Dictionary<string, string> Values = new();
        // Set by a host to make writes fail, as when the lobby refuses them.
        public bool ReadOnly;

        public bool TrySetMetadata(string key, string value)
        {
            if (!ReadOnly)
                Values[key] = value;
            return !ReadOnly;
        }

        public bool TryGetMetadata(string key, out string value) => Values.TryGetValue(key, out value);

        public bool TryRemoveMetadata(string key) => !ReadOnly && Values.Remove(key);
    }

    public static class PlayerIDManager
    {
        public static readonly List<PlayerID> PlayerIDs = new();
        public static PlayerID LocalID;

        public static PlayerID GetPlayerID(byte smallId) => PlayerIDs.Find(p => p.SmallID == smallId);
    }

    public static class LocalPlayer
    {
        public static Action OnApplyInitialMetadata;

        public static PlayerMetadata Metadata => PlayerIDManager.LocalID?.Metadata;

        public static NetworkPlayer GetNetworkPlayer() => NetworkPlayerManager.Players.Find(p => p.PlayerID.IsMe);
    }

    public static class MetadataHelper
    {
        public const string UsernameKey = "Username";

        public static bool TryGetDisplayName(PlayerID player, out string name) =>
            player.Metadata.Metadata.TryGetMetadata(UsernameKey, out name);
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer;
    }

    // Fusion's side of a lobby, for a host: the roster, each player's rig and the hooks.
    public static class Lobby
    {
        public static void Start()
        {
            PlayerIDManager.PlayerIDs.Add(PlayerIDManager.LocalID);
            NetworkInfo.HasServer = true;
            MultiplayerHooking.OnStartedServer?.Invoke();
            LocalPlayer.OnApplyInitialMetadata?.Invoke();
        }

        public static NetworkPlayer Join(byte smallId, ulong platformId, string name)
        {
            var id = new PlayerID { SmallID = smallId, PlatformID = platformId };
            id.Metadata.Metadata.TrySetMetadata(MetadataHelper.UsernameKey, name);
            PlayerIDManager.PlayerIDs.Add(id);
            var player = new NetworkPlayer(id);
            MultiplayerHooking.OnPlayerJoined?.Invoke(id);
            return player;
        }

        public static void Leave(NetworkPlayer player)
        {
            PlayerIDManager.PlayerIDs.Remove(player.PlayerID);
            NetworkPlayerManager.Players.Remove(player);
            MultiplayerHooking.OnPlayerLeft?.Invoke(player.PlayerID);
        }

        public static void Disconnect()
        {
            PlayerIDManager.PlayerIDs.Clear();
            NetworkPlayerManager.Players.RemoveAll(p => !p.PlayerID.IsMe);
            NetworkInfo.HasServer = false;
            MultiplayerHooking.OnDisconnected?.Invoke();
        }
    }

    public class ReceivedMessage
    {
        public byte? Sender;
        public object Data;

        /// <summary>
        /// ReadData only casts the object stored on the message, unlike Fusion, which reads the
        /// data from the received bytes.
        /// </summary>
        public T ReadData<T>() => (T)Data;
    }

    public class PlayerRepReleaseData
    {
        public Handedness Handedness;
    }

    public class PlayerRepDamageData
    {
        public float Damage;
    }

    public class PlayerRepReleaseMessage
    {
        // The sender's hand lets go.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandleMessage(ReceivedMessage received)
        {
            if (received.Sender.HasValue && NetworkPlayerManager.TryGetPlayer(received.Sender.Value, out var sender))
                sender.Grabber.Detach(received.ReadData<PlayerRepReleaseData>().Handedness);
        }
    }

    public class PlayerRepDamageMessage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandleMessage(ReceivedMessage received) =>
            LocalPlayer.GetNetworkPlayer().RigRefs.RigManager.health -= received.ReadData<PlayerRepDamageData>().Damage;
    }
}

namespace LabFusion.Utilities
{
    public static class MultiplayerHooking
    {
        public static Action<PlayerID> OnPlayerJoined, OnPlayerLeft;
        public static Action OnDisconnected, OnJoinedServer, OnStartedServer;
    }
}
