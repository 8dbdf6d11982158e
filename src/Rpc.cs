/*
 * Defines the routed RPC names the guild feature uses, binds each name to its handler on the
 * ZRoutedRpc instance, and finds the id of the server peer. Requests such as create, invite, vault
 * and coin moves, chat and diplomacy go to GuildServer handlers. Roster, data, results, deliveries
 * and change notices go to GuildClient. Map positions and pins go to MapSync, and building
 * acknowledgements and banner rejections go to GuildBuilding and Banner. The file also holds plain
 * view types for guilds, members and items.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Guilds
{
    internal static class Rpc
    {
        /// <summary>
        /// Sender and receiver must use the identical string, because routed calls are matched by
        /// name.
        /// </summary>
        public const string RequestData = "Guilds_RequestData";
        public const string RequestRoster = "Guilds_RequestRoster";
        public const string Create = "Guilds_Create";
        public const string Invite = "Guilds_Invite";
        public const string Apply = "Guilds_Apply";
        public const string Respond = "Guilds_Respond";
        public const string Leave = "Guilds_Leave";
        public const string Kick = "Guilds_Kick";
        public const string SetRank = "Guilds_SetRank";
        public const string TransferLeader = "Guilds_TransferLeader";
        public const string Disband = "Guilds_Disband";
        public const string EditInfo = "Guilds_EditInfo";
        public const string EditRanks = "Guilds_EditRanks";
        public const string VaultDeposit = "Guilds_VaultDeposit";
        public const string VaultWithdraw = "Guilds_VaultWithdraw";
        public const string CoinsDeposit = "Guilds_CoinsDeposit";
        public const string CoinsWithdraw = "Guilds_CoinsWithdraw";
        public const string Chat = "Guilds_Chat";
        public const string Admin = "Guilds_Admin";
        public const string Stats = "Guilds_Stats";
        public const string Donate = "Guilds_Donate";
        public const string Upgrade = "Guilds_Upgrade";
        public const string RegisterBanner = "Guilds_RegisterBanner";
        public const string AddPin = "Guilds_AddPin";
        public const string RemovePin = "Guilds_RemovePin";
        public const string RegisterBuilding = "Guilds_RegisterBuilding";
        public const string BuildingOk = "Guilds_BuildingOk";
        public const string Diplomacy = "Guilds_Diplomacy";
        public const string Roster = "Guilds_Roster";
        public const string Data = "Guilds_Data";
        public const string Result = "Guilds_Result";
        public const string Deliver = "Guilds_Deliver";
        public const string ChatMsg = "Guilds_ChatMsg";
        public const string Changed = "Guilds_Changed";
        public const string Positions = "Guilds_Positions";
        public const string Pins = "Guilds_Pins";
        public const string BannerRejected = "Guilds_BannerRejected";
        /// <summary>
        /// These two are not RPC names and are not registered below; they identify the coin item by
        /// prefab name and by its display-name key.
        /// </summary>
        public const string CoinsPrefab = "Coins";
        public const string CoinsName = "$item_coins";

        public static void Register()
        {
            // Registration needs the routed RPC instance to exist. If it is null the method
            // returns without binding anything, so a call made before the instance exists leaves
            // every handler unbound.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;

            // Every peer registers both the server-side and the client-side handlers. The generic
            // type argument fixes the payload a caller must send: a long for Apply and Kick, a
            // string for Invite and Chat, an int for Donate, or nothing for Leave and Disband.
            rpc.Register(RequestData, GuildServer.RPC_RequestData);
            rpc.Register(RequestRoster, GuildServer.RPC_RequestRoster);
            rpc.Register<ZPackage>(Create, GuildServer.RPC_Create);
            rpc.Register<string>(Invite, GuildServer.RPC_Invite);
            rpc.Register<long>(Apply, GuildServer.RPC_Apply);
            rpc.Register<ZPackage>(Respond, GuildServer.RPC_Respond);
            rpc.Register(Leave, GuildServer.RPC_Leave);
            rpc.Register<long>(Kick, GuildServer.RPC_Kick);
            rpc.Register<ZPackage>(SetRank, GuildServer.RPC_SetRank);
            rpc.Register<long>(TransferLeader, GuildServer.RPC_TransferLeader);
            rpc.Register(Disband, GuildServer.RPC_Disband);
            rpc.Register<ZPackage>(EditInfo, GuildServer.RPC_EditInfo);
            rpc.Register<ZPackage>(EditRanks, GuildServer.RPC_EditRanks);
            rpc.Register<ZPackage>(VaultDeposit, GuildServer.RPC_VaultDeposit);
            rpc.Register<ZPackage>(VaultWithdraw, GuildServer.RPC_VaultWithdraw);
            rpc.Register<ZPackage>(CoinsDeposit, GuildServer.RPC_CoinsDeposit);
            rpc.Register<ZPackage>(CoinsWithdraw, GuildServer.RPC_CoinsWithdraw);
            rpc.Register<string>(Chat, GuildServer.RPC_Chat);
            rpc.Register<string>(Admin, GuildServer.RPC_Admin);
            rpc.Register<ZPackage>(Stats, GuildServer.RPC_Stats);
            rpc.Register<int>(Donate, GuildServer.RPC_Donate);
            rpc.Register<string>(Upgrade, GuildServer.RPC_Upgrade);
            rpc.Register<ZPackage>(RegisterBanner, GuildServer.RPC_RegisterBanner);
            rpc.Register<ZPackage>(AddPin, GuildServer.RPC_AddPin);
            rpc.Register<long>(RemovePin, GuildServer.RPC_RemovePin);
            rpc.Register<ZPackage>(RegisterBuilding, GuildServer.RPC_RegisterBuilding);
            rpc.Register<ZPackage>(BuildingOk, GuildBuilding.RPC_Ack);
            rpc.Register<ZPackage>(Diplomacy, GuildServer.RPC_Diplomacy);
            rpc.Register<ZPackage>(Roster, GuildClient.RPC_Roster);
            rpc.Register<ZPackage>(Data, GuildClient.RPC_Data);
            rpc.Register<ZPackage>(Result, GuildClient.RPC_Result);
            rpc.Register<ZPackage>(Deliver, GuildClient.RPC_Deliver);
            rpc.Register<ZPackage>(ChatMsg, GuildClient.RPC_ChatMsg);
            rpc.Register(Changed, GuildClient.RPC_Changed);
            rpc.Register<ZPackage>(Positions, MapSync.RPC_Positions);
            rpc.Register<ZPackage>(Pins, MapSync.RPC_Pins);
            rpc.Register<ZPackage>(BannerRejected, Banner.RPC_Rejected);
        }

        /// <summary>
        /// Returns the local session id when this peer is the server, otherwise the uid of the
        /// connected server peer. It returns 0 when ZNet or the server peer is absent.
        /// </summary>
        public static long ServerId()
        {
            if (ZNet.instance == null) return 0L;
            if (ZNet.instance.IsServer()) return ZDOMan.GetSessionID();
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer == null) return 0L;
            return peer.m_uid;
        }
    }

    /// <summary>
    /// Holds one guild's state. The long-keyed dictionaries hold data per other guild id, and the
    /// lookup helpers below return Neutral, None or 0 for missing keys.
    /// </summary>
    internal class GuildInfo
    {
        public long Id;
        public string Name = "";
        public string Tag = "";
        public string ColorHex = "FFD27A";
        /// <summary>
        /// Color is a separate field from ColorHex; Palette.ToColor is the shown way to turn a hex
        /// code into a Color.
        /// </summary>
        public Color Color = Color.white;
        public string Emblem = "";
        public string LeaderName = "";
        public string Description = "";
        public long CreatedTicks;
        public readonly List<string> RankNames = new List<string>();
        public readonly List<Perm> RankPerms = new List<Perm>();
        public int MemberCount;
        public int OnlineCount;
        public int Level = 1;
        public long XpInto;
        public long XpNeed;
        public readonly Dictionary<string, int> Upgrades = new Dictionary<string, int>();
        public readonly Dictionary<string, int> BuildCount = new Dictionary<string, int>();
        public readonly Dictionary<string, int> BuildLimit = new Dictionary<string, int>();
        public readonly Dictionary<long, Relation> Relations = new Dictionary<long, Relation>();
        public readonly Dictionary<long, long> RelationSince = new Dictionary<long, long>();
        public readonly Dictionary<long, Proposal> Proposals = new Dictionary<long, Proposal>();
        public bool HasBanner;
        public Vector3 BannerPos;
        /// <summary>
        /// Half is half the side length of the square area centred on BannerPos, as used by
        /// Contains.
        /// </summary>
        public float Half;

        /// <summary>
        /// A guild with no entry counts as Neutral and as having no pending proposal.
        /// </summary>
        public Relation RelationWith(long gid) { return Relations.TryGetValue(gid, out var r) ? r : Relation.Neutral; }
        public Proposal ProposalTo(long gid) { return Proposals.TryGetValue(gid, out var p) ? p : Proposal.None; }

        /// <summary>
        /// Missing keys read as 0 rather than throwing.
        /// </summary>
        public int Count(string kind) { return BuildCount.TryGetValue(kind, out var n) ? n : 0; }
        public int Limit(string kind) { return BuildLimit.TryGetValue(kind, out var n) ? n : 0; }
        public int Tier(string id) { return Upgrades.TryGetValue(id, out var t) ? t : 0; }

        /// <summary>
        /// Tests whether p lies inside the axis-aligned square around the banner, widened by margin
        /// on each side. Height is ignored, and the result is false whenever HasBanner is false.
        /// For example, with BannerPos x 100 and z 200, Half 20 and margin 5, x from 75 to 125 and
        /// z from 175 to 225 pass.
        /// </summary>
        public bool Contains(Vector3 p, float margin)
        {
            return HasBanner && Mathf.Abs(p.x - BannerPos.x) <= Half + margin && Mathf.Abs(p.z - BannerPos.z) <= Half + margin;
        }
    }

    /// <summary>
    /// A small member entry that links a player id and name to a guild id and an int rank.
    /// </summary>
    internal class MemberInfo
    {
        public long Pid;
        public string Name = "";
        public long GuildId;
        public int Rank;
    }

    /// <summary>
    /// Pairs a stored item record with the live game item it describes and a name ready for
    /// display.
    /// </summary>
    internal class ItemView
    {
        public ItemRecord Data;
        public ItemDrop.ItemData Item;
        public string DisplayName;
    }

    /// <summary>
    /// A member record plus whether that member is currently online.
    /// </summary>
    internal class MemberView
    {
        public Member Data;
        public bool Online;
    }
}
