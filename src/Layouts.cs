/*
 * Builds each building or structure by placing named pieces, furniture, access points and snap
 * points through a KitBuilder, in coordinates centred on the structure's origin. The public
 * methods are one blueprint each. Most reuse private helpers that share a 2-unit grid, where a
 * side of length w gets w / 2 segments centred at -w/2 + 1 + 2i. So every size passed in is even.
 * Houses chain Foundation, Walls, Roof and Gables in that order, and all of them share the heights
 * F, Fy and H. Open structures such as sheds and the stall swap the foundation for stone pavement
 * and some walls for poles.
 */
using UnityEngine;

namespace Guilds;

static class Layouts
{
    /// <summary>
    /// F is the floor level: Foundation places wood_floor at it, and the sheds and stall put
    /// furniture on it directly.
    /// </summary>
    const float F = 0.5f;
    /// <summary>
    /// Fy sits 0.12 above F and is the height every house uses for furniture standing on its wood
    /// floor.
    /// </summary>
    const float Fy = F + 0.12f;
    /// <summary>
    /// H is the wall-top height used as the base ("top") of house, shed and stall roofs and gables,
    /// and as the coping height in StoneWall.
    /// </summary>
    const float H = 3.5f;

    /// <summary>
    /// Rings the footprint with a ground course of 2x1 stone walls, then tiles the inside with 2x2
    /// wood floors at height F.
    /// </summary>
    static void Foundation(KitBuilder k, int w, int d)
    {
        float hw = w / 2f, hd = d / 2f;
        // For w = 10 the wall centres are x = -4, -2, 0, 2, 4, which covers the full 10-unit edge.
        for (int i = 0; i < w / 2; i++)
        {
            float x = -hw + 1f + 2f * i;
            k.Put("stone_wall_2x1", new Vector3(x, 0, hd), 0f);
            k.Put("stone_wall_2x1", new Vector3(x, 0, -hd), 0f);
        }
        for (int i = 0; i < d / 2; i++)
        {
            float z = -hd + 1f + 2f * i;
            // Pieces along the z edges get a yaw of 90 so they run along z instead of x.
            k.Put("stone_wall_2x1", new Vector3(hw, 0, z), 90f);
            k.Put("stone_wall_2x1", new Vector3(-hw, 0, z), 90f);
        }
        for (int i = 0; i < w / 2; i++)
            for (int j = 0; j < d / 2; j++)
                k.Put("wood_floor", new Vector3(-hw + 1f + 2f * i, F, -hd + 1f + 2f * j), 0f);
    }

    /// <summary>
    /// Tiles w by d with 2x2 stone floor at ground level on the same grid as Foundation, with no
    /// border walls.
    /// </summary>
    static void StonePavement(KitBuilder k, int w, int d)
    {
        float hw = w / 2f, hd = d / 2f;
        for (int i = 0; i < w / 2; i++)
            for (int j = 0; j < d / 2; j++)
                k.Put("stone_floor_2x2", new Vector3(-hw + 1f + 2f * i, 0, -hd + 1f + 2f * j), 0f);
    }

    /// <summary>
    /// Lays segs wall columns along dir from corner a, each 2 units wide and centred 1 + 2i from a.
    /// Passing door = -1 never matches i, so it means no door.
    /// </summary>
    static void WallLine(KitBuilder k, Vector3 a, Vector3 dir, int segs, float yaw, bool stone, int door)
    {
        for (int i = 0; i < segs; i++)
        {
            Vector3 p = a + dir * (1f + 2f * i);
            if (stone)
            {
                // The stone wall is three 2x1 courses at y 1, 2 and 3. In the door column only the
                // top course (j == 2) is placed, which leaves a two-unit opening under a lintel.
                for (int j = 0; j < 3; j++)
                    if (i != door || j == 2)
                        k.Put("stone_wall_2x1", new Vector3(p.x, 1f + j, p.z), yaw);
            }
            else
            {
                // The wooden wall is a full wall at y 1.5 topped by a half wall at y 3. The door
                // column drops only the full wall and keeps the half wall above the door.
                if (i != door)
                    k.Put("woodwall", new Vector3(p.x, 1.5f, p.z), yaw);
                k.Put("wood_wall_half", new Vector3(p.x, 3f, p.z), yaw);
            }
            if (i == door)
                k.Put("wood_door", new Vector3(p.x, 1.5f, p.z), yaw);
        }
    }

    /// <summary>
    /// Only the front (+z) wall can get a door. The back and the two sides always pass -1.
    /// </summary>
    static void Walls(KitBuilder k, int w, int d, bool stone, bool door)
    {
        float hw = w / 2f, hd = d / 2f;
        // The door index is w / 4, which is centred for the widths used here: w = 10 gives index 2
        // at x = 0, w = 14 gives 3 at x = 0, and w = 6 gives 1 at x = 0.
        WallLine(k, new Vector3(-hw, 0, hd), Vector3.right, w / 2, 0f, stone, door ? w / 4 : -1);
        WallLine(k, new Vector3(-hw, 0, -hd), Vector3.right, w / 2, 0f, stone, -1);
        WallLine(k, new Vector3(-hw, 0, -hd), Vector3.forward, d / 2, 90f, stone, -1);
        WallLine(k, new Vector3(hw, 0, -hd), Vector3.forward, d / 2, 90f, stone, -1);
        // Stone walls return here, so only wooden walls get the four log poles at the corners.
        if (stone)
            return;
        foreach (float sx in new[] { -1f, 1f })
            foreach (float sz in new[] { -1f, 1f })
                k.Put("wood_pole_log_4", new Vector3(sx * hw, 1.5f, sz * hd), 0f);
    }

    /// <summary>
    /// Builds a gabled roof along x with the ridge at z = 0. There are m = d / 4 rows per slope,
    /// plus one eave row when overhang is set. Each column is mirrored onto the -z slope with yaw
    /// 180.
    /// </summary>
    static void Roof(KitBuilder k, int w, int d, float top, bool overhang, params float[] vents)
    {
        float hw = w / 2f;
        int m = d / 4;
        for (int i = 0; i < w / 2; i++)
        {
            float x = -hw + 1f + 2f * i;
            bool vent = false;
            // A vent matches a column whose centre lies within 0.1 of a listed x. A value that
            // falls between column centres matches nothing.
            foreach (float v in vents)
                if (Mathf.Abs(v - x) < 0.1f)
                    vent = true;
            for (int row = 0; row < m + (overhang ? 1 : 0); row++)
            {
                // A vent removes only the innermost row (row == 0) on both slopes of that column,
                // which leaves an opening beside the ridge.
                if (vent && row == 0)
                    continue;
                // For d = 8 with overhang, the rows sit at z = 1, 3 and 5 and at y = top + 1, top
                // and top - 1. The z = 5 row reaches past the wall at z = 4.
                float z = 1f + 2f * row;
                float y = top + m - 1f - row;
                k.Put("wood_roof", new Vector3(x, y, z), 0f);
                k.Put("wood_roof", new Vector3(x, y, -z), 180f);
            }
            // The ridge cap sits 0.45 below the height of the innermost row's step, top + m.
            k.Put("wood_roof_top", new Vector3(x, top + m - 0.45f, 0), 0f);
        }
    }

    /// <summary>
    /// Gable ends fill the triangle under the roof at x = +/- w/2. Row i gets halfWalls = m - 1 - i
    /// half walls and is capped by a sloped piece at top + halfWalls. For d = 8 (m = 2), row z = 1
    /// gets one half wall at top + 0.5 and a cap at top + 1, and row z = 3 gets only a cap at top.
    /// </summary>
    static void Gables(KitBuilder k, int w, int d, float top)
    {
        int m = d / 4;
        foreach (float sx in new[] { -1f, 1f })
        {
            float x = sx * w / 2f;
            for (int i = 0; i < m; i++)
            {
                float z = 1f + 2f * i;
                int halfWalls = m - 1 - i;
                for (int j = 0; j < halfWalls; j++)
                {
                    k.Put("wood_wall_half", new Vector3(x, top + 0.5f + j, z), 90f);
                    k.Put("wood_wall_half", new Vector3(x, top + 0.5f + j, -z), 90f);
                }
                k.Put("wood_wall_roof", new Vector3(x, top + halfWalls, z), 90f);
                // The -z side uses the opposite yaw, so both sloped caps mirror across the ridge.
                k.Put("wood_wall_roof", new Vector3(x, top + halfWalls, -z), -90f);
            }
        }
    }

    /// <summary>
    /// The order matters only in the heights shared between steps. Walls reach H, and the roof and
    /// gables both start from H.
    /// </summary>
    static void House(KitBuilder k, int w, int d, bool stone, params float[] vents)
    {
        Foundation(k, w, d);
        Walls(k, w, d, stone, true);
        Roof(k, w, d, H, true, vents);
        Gables(k, w, d, H);
    }

    /// <summary>
    /// An open-fronted lean-to: a 4-deep stone pavement, a stone back wall at z = -2 and log poles
    /// along the open front at z = 2, under a d = 4 roof with gables.
    /// </summary>
    static void Shed(KitBuilder k, int w)
    {
        float hw = w / 2f;
        StonePavement(k, w, 4);
        WallLine(k, new Vector3(-hw, 0, -2), Vector3.right, w / 2, 0f, true, -1);
        // The poles go every 4 units, so w = 8 gives three poles at x = -4, 0 and 4.
        for (int i = 0; i <= w / 4; i++)
            k.Put("wood_pole_log_4", new Vector3(-hw + 4f * i, 1.5f, 2), 0f);
        Roof(k, w, 4, H, true);
        Gables(k, w, 4, H);
    }

    /// <summary>
    /// Torches go through Furnish, unlike the structural pieces, always at height 1.95.
    /// </summary>
    static void Torch(KitBuilder k, float x, float z, float yaw)
    {
        k.Furnish("piece_walltorch", new Vector3(x, 1.95f, z), yaw);
    }

    /// <summary>
    /// Puts one torch 0.3 inside each side wall at depth z, with mirrored yaws of 90 and -90.
    /// </summary>
    static void SideTorches(KitBuilder k, int w, float z)
    {
        float hw = w / 2f;
        Torch(k, -hw + 0.3f, z, 90f);
        Torch(k, hw - 0.3f, z, -90f);
    }

    static void FrontBoard(KitBuilder k, float x, int d, bool stone)
    {
        // The access point sits just in front of the front wall at z = d/2 plus an offset. Stone
        // walls get 0.56 and wood walls get 0.33, so d = 8 gives z = 4.56 or 4.33.
        k.Access(new Vector3(x, 2.1f, d / 2f + (stone ? 0.56f : 0.33f)), 0f);
    }

    /// <summary>
    /// Adds four snap points, one at ground level and one at height top on each end of a piece that
    /// spans x from -halfW to halfW.
    /// </summary>
    static void Snaps(KitBuilder k, float halfW, float top)
    {
        k.Snap(new Vector3(-halfW, 0, 0));
        k.Snap(new Vector3(halfW, 0, 0));
        k.Snap(new Vector3(-halfW, top, 0));
        k.Snap(new Vector3(halfW, top, 0));
    }

    public static void Longhouse(KitBuilder k)
    {
        // The single vent at x = 0 opens the roof column above the hearth.
        House(k, 14, 8, false, 0f);
        // The two dragon pieces sit at the gable ends, x = -7 and 7, and face outward with
        // opposite yaws.
        k.Put("wood_dragon1", new Vector3(-7, 5.5f, 0), -90f);
        k.Put("wood_dragon1", new Vector3(7, 5.5f, 0), 90f);
        k.Furnish("hearth", new Vector3(0, Fy, 0), 0);
        k.Furnish("piece_throne01", new Vector3(0, Fy, -3.15f), 0);
        foreach (float s in new[] { -1f, 1f })
        {
            // Each side gets a table with a bench on either side, 1.05 off in x. The two benches
            // are turned 180 degrees apart to face the table.
            k.Furnish("piece_table", new Vector3(s * 4.5f, Fy, 0.3f), 90);
            k.Furnish("piece_bench01", new Vector3(s * 4.5f - 1.05f, Fy, 0.3f), 90);
            k.Furnish("piece_bench01", new Vector3(s * 4.5f + 1.05f, Fy, 0.3f), -90);
            k.Put("piece_banner01", new Vector3(s * 2.4f, 3.35f, -3.65f), 90);
        }
        SideTorches(k, 14, -1.6f);
        SideTorches(k, 14, 2.2f);
        FrontBoard(k, 2f, 8, false);
    }

    public static void Armory(KitBuilder k)
    {
        House(k, 10, 8, false);
        k.Furnish("ArmorStand", new Vector3(-1.5f, Fy, -3.1f), 0);
        k.Furnish("ArmorStand", new Vector3(1.5f, Fy, -3.1f), 0);
        foreach (float s in new[] { -1f, 1f })
        {
            // The item stands sit on the inner faces of the side walls, and the yaw sign follows
            // the side.
            k.Put("itemstand", new Vector3(s * 4.62f, 2.1f, -1.2f), s < 0 ? 90 : -90);
            k.Put("itemstand", new Vector3(s * 4.62f, 2.1f, 0.4f), s < 0 ? 90 : -90);
            k.Furnish("piece_chest_wood", new Vector3(s * 3.9f, Fy, 2.6f), s < 0 ? 90 : -90);
        }
        Torch(k, 0f, -3.7f, 0);
        SideTorches(k, 10, 1.6f);
        FrontBoard(k, 2f, 8, false);
    }

    public static void Warehouse(KitBuilder k)
    {
        House(k, 10, 8, false);
        // Four wood chests along the back wall, 2.4 apart, from x = -3.6 to 3.6.
        for (int i = 0; i < 4; i++)
            k.Furnish("piece_chest_wood", new Vector3(-3.6f + i * 2.4f, Fy, -3.1f), 0);
        k.Furnish("piece_chest", new Vector3(-4.05f, Fy, -0.7f), 90);
        k.Furnish("piece_chest", new Vector3(-4.05f, Fy, 1.4f), 90);
        for (int i = 0; i < 3; i++)
            k.Furnish("piece_chest_barrel", new Vector3(4.1f, Fy, -1.2f + i * 1.05f), -90);
        SideTorches(k, 10, 2.8f);
        FrontBoard(k, 2f, 8, false);
    }

    public static void Barracks(KitBuilder k)
    {
        House(k, 10, 8, false);
        foreach (float x in new[] { -3.55f, -1.25f, 1.25f, 3.55f })
            k.Furnish("bed", new Vector3(x, Fy, -1.8f), 0);
        k.Furnish("piece_table", new Vector3(0, Fy, 2f), 0);
        k.Furnish("piece_chair", new Vector3(-2.1f, Fy, 2f), 90);
        k.Furnish("piece_chair", new Vector3(2.1f, Fy, 2f), -90);
        k.Furnish("piece_chest_wood", new Vector3(-4.05f, Fy, 2.6f), 90);
        k.Furnish("piece_chest_wood", new Vector3(4.05f, Fy, 2.6f), -90);
        SideTorches(k, 10, 1f);
        FrontBoard(k, 2f, 8, false);
    }

    /// <summary>
    /// Shed-based layouts set furniture at F, and their access point sits on the left front pole at
    /// x = -4.
    /// </summary>
    public static void Smithy(KitBuilder k)
    {
        Shed(k, 8);
        k.Furnish("forge", new Vector3(-1.9f, F, -1f), 0);
        k.Furnish("piece_workbench", new Vector3(1.7f, F, -0.6f), 0);
        k.Furnish("piece_chest_wood", new Vector3(3.1f, F, 1.3f), 0);
        k.Access(new Vector3(-4f, 2.1f, 2 + 0.33f), 0);
    }

    public static void Workshop(KitBuilder k)
    {
        Shed(k, 8);
        k.Furnish("piece_workbench", new Vector3(-1.9f, F, -0.6f), 0);
        k.Furnish("piece_stonecutter", new Vector3(2f, F, -0.9f), 0);
        k.Furnish("piece_chest_wood", new Vector3(3.1f, F, 1.3f), 0);
        k.Access(new Vector3(-4f, 2.1f, 2 + 0.33f), 0);
    }

    public static void Kitchen(KitBuilder k)
    {
        // The vents at x = -2 and 2 line up with the two fire pits.
        House(k, 10, 8, false, -2f, 2f);
        k.Furnish("fire_pit", new Vector3(-2f, Fy, -1f), 0);
        k.Furnish("piece_cookingstation", new Vector3(-2f, Fy, -1f), 0);
        k.Furnish("fire_pit", new Vector3(2f, Fy, -1f), 0);
        // The cauldron uses its own height of 0.97 instead of Fy and shares its spot with the
        // second fire pit.
        k.Furnish("piece_cauldron", new Vector3(2f, 0.97f, -1f), 0);
        k.Furnish("piece_table", new Vector3(0, Fy, 2f), 0);
        k.Furnish("piece_chair", new Vector3(-2.1f, Fy, 2f), 90);
        k.Furnish("piece_chair", new Vector3(2.1f, Fy, 2f), -90);
        k.Furnish("piece_chest_barrel", new Vector3(-4.1f, Fy, 2.9f), 90);
        FrontBoard(k, 2f, 8, false);
    }

    public static void Tavern(KitBuilder k)
    {
        // The vent at x = 2 sits above the fire pit.
        House(k, 10, 8, false, 2f);
        k.Furnish("fire_pit", new Vector3(2f, Fy, -0.5f), 0);
        k.Furnish("piece_logbench01", new Vector3(2f, Fy, -1f - 1.1f), 0);
        k.Furnish("piece_logbench01", new Vector3(2f, Fy, 1.1f), 180);
        k.Furnish("piece_table", new Vector3(-2.2f, Fy, 1.6f), 0);
        k.Furnish("piece_bench01", new Vector3(-2.2f, Fy, 0.55f), 0);
        k.Furnish("piece_bench01", new Vector3(-2.2f, Fy, 2.65f), 180);
        k.Furnish("fermenter", new Vector3(-3.6f, Fy, -2.6f), 0);
        k.Furnish("piece_chest_barrel", new Vector3(-1.9f, Fy, -3.15f), 0);
        k.Furnish("piece_chest_barrel", new Vector3(-0.9f, Fy, -3.15f), 0);
        SideTorches(k, 10, 2.8f);
        FrontBoard(k, 2f, 8, false);
    }

    public static void Bathhouse(KitBuilder k)
    {
        // A stone-walled house with a vent at x = 0, above the bathtub. FrontBoard therefore gets
        // the larger stone offset.
        House(k, 10, 8, true, 0f);
        k.Furnish("piece_bathtub", new Vector3(0, Fy, -0.8f), 0);
        k.Furnish("piece_bench01", new Vector3(-3.6f, Fy, -0.8f), 90);
        k.Furnish("piece_bench01", new Vector3(3.6f, Fy, -0.8f), -90);
        k.Furnish("piece_chest_wood", new Vector3(3.4f, Fy, 2.6f), 0);
        k.Furnish("rug_deer", new Vector3(-2.4f, Fy, 2f), 0);
        FrontBoard(k, 2f, 8, true);
    }

    public static void TrophyHall(KitBuilder k)
    {
        House(k, 10, 8, true);
        // Four item stands along the back wall at the grid column centres.
        foreach (float x in new[] { -3f, -1f, 1f, 3f })
            k.Put("itemstand", new Vector3(x, 2.2f, -3.38f), 0);
        foreach (float s in new[] { -1f, 1f })
        {
            k.Put("itemstand", new Vector3(s * 4.38f, 2.2f, -1.5f), s < 0 ? 90 : -90);
            k.Put("itemstand", new Vector3(s * 4.38f, 2.2f, 0.5f), s < 0 ? 90 : -90);
            k.Furnish("piece_brazierfloor01", new Vector3(s * 3f, Fy, 2.3f), 0);
        }
        k.Furnish("piece_throne01", new Vector3(0, Fy, -2.6f), 0);
        k.Furnish("rug_deer", new Vector3(0, Fy, -0.4f), 0);
        FrontBoard(k, 2f, 8, true);
    }

    public static void Guardhouse(KitBuilder k)
    {
        // The smallest house, at 6 by 4. The roof has one row per slope plus an eave, and the door
        // is centred at x = 0.
        House(k, 6, 4, false);
        k.Furnish("bed", new Vector3(-0.8f, Fy, -0.6f), 90);
        k.Furnish("piece_chest_wood", new Vector3(2.1f, Fy, -1f), 0);
        Torch(k, 2.7f, 0.9f, -90);
        FrontBoard(k, 1.9f, 4, false);
    }

    /// <summary>
    /// A fenced 12 by 8 yard. Fence sections are centred 1.1 into each 2-unit cell.
    /// </summary>
    public static void TrainingGround(KitBuilder k)
    {
        for (int x = 0; x < 6; x++)
        {
            float fx = -6 + 2f * x;
            k.Put("wood_fence", new Vector3(fx + 1.1f, 0, -4), 0);
            // On the front side, x = 2 and 3 (cell starts -2 and 0) are skipped. This leaves a gap
            // between the poles at x = -2 and 2, which two beams at 3.3 span.
            if (x != 2 && x != 3)
                k.Put("wood_fence", new Vector3(fx + 1.1f, 0, 4), 0);
        }
        for (int i = 0; i < 4; i++)
        {
            float fz = -4 + 2f * i;
            k.Put("wood_fence", new Vector3(-6, 0, fz + 1.1f), -90);
            k.Put("wood_fence", new Vector3(6, 0, fz + 1.1f), -90);
        }
        k.Put("wood_pole_log_4", new Vector3(-2, 1.5f, 4), 0);
        k.Put("wood_pole_log_4", new Vector3(2, 1.5f, 4), 0);
        k.Put("wood_beam", new Vector3(-1, 3.3f, 4), 0);
        k.Put("wood_beam", new Vector3(1, 3.3f, 4), 0);
        k.Furnish("piece_TrainingDummy", new Vector3(-3, 0, -1), 0);
        k.Furnish("piece_TrainingDummy", new Vector3(-0.4f, 0, -1), 0);
        k.Put("piece_ArcheryTarget", new Vector3(3.8f, 1, -3), 0);
        k.Put("piece_ArcheryTarget", new Vector3(3.8f, 1, -0.2f), 0);
        k.Furnish("piece_bench01", new Vector3(-5, 0, 2), 90);
        // The access point sits on the front of the left entrance pole.
        k.Access(new Vector3(-2, 1.6f, 4 + 0.33f), 0);
    }

    /// <summary>
    /// A 4 by 4 stall with a doorless wooden back wall, four corner poles, a one-row roof and
    /// gables. Its access point is on the front-right pole.
    /// </summary>
    public static void MarketStall(KitBuilder k)
    {
        StonePavement(k, 4, 4);
        WallLine(k, new Vector3(-2, 0, -2), Vector3.right, 2, 0f, false, -1);
        foreach (float sx in new[] { -1f, 1f })
            foreach (float sz in new[] { -1f, 1f })
                k.Put("wood_pole_log_4", new Vector3(sx * 2, 1.5f, sz * 2), 0f);
        Roof(k, 4, 4, H, true);
        Gables(k, 4, 4, H);
        k.Furnish("piece_table", new Vector3(0, F, 1.1f), 0);
        k.Furnish("piece_chest_wood", new Vector3(-1, F, -1.2f), 0);
        k.Furnish("piece_chest_wood", new Vector3(1, F, -1.2f), 0);
        k.Access(new Vector3(2, 2.1f, 2 + 0.33f), 0);
    }

    /// <summary>
    /// Two stacked 4x2 stone slabs with a row of three 1x1 stones on top at H. The access point
    /// faces -z, and snaps at both ends allow chaining.
    /// </summary>
    public static void StoneWall(KitBuilder k)
    {
        k.Put("stone_wall_4x2", new Vector3(0, 0, 0), 0);
        k.Put("stone_wall_4x2", new Vector3(0, 2, 0), 0);
        foreach (float x in new[] { -1.5f, 0f, 1.5f })
            k.Put("stone_wall_1x1", new Vector3(x, H, 0), 0);
        k.Access(new Vector3(0, 1.6f, -0.5f - 0.32f), 180);
        Snaps(k, 2f, 3f);
    }

    /// <summary>
    /// Two stake sections side by side, 2 units each, with snaps 2 high at both ends.
    /// </summary>
    public static void Palisade(KitBuilder k)
    {
        k.Put("stake_wall", new Vector3(-1, 0, 0), 0);
        k.Put("stake_wall", new Vector3(1, 0, 0), 0);
        k.Access(new Vector3(0, 1.4f, -0.55f), 180);
        Snaps(k, 2f, 2f);
    }

    /// <summary>
    /// Stairs and floors step up toward -z. Each stair rises 1 from the floor before it, and the
    /// access point sits on the +x side.
    /// </summary>
    public static void RampartStairs(KitBuilder k)
    {
        k.Put("stone_stair", new Vector3(0, 0, 3), 0);
        k.Put("stone_floor_2x2", new Vector3(0, 0.5f, 1), 0);
        k.Put("stone_stair", new Vector3(0, 1, 1), 0);
        k.Put("stone_floor_2x2", new Vector3(0, 0.5f, -1), 0);
        k.Put("stone_floor_2x2", new Vector3(0, 1.5f, -1), 0);
        k.Put("stone_stair", new Vector3(0, 2, -1), 0);
        k.Access(new Vector3(1 + 0.07f, 0.7f, 1), 90);
    }

    /// <summary>
    /// The tower's ±z faces are 4x2 slabs at y 1, 3 and 5. Its ±x faces are stacks of six 2x1
    /// courses turned 90 degrees.
    /// </summary>
    public static void StoneTower(KitBuilder k)
    {
        foreach (float y in new[] { 1f, 3f, 5f })
        {
            k.Put("stone_wall_4x2", new Vector3(0, y, 1.5f), 0);
            k.Put("stone_wall_4x2", new Vector3(0, y, -1.5f), 0);
        }
        for (int i = 0; i < 6; i++)
        {
            k.Put("stone_wall_2x1", new Vector3(-1.5f, 0.5f + i, 0), 90);
            // The +x face skips its two lowest courses, y 0.5 and 1.5, which leaves an opening at
            // the bottom of that side.
            if (i >= 2)
                k.Put("stone_wall_2x1", new Vector3(1.5f, 0.5f + i, 0), 90);
        }
        // The ladders alternate direction between 1x1 landings at y 2 and 4 and rise to a platform
        // at y 6. The platform is three 1x1 floors, leaving the (-0.5, -0.5) cell open.
        k.Put("wood_stepladder", new Vector3(-0.45f, 0, 0), 0);
        k.Put("wood_floor_1x1", new Vector3(-0.5f, 2, -0.5f), 0);
        k.Put("wood_stepladder", new Vector3(0.45f, 2, 0), 180);
        k.Put("wood_floor_1x1", new Vector3(-0.5f, 4, 0.5f), 0);
        k.Put("wood_stepladder", new Vector3(-0.45f, 4, 0), 0);
        k.Put("wood_floor_1x1", new Vector3(0.5f, 6, -0.5f), 0);
        k.Put("wood_floor_1x1", new Vector3(0.5f, 6, 0.5f), 0);
        k.Put("wood_floor_1x1", new Vector3(-0.5f, 6, 0.5f), 0);
        // A ring of 1x1 stones at 6.5 around the top, on all four faces.
        foreach (float x in new[] { -1.5f, 0f, 1.5f })
        {
            k.Put("stone_wall_1x1", new Vector3(x, 6.5f, 1.5f), 0);
            k.Put("stone_wall_1x1", new Vector3(x, 6.5f, -1.5f), 0);
        }
        k.Put("stone_wall_1x1", new Vector3(1.5f, 6.5f, 0), 0);
        k.Put("stone_wall_1x1", new Vector3(-1.5f, 6.5f, 0), 0);
        k.Furnish("piece_walltorch", new Vector3(2.1f, 2.2f, 1.2f), -90);
        k.Access(new Vector3(2.05f, 2.6f, 0), 90);
        Snaps(k, 2f, 3f);
    }

    /// <summary>
    /// Four corner posts, a lower log_4 and an upper log, carry a 2x2 platform at y 4.
    /// </summary>
    public static void Watchtower(KitBuilder k)
    {
        foreach (float sx in new[] { -1f, 1f })
            foreach (float sz in new[] { -1f, 1f })
            {
                k.Put("wood_pole_log_4", new Vector3(sx, 2, sz), 0);
                k.Put("wood_pole_log", new Vector3(sx, 5, sz), 0);
            }
        k.Put("wood_floor", new Vector3(0, 4, 0), 0);
        // Two ladders climb along +z to the platform.
        k.Put("wood_stepladder", new Vector3(0, 0, 4), 0);
        k.Put("wood_stepladder", new Vector3(0, 2, 2), 0);
        // Fences close the -z, -x and +x edges of the platform. The +z edge stays open on the
        // ladder side.
        k.Put("wood_fence", new Vector3(0.1f, 4, -1), 0);
        k.Put("wood_fence", new Vector3(-1, 4, 0.1f), -90);
        k.Put("wood_fence", new Vector3(1, 4, 0.1f), -90);
        k.Put("wood_beam", new Vector3(0, 1.4f, -1), 0);
        Roof(k, 2, 4, 6f, false);
        k.Furnish("piece_groundtorch_wood", new Vector3(0.65f, 4 + 0.12f, -0.65f), 0);
        k.Access(new Vector3(-1, 1.6f, 1.33f), 0);
    }

    /// <summary>
    /// Two pillars at x = -2.5 and 2.5, three stones high with a 1x1 cap at 6.5, carry a 4x2 lintel
    /// at y 4.
    /// </summary>
    public static void Gate(KitBuilder k)
    {
        foreach (float s in new[] { -1f, 1f })
        {
            foreach (float y in new[] { 1f, 3f, 5f })
                k.Put("stone_pillar", new Vector3(s * 2.5f, y, 0), 0);
            k.Put("stone_wall_1x1", new Vector3(s * 2.5f, 6.5f, 0), 0);
            k.Furnish("piece_walltorch", new Vector3(s * 2.5f, 2.2f, 0.5f + 0.25f), 0);
        }
        k.Put("stone_wall_4x2", new Vector3(0, 4, 0), 0);
        foreach (float x in new[] { -1.5f, 0f, 1.5f })
            k.Put("stone_wall_1x1", new Vector3(x, 5.5f, 0), 0);
        // The two gate leaves sit at x = -1 and 1 with yaws 180 apart, so they mirror each other.
        k.Put("wood_gate", new Vector3(-1, 1, 0), 180);
        k.Put("wood_gate", new Vector3(1, 1, 0), 0);
        k.Access(new Vector3(-2.5f, 1.6f, -0.5f - 0.12f), 180);
        // The snaps sit at x = -3 and 3, the outer edges of the pillars, at heights 0 and 3.
        k.Snap(new Vector3(-3, 0, 0));
        k.Snap(new Vector3(3, 0, 0));
        k.Snap(new Vector3(-3, 3, 0));
        k.Snap(new Vector3(3, 3, 0));
    }

    public static void Lamppost(KitBuilder k)
    {
        k.Put("stone_wall_1x1", new Vector3(0, 0.5f, 0), 0);
        k.Put("wood_pole_log_4", new Vector3(0, 3, 0), 0);
        k.Put("wood_beam_1", new Vector3(0.5f, 4.75f, 0), 0);
        // The brazier hangs 1.2 below y 4, under the arm beam, offset 0.85 out in x.
        k.Put("piece_brazierceiling01", new Vector3(0.35f + 0.5f, 4 - 1.2f, 0), 0);
        k.Access(new Vector3(0, 1.9f, 0.33f), 0);
    }

    public static void Well(KitBuilder k)
    {
        // Eight 1x1 stones ring a 3x3 square, and the centre cell (0, 0) is skipped.
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++)
                if (x != 0 || z != 0)
                    k.Put("stone_wall_1x1", new Vector3(x, 0.5f, z), 0);
        k.Put("wood_pole2", new Vector3(-1, 2, 0), 0);
        k.Put("wood_pole2", new Vector3(1, 2, 0), 0);
        k.Put("wood_beam", new Vector3(0, 3, 0), 0);
        // With d = 4 and no overhang the roof has one row per slope. Here it gives columns at x =
        // -1 and 1 and rows at z = ±1, at height 3.2.
        Roof(k, 4, 4, 3.2f, false);
        k.Access(new Vector3(-1, 2, 0.5f - 0.2f), 0);
    }

    /// <summary>
    /// One pole, with an access point 0.26 in front of it at eye height.
    /// </summary>
    public static void Signpost(KitBuilder k)
    {
        k.Put("wood_pole2", new Vector3(0, 1, 0), 0);
        k.Access(new Vector3(0, 1.6f, 0.5f - 0.24f), 0);
    }
}
