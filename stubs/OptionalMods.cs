// Stand-in for the two optional mods the plug-in finds by reflection: the Marketplace mod's wallet
// API (Marketplace.MarketplaceApi, an in-memory bank account per player) and World Advancement
// Progression's key manager (VentureValheim.Progression.KeyManager: the keys each player holds and
// the routed calls that carry them between a player's game and the server).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace Marketplace
{
    /// <summary>The Marketplace bank: coins per player id, kept in memory.</summary>
    public static class MarketplaceApi
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<long, long> Wallets = new Dictionary<long, long>();

        /// <summary>Host: whether the bank answers (false = as if Marketplace were not connected yet).</summary>
        public static bool Ready = true;

        public static bool IsReady() { return Ready; }

        public static long GetBalance(long playerID)
        {
            lock (Gate)
            {
                long b;
                return Wallets.TryGetValue(playerID, out b) ? b : 0L;
            }
        }

        /// <summary>Takes amount coins from the player's account; false (nothing taken) when it holds less.</summary>
        public static bool TryDebit(long playerID, string playerName, long amount, string reason)
        {
            if (amount < 0) return false;
            lock (Gate)
            {
                long b;
                Wallets.TryGetValue(playerID, out b);
                if (b < amount) return false;
                Wallets[playerID] = b - amount;
                return true;
            }
        }

        /// <summary>Puts amount coins into the player's account.</summary>
        public static void Credit(long playerID, string playerName, long amount, string reason)
        {
            if (amount <= 0) return;
            lock (Gate)
            {
                long b;
                Wallets.TryGetValue(playerID, out b);
                Wallets[playerID] = b + amount;
            }
        }

        /// <summary>Host: sets a player's account.</summary>
        public static void SetBalance(long playerID, long amount)
        {
            lock (Gate) Wallets[playerID] = Math.Max(0L, amount);
        }
    }
}

namespace VentureValheim.Progression
{
    /// <summary>
    /// Keys (e.g. "defeated_eikthyr") that each player has earned. A player's game holds its own
    /// (private) keys and reports a new one to the server with the routed call VV_SetServerKey; the
    /// server records it in SetServerKey. The server gives a player a key with the routed call
    /// VV_SetPrivateKey, which that player's game answers by adding the key.
    /// </summary>
    public class KeyManager
    {
        public const string RpcSetPrivateKey = "VV_SetPrivateKey";
        public const string RpcSetServerKey = "VV_SetServerKey";

        private static KeyManager _instance;
        private static readonly ManualLogSource Log = new ManualLogSource("WorldAdvancementProgression");

        /// <summary>The key manager; getting it registers its routed calls with the current ZRoutedRpc.</summary>
        public static KeyManager Instance
        {
            get
            {
                if (_instance == null) _instance = new KeyManager();
                _instance.RegisterRpcs();
                return _instance;
            }
        }

        // Keys as the server records them, per player id.
        private readonly Dictionary<long, HashSet<string>> _serverKeys = new Dictionary<long, HashSet<string>>();
        // Keys that the players' games in this process hold, per player id.
        private readonly Dictionary<long, HashSet<string>> _privateKeys = new Dictionary<long, HashSet<string>>();
        private ZRoutedRpc _registeredWith;

        /// <summary>Host: registers VV_SetPrivateKey and VV_SetServerKey with ZRoutedRpc.instance once per instance
        /// (call it when a world starts, after ZNet.Awake).</summary>
        public void RegisterRpcs()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _registeredWith)) return;
            rpc.Register<string>(RpcSetPrivateKey, RPC_SetPrivateKey);
            rpc.Register<string>(RpcSetServerKey, RPC_SetServerKey);
            _registeredWith = rpc;
        }

        /// <summary>Server: records that a player has a key.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetServerKey(long playerID, string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            if (Add(_serverKeys, playerID, key)) Log.LogInfo("Server key " + key + " recorded for player " + playerID + ".");
        }

        public bool HasServerKey(long playerID, string key)
        {
            HashSet<string> set;
            return key != null && _serverKeys.TryGetValue(playerID, out set) && set.Contains(key);
        }

        public bool HasPrivateKey(long playerID, string key)
        {
            HashSet<string> set;
            return key != null && _privateKeys.TryGetValue(playerID, out set) && set.Contains(key);
        }

        public List<string> GetPrivateKeys(long playerID)
        {
            HashSet<string> set;
            var list = _privateKeys.TryGetValue(playerID, out set) ? new List<string>(set) : new List<string>();
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        /// <summary>Host: the local player earns a key: the game keeps it and reports it to the server.</summary>
        public void AddPlayerKey(string key)
        {
            if (string.IsNullOrEmpty(key) || Player.m_localPlayer == null) return;
            AddPrivate(Player.m_localPlayer.GetPlayerID(), key);
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(RpcSetServerKey, new object[] { key });
        }

        /// <summary>A player's game: the server gave this player a key.</summary>
        private void RPC_SetPrivateKey(long sender, string key)
        {
            if (string.IsNullOrEmpty(key) || Player.m_localPlayer == null) return;
            AddPrivate(Player.m_localPlayer.GetPlayerID(), key);
        }

        /// <summary>Server: a player's game reports a key it earned.</summary>
        private void RPC_SetServerKey(long sender, string key)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long pid = PlayerOf(sender);
            if (pid != 0L) SetServerKey(pid, key);
        }

        private void AddPrivate(long playerID, string key)
        {
            if (Add(_privateKeys, playerID, key)) Log.LogInfo("Private key " + key + " added.");
        }

        private static bool Add(Dictionary<long, HashSet<string>> keys, long playerID, string key)
        {
            HashSet<string> set;
            if (!keys.TryGetValue(playerID, out set))
            {
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                keys[playerID] = set;
            }
            return set.Add(key);
        }

        /// <summary>The player id behind a peer (this process's own id: the local player).</summary>
        private static long PlayerOf(long sender)
        {
            if (sender == ZDOMan.GetSessionID()) return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return 0L;
            long pid = 0L;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (zdo != null) pid = zdo.GetLong(ZDOVars.s_playerID, 0L);
            return pid != 0L ? pid : peer.m_playerID;
        }
    }
}
