using System;
using System.Reflection;

namespace Guilds;

/// <summary>
/// Optional bank integration with the Marketplace mod via reflection - Guilds does not
/// depend on Marketplace, and everything silently no-ops when it is not installed or is
/// too old to carry the public wallet API (1.3.0+).
/// </summary>
internal static class Market
{
    private const string TypeName = "Marketplace.MarketplaceApi";

    private static bool _init;
    private static MethodInfo _ready, _balance, _debit, _credit;

    private static void Init()
    {
        if (_init) return;
        // Set before the lookup so a missing or broken Marketplace is probed only once; later
        // calls return at once even when the lookup failed.
        _init = true;
        try
        {
            Type t = null;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The lookup takes the first loaded assembly that defines the type, and it does
                // not throw when an assembly lacks it.
                t = a.GetType(TypeName, false);
                if (t != null) break;
            }
            // No Marketplace assembly is loaded, so _ready stays null and every call below no-ops.
            if (t == null) return;

            const BindingFlags S = BindingFlags.Public | BindingFlags.Static;
            _ready = t.GetMethod("IsReady", S);
            _balance = t.GetMethod("GetBalance", S);
            _debit = t.GetMethod("TryDebit", S);
            _credit = t.GetMethod("Credit", S);
            if (_ready == null || _balance == null || _debit == null || _credit == null)
            {
                // Only _ready is nulled, and Available checks only _ready, so the other method
                // fields are never invoked in this state.
                _ready = null;  // an old Marketplace without the wallet API - disable cleanly
                Plugin.Log.LogWarning("Marketplace found, but its API is too old (needs 1.3.0+). Bank integration is off.");
            }
            else
            {
                Plugin.Log.LogInfo("Marketplace bank integration enabled.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Marketplace bank integration failed: " + e.Message);
            _ready = null;
        }
    }

    /// <summary>Marketplace is installed with its loaded API present and ready.</summary>
    public static bool Available { get { Init(); try { return _ready != null && (bool)_ready.Invoke(null, null); } catch { return false; } } }

    /// <summary>A player's coin, or 0 when Marketplace is absent or the lookup fails.</summary>
    public static long Balance(long pid)
    {
        // 0 is returned both when Marketplace is absent and when the player has no coin, so
        // callers cannot tell these apart.
        if (!Available) return 0;
        try { return (long)_balance.Invoke(null, new object[] { pid }); } catch { return 0; }
    }

    /// <summary>
    /// Take coin from a player. Returns false unless the debit succeeded.
    /// </summary>
    public static bool TryDebit(long pid, string name, long amount, string note)
    {
        if (!Available) return false;
        try { return (bool)_debit.Invoke(null, new object[] { pid, name, amount, note }); }
        catch (Exception e) { Plugin.Log.LogError("Marketplace debit failed: " + e); return false; }
    }

    /// <summary>Give coin to a player.</summary>
    public static void Credit(long pid, string name, long amount, string note)
    {
        if (!Available) return;
        // Credit reports no result; a failure inside Marketplace is only logged, so callers cannot
        // undo a matching debit.
        try { _credit.Invoke(null, new object[] { pid, name, amount, note }); }
        catch (Exception e) { Plugin.Log.LogError($"Marketplace credit failed ({amount} coins for {name}): " + e); }
    }
}
