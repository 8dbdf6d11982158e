using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Guilds;

/// <summary>
/// Levels the natural terrain around a guild's banner: everything inside the claim square is
/// flattened to the banner's height, with a gentle transition beyond the rim. The levelled
/// size is stored in the banner's own save data, so the same claim is not levelled twice.
/// </summary>
internal static class Levelling
{
    private const string LevelKey = "Guilds_LevelHalf";   // float: half size the banner levelled to

    private const float FlatPad = 1f;                    // fully flat to 1 m beyond the claim rim
    private const float Ramp = 6f;                       // then a smooth slope away from it
    private const float Cell = 2f;                       // grid cell size for protected pieces

    // levelling runs in the background, one heightmap per frame
    private static ZNetView _banner;
    private static readonly Queue<Heightmap> _queue = new Queue<Heightmap>();
    private static readonly HashSet<long> _protected = new HashSet<long>();
    private static UnityEngine.Vector3 _c;
    private static float _h, _half, _check;
    private static float _steep;

    // TerrainComp internals
    private static bool _searched;
    private static FieldInfo _fLevel, _fSmooth, _fModified, _fInit;
    private static MethodInfo _mSave;

    private static bool CanLevel()
    {
        if (!_searched)
        {
            _searched = true;
            _fLevel = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
            _fSmooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
            _fModified = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
            _fInit = AccessTools.Field(typeof(TerrainComp), "m_initialized");
            _mSave = AccessTools.Method(typeof(TerrainComp), "Save", new Type[] { typeof(bool) });
            if (_fLevel == null || _fSmooth == null || _fModified == null || _mSave == null)
                Plugin.Log.LogWarning("TerrainComp internals not found — guild territories are not levelled.");
        }
        return _fLevel != null && _fSmooth != null && _fModified != null && _mSave != null;
    }

    // ---------------------------------------------------------------- driver

    public static void Update()
    {
        if (Player.m_localPlayer == null) return;
        try
        {
            // Only one heightmap is levelled per frame; the banner's size is written only after
            // the last one.
            if (_queue.Count > 0)
            {
                LevelHeightmap(_queue.Dequeue());
                // Finish runs as the queue empties, so a job cleared after an error never records
                // the level and is tried again.
                if (_queue.Count == 0) Finish();
                return;
            }
            _check -= Time.deltaTime;
            if (_check > 0f) return;
            _check = 3f;
            TryStart();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Territory levelling: " + ex.Message);
            _queue.Clear();
            // After an error the next attempt waits 30 s instead of the usual 3 s.
            _check = 30f;
        }
    }

    private static void TryStart()
    {
        if (!GuildClient.LevellingEnabled || !CanLevel() || ZNetScene.instance == null) return;
        GuildInfo guild = GuildClient.MyGuild;
        if (guild == null || !guild.HasBanner) return;

        // the banner has to be loaded — i.e. we are close to the claim
        Player player = Player.m_localPlayer;
        // 30 m keeps the player close enough that the banner and the surrounding terrain are
        // loaded.
        if (Utils.DistanceXZ(player.transform.position, guild.BannerPos) > 30f)
            return;

        GuildBanner banner = null;
        foreach (GuildBanner gb in UnityEngine.Object.FindObjectsByType<GuildBanner>(FindObjectsSortMode.None))
        {
            if (gb != null && gb.GuildId == guild.Id &&
                Utils.DistanceXZ(gb.transform.position, guild.BannerPos) < 3f)
            { banner = gb; break; }
        }
        if (banner == null) return;

        ZNetView nv = banner.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) return;
        // The small tolerance absorbs float rounding; a banner stored at a larger size is not
        // levelled again for a smaller claim.
        if (nv.GetZDO().GetFloat(LevelKey, 0f) >= guild.Half - 0.01f) return;   // already levelled (or bigger)

        _banner = nv;
        _c = banner.transform.position;
        _h = _c.y;
        _half = guild.Half;
        _steep = 0f;

        float flatEnd = _half + FlatPad;
        float reach = flatEnd + Ramp;

        // keep the ground under built pieces, clear vegetation and rocks where the ground moves
        Protect(reach + 3f);
        // Vegetation is chosen against the natural ground before any heightmap changes, while no
        // compiler deltas exist yet.
        ClearArea(reach);

        List<Heightmap> hms = new List<Heightmap>();
        // The search radius takes the square's diagonal (×1.42 ≈ √2) plus margin so heightmaps
        // touched only at the corners are included.
        Heightmap.FindHeightmap(_c, reach * 1.42f + 4f, hms);
        foreach (Heightmap hm in hms)
            if (hm != null && !hm.IsDistantLod) _queue.Enqueue(hm);

        Plugin.Log.LogInfo($"Levelling the territory of [{guild.Tag}] ({Mathf.RoundToInt(_half * 2f)} m) at height {_h.ToString("0.0")}.");
    }

    private static void Finish()
    {
        if (_banner != null && _banner.IsValid())
        {
            // The banner's save data is written locally, so ownership is taken before setting the
            // level.
            if (!_banner.IsOwner()) _banner.ClaimOwnership();
            _banner.GetZDO().Set(LevelKey, _half);
        }
        _banner = null;
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                Loc.T(_steep > 8f ? "terr_levelled_steep" : "terr_levelled", _steep.ToString("0")));
    }

    // --------------------------------------------------------- vegetation and rocks

    private static long CellKey(int x, int z) { return ((long)x << 32) ^ (uint)z; }

    private static void Protect(float reach)
    {
        _protected.Clear();
        List<Piece> pieces = new List<Piece>();
        // Same diagonal factor as the heightmap search, so corner pieces are found too.
        Piece.GetAllPiecesInRadius(_c, reach * 1.42f, pieces);
        foreach (Piece pc in pieces)
        {
            if (pc == null || pc.GetComponent<GuildBanner>() != null) continue;   // the banners are built ON the terrain
            Vector3 p = pc.transform.position;
            // Each piece protects its own 2 m cell and the eight around it, a 6 m block, so ground
            // at the edge of a foundation is not cut away.
            int cx = Mathf.FloorToInt(p.x / Cell), cz = Mathf.FloorToInt(p.z / Cell);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    _protected.Add(CellKey(cx + dx, cz + dz));
        }
    }

    private static bool IsProtected(Vector3 w)
    {
        return _protected.Count > 0 && _protected.Contains(CellKey(Mathf.FloorToInt(w.x / Cell), Mathf.FloorToInt(w.z / Cell)));
    }

    /// <summary>Target ground height for an arbitrary world position inside (or near) the claim.</summary>
    private static bool TargetAt(Vector3 w, float natural, out float target, out bool flat)
    {
        target = natural;
        flat = false;
        // Distance is measured to the claim square, not its centre, so the slope rounds off at the
        // corners; any point inside the square gets zero.
        float dx = Mathf.Max(0f, Mathf.Abs(w.x - _c.x) - _half);
        float dz = Mathf.Max(0f, Mathf.Abs(w.z - _c.z) - _half);
        float dist = Mathf.Sqrt(dx * dx + dz * dz);   // distance from the claim square
        // Outside FlatPad + Ramp (7 m) from the square, or inside a protected cell, the ground
        // keeps its natural height.
        if (dist >= FlatPad + Ramp || IsProtected(w)) return false;
        if (dist <= FlatPad)
        {
            target = _h;
            flat = true;
            return true;
        }
        // SmoothStep eases the slope at both ends: at 4.5 m from the rim (3.5 m into the ramp) the
        // target lies halfway between banner height and natural ground.
        target = Mathf.Lerp(_h, natural, Mathf.SmoothStep(0f, 1f, (dist - FlatPad) / Ramp));
        return true;
    }

    /// <summary>Removes every non-Piece tree, rock and bush standing where the ground has to move.</summary>
    private static void ClearArea(float reach)
    {
        int removed = 0;
        List<GameObject> doomed = new List<GameObject>();
        foreach (MonoBehaviour m in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (!(m is TreeBase || m is TreeLog || m is Destructible || m is MineRock || m is MineRock5 || m is Pickable)) continue;
            GameObject go = m.gameObject;
            // The doomed check keeps a game object that carries several matching components from
            // being destroyed twice.
            if (go.GetComponent<Piece>() != null || doomed.Contains(go)) continue;

            Vector3 p = go.transform.position;
            if (Mathf.Abs(p.x - _c.x) > reach || Mathf.Abs(p.z - _c.z) > reach) continue;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(new Vector3(p.x, 0f, p.z), out float ground)) continue;

            float target;
            bool flat;
            if (!TargetAt(p, ground, out target, out flat)) continue;
            // Objects where the ground shifts less than 0.4 m stay standing.
            if (Mathf.Abs(target - ground) < 0.4f) continue;   // the ground barely moves there — no need
            doomed.Add(go);
        }
        foreach (GameObject go in doomed)
        {
            ZNetView nvz = go.GetComponent<ZNetView>();
            if (nvz == null || !nvz.IsValid()) continue;
            // Ownership is claimed first so the destroy goes through for objects another client
            // owns.
            nvz.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
            removed++;
        }
        if (removed > 0) Plugin.Log.LogInfo($"Cleared {removed} trees, rocks and bushes in the guild territory.");
    }

    // -------------------------------------------------------------- one heightmap

    private static void LevelHeightmap(Heightmap hm)
    {
        if (hm == null || !CanLevel()) return;
        TerrainComp comp = hm.GetAndCreateTerrainCompiler();
        if (comp == null) return;
        ZNetView nvc = comp.GetComponent<ZNetView>();
        if (nvc == null || !nvc.IsValid()) return;
        // A compiler that has not loaded its saved data yet goes back to the end of the queue,
        // since writing into it could be overwritten; it is levelled once it has loaded.
        if (_fInit != null && !(bool)_fInit.GetValue(comp)) { _queue.Enqueue(hm); return; }
        if (!nvc.IsOwner()) nvc.ClaimOwnership();

        float[] level = (float[])_fLevel.GetValue(comp);
        float[] smooth = (float[])_fSmooth.GetValue(comp);
        bool[] modified = (bool[])_fModified.GetValue(comp);

        int width = hm.m_width;
        int half = width / 2;
        float scale = hm.m_scale;
        Vector3 o = hm.transform.position;

        bool any = false;
        for (int z = 0; z <= width; z++)
        {
            for (int x = 0; x <= width; x++)
            {
                // The compiler arrays hold (width+1)² vertices, one more per side than cells; the
                // length check skips any vertex outside that size.
                int idx = z * (width + 1) + x;
                if (idx >= level.Length) continue;

                float h = hm.GetHeight(x, z);
                // Subtracting the current level and smooth deltas recovers the untouched height,
                // so a repeat pass computes the same target instead of stacking on its own earlier
                // change.
                float natural = h - level[idx] - smooth[idx];   // the height the world would have here without any compiler

                Vector3 w = o + new Vector3((x - half) * scale, 0f, (z - half) * scale);
                float target;
                bool flat;
                if (!TargetAt(w, natural, out target, out flat)) continue;
                if (flat) _steep = Mathf.Max(_steep, Mathf.Abs(target - natural));

                // Each vertex moves at most 8 m up or down; a banner 12 m above the natural ground
                // leaves that spot 4 m short.
                float delta = Mathf.Clamp(target - natural, -8f, 8f);
                // A vertex already within 5 mm of its delta with no smoothing is left alone, so a
                // pass over finished ground saves nothing.
                if (Mathf.Abs(delta - level[idx]) < 0.005f && smooth[idx] == 0f) continue;

                level[idx] = delta;
                smooth[idx] = 0f;
                modified[idx] = true;
                any = true;
            }
        }
        if (!any) return;

        _mSave.Invoke(comp, new object[] { false });   // recompiles and saves the terrain changes
        hm.Poke(1, false);                              // immediate visual rebuild
        if (ClutterSystem.instance != null)
            ClutterSystem.instance.ResetGrass(o, width * scale * 0.75f);
    }

    /// <summary>Forgets a pending job. The stored level in the banner's save data stays.</summary>
    public static void Reset()
    {
        _queue.Clear();
        _protected.Clear();
        _banner = null;
        _check = 0f;
    }
}
