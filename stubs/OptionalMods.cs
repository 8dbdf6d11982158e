// Stand-in for the two optional mods the plug-in finds by reflection: the Marketplace mod's wallet
// API (Marketplace.MarketplaceApi, an in-memory bank account per player) and World Advancement
// Progression's key manager (VentureValheim.Progression.KeyManager: the keys a player's game holds
// and the routed calls that carry them between a player's game and the server).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace Marketplace
{
    public static class MarketplaceApi
    {
        private static readonly Dictionary<long, long> Wallets = new Dictionary<long, long>();

        public static bool IsReady() { return true; }

        public static long GetBalance(long playerID)
        {
            Wallets.TryGetValue(playerID, out long b);
            return b;
        }

        /// <summary>False (nothing taken) when the account holds less than amount.</summary>
        public static bool TryDebit(long playerID, string playerName, long amount, string reason)
        {
            long b = GetBalance(playerID);
            if (b < amount) return false;
            Wallets[playerID] = b - amount;
            return true;
        }

        public static void Credit(long playerID, string playerName, long amount, string reason)
        {
            Wallets[playerID] = GetBalance(playerID) + amount;
        }

        /// <summary>Host: sets a player's account.</summary>
        public static void SetBalance(long playerID, long amount) { Wallets[playerID] = amount; }
    }
}

namespace VentureValheim.Progression
{
    /// <summary>A player's game reports a key it earned with the routed call VV_SetServerKey, which the
    /// server records in SetServerKey; the server gives a player a key with VV_SetPrivateKey.</summary>
    public class KeyManager
    {
        public static readonly KeyManager Instance = new KeyManager();
        private static readonly ManualLogSource Log = new ManualLogSource("WorldAdvancementProgression");

        // Keys that the local player's game holds.
        private readonly HashSet<string> _privateKeys = new HashSet<string>();

        /// <summary>Host: registers the routed calls with the world's ZRoutedRpc (after ZNet.Awake).</summary>
        public void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<string>("VV_SetPrivateKey", RPC_SetPrivateKey);
            ZRoutedRpc.instance.Register<string>("VV_SetServerKey", RPC_SetServerKey);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetServerKey(long playerID, string key)
        {
            Log.LogInfo("Server key " + key + " earned by player " + playerID + ".");
        }

        private void RPC_SetPrivateKey(long sender, string key)
        {
            if (_privateKeys.Add(key)) Log.LogInfo("Private key " + key + " added.");
        }

        private void RPC_SetServerKey(long sender, string key)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer != null) SetServerKey(peer.m_playerID, key);
        }
    }
}
