// Stand-in for the game's own driver: what the real game and its mod loader do themselves. It
// boots the game (config folder, the world's content, the GUI), lets the loader create the
// plug-ins, opens and closes worlds (a host-mode server with one local player, or a dedicated
// server), runs frames, and turns one line of a player's input into what the player does there
// (the table in DESIGN.md). What the player sees is printed by the game's parts themselves.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Host
{
    public const float FrameTime = 0.02f;
    public const string PlayerName = "Ragnar";
    public const long PlayerId = 1001L;
    public static readonly string[] Bosses = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };

    static GameObject _world;
    static string _root;
    static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
    static readonly Dictionary<string, ZNetPeer> Peers = new Dictionary<string, ZNetPeer>();
    static readonly Dictionary<string, Player> Remote = new Dictionary<string, Player>();

    // ------------------------------------------------------------------ boot and worlds

    /// <summary>Starts the game in a folder (its config folder is root/config), loads the plug-ins
    /// found in the given assemblies as the mod loader does, and opens the first world.</summary>
    public static void Boot(string root, bool dedicated, string world, params Assembly[] plugins)
    {
        _root = root;
        Paths.ConfigPath = Path.Combine(root, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        GUIManager.Headless = dedicated;
        ZNet.Dedicated = dedicated;
        if (!dedicated)
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
            Hud.CreateGui();
        }
        Content.Create();
        // The mod loader itself puts all plug-ins on one shared manager object and orders them by
        // their declared dependencies and filters. This stub instead gives each plug-in type its
        // own GameObject named after the type, creates them in the order the assemblies list their
        // types, and ignores dependencies.
        foreach (Assembly a in plugins)
            foreach (Type t in a.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                    Plugins.Add((BaseUnityPlugin)new GameObject(t.Name).AddComponent(t));
        PrefabManager.RaiseVanillaPrefabsAvailable();
        OpenWorld(world);
    }

    /// <summary>Opens a world: the network starts, the local player spawns with an empty inventory
    /// (host mode) and the world's saved objects come back.</summary>
    public static void OpenWorld(string name)
    {
        if (_world != null) CloseWorld();
        ZNet.WorldName = name;
        // The server's admins: the host, and each host name on a line of adminlist.txt in the game's folder.
        ZNet.Admins.Clear();
        ZNet.Admins.Add(ZNet.LocalHostName);
        string admins = Path.Combine(_root, "adminlist.txt");
        if (File.Exists(admins)) ZNet.Admins.AddRange(File.ReadAllLines(admins).Select(l => l.Trim()).Where(l => l.Length > 0));
        _world = new GameObject("_World");
        _world.AddComponent<ZNet>();
        VentureValheim.Progression.KeyManager.Instance.RegisterRpcs();
        _world.AddComponent<ZoneSystem>();
        _world.AddComponent<ClutterSystem>();
        Game game = _world.AddComponent<Game>();
        if (!ZNet.Dedicated)
        {
            game.m_playerProfile = new PlayerProfile(PlayerName, PlayerId);
            Player p = game.SpawnPlayer(Vector3.zero);
            p.transform.position = Ground(0f, 0f);
        }
        ZNetScene.instance.LoadWorld(WorldFile(name));
        Frames(2);
    }

    /// <summary>Closes the world: its objects are saved, the network shuts down, and everything in the world goes.</summary>
    public static void CloseWorld()
    {
        if (_world == null) return;
        ZNetScene.instance.SaveWorld(WorldFile(ZNet.instance.GetWorldName()));
        foreach (Player p in Remote.Values) if (p != null) UnityEngine.Object.Destroy(p.gameObject);
        Remote.Clear();
        Peers.Clear();
        if (ZNet.instance != null) ZNet.instance.Shutdown();
        // The map and its pins belong to the world.
        if (Minimap.instance != null) foreach (Minimap.PinData pin in Minimap.instance.m_pins.ToArray()) Minimap.instance.RemovePin(pin);
        // So do the items lying on the ground.
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray()) if (drop != null) UnityEngine.Object.Destroy(drop.gameObject);
        if (_world != null) UnityEngine.Object.Destroy(_world);
        _world = null;
        // The character goes at the end of the first frame; the game then runs without one (menus).
        Frames(2);
    }

    /// <summary>The world's save in the game's folder: worlds/NAME.db.</summary>
    static string WorldFile(string name) { return Path.Combine(_root, "worlds", name + ".db"); }

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            EngineLoop.Step(FrameTime);
            ZInput.ClearFrame();
        }
    }

    public static void Wait(float seconds) { Frames(Math.Max(1, (int)Math.Round(seconds / FrameTime))); }

    static Vector3 Ground(float x, float z)
    {
        Vector3 p = new Vector3(x, 0f, z);
        p.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : 0f;
        return p;
    }

    // ------------------------------------------------------------------ one line of input

    /// <summary>Does what one line of a player's input says (see DESIGN.md), then lets a frame pass.</summary>
    public static void Do(string line)
    {
        List<string> a = Split(line);
        if (a.Count == 0 || a[0].StartsWith("#")) return;
        string rest = a.Count > 1 ? line.Trim().Substring(line.Trim().IndexOf(' ') + 1) : "";
        Player me = Player.m_localPlayer;
        try
        {
            switch (a[0])
            {
                case "key": Key(a); break;
                case "show": Show(); break;
                case "click": Click(rest); break;
                case "fill": EndTyping(); Fill(int.Parse(a[1]), rest.Substring(rest.IndexOf(' ') + 1)); break;
                case "tick": EndTyping(); Tick(int.Parse(a[1])); break;
                case "chat": Chat.instance.Submit(rest); break;
                case "console":
                    if (global::Console.instance == null) Say("A dedicated server has no console.");
                    else
                    {
                        // The console is open while the player types a command in it (answers print there).
                        bool was = global::Console.s_visible;
                        global::Console.s_visible = true;
                        try { global::Console.instance.TryRunCommand(rest); }
                        finally { global::Console.s_visible = was; }
                    }
                    break;
                case "wait":
                    {
                        bool dead = me != null && me.IsDead();
                        Wait(F(a[1]));
                        // The respawn comes while time passes.
                        me = Player.m_localPlayer;
                        if (dead && me != null && !me.IsDead()) Say("Respawned at " + Math.Round(me.transform.position.x) + " " + Math.Round(me.transform.position.z));
                        break;
                    }
                case "goto": me.transform.position = Ground(F(a[1]), F(a[2])); HoverText(me); break;
                case "build":
                    {
                        // The hammer's pieces, or a crop that the cultivator plants.
                        GameObject prefab = Hammer().Select(p => p.gameObject).FirstOrDefault(p => p.name == a[1]) ?? ZNetScene.instance.GetPrefab(a[1]);
                        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                        if (piece == null) { Say("No such piece: " + a[1]); break; }
                        me.PlaceAt(piece, Ground(F(a[2]), F(a[3])), Quaternion.Euler(0f, a.Count > 4 ? F(a[4]) : 0f, 0f));
                        break;
                    }
                case "remove": me.RemovePiece(Nearest<Piece>(F(a[1]), F(a[2]))); break;
                case "hit":
                    {
                        WearNTear w = Nearest<WearNTear>(F(a[1]), F(a[2]));
                        if (w == null) break;
                        HitData hit = new HitData { m_point = w.transform.position };
                        hit.m_damage.m_blunt = F(a[3]);
                        w.Damage(hit);
                        Say(Utils.GetPrefabName(w.gameObject) + " health: " + Math.Round(w.GetHealth(), 1) + " / " + w.m_health);
                        break;
                    }
                case "spawn": global::Console.instance.TryRunCommand("spawn " + rest); break;
                case "inv":
                    foreach (ItemDrop.ItemData it in me.GetInventory().GetAllItems())
                        Say("inv: " + it.m_dropPrefab.name + " x" + it.m_stack);
                    break;
                case "stat":
                    Game.instance.IncrementPlayerStat((PlayerStatType)Enum.Parse(typeof(PlayerStatType), a[1], true), a.Count > 2 ? F(a[2]) : 1f);
                    break;
                case "kill": me.OnKilledEnemy(a[1], Bosses.Contains(a[1])); break;
                case "die": me.Die(); break;
                case "hammer": me.m_inPlaceMode = a[1] == "out"; break;
                case "around": Around(me.transform.position, F(a[1])); break;
                case "set":
                    if (!Plugins.Any(p => p.Config.Set(a[1], a[2], string.Join(" ", a.Skip(3))))) Say("No such setting: " + a[1] + " / " + a[2]);
                    break;
                case "pin": Minimap.instance.NamePin(Ground(F(a[1]), F(a[2])), Minimap.PinType.Icon0, rest.Substring(rest.IndexOf(' ', rest.IndexOf(' ') + 1) + 1)); break;
                case "unpin":
                    {
                        Minimap.PinData pin = Minimap.instance.m_pins.FirstOrDefault(p => p.m_name == rest);
                        if (pin != null) Minimap.instance.RemovePin(pin);
                        break;
                    }
                case "map":
                    foreach (Minimap.PinData p in Minimap.instance.m_pins)
                        Say("map: " + p.m_type + " \"" + p.m_name + "\" at " + Math.Round(p.m_pos.x) + " " + Math.Round(p.m_pos.z));
                    break;
                case "rest": Say("comfort: " + SE_Rested.CalculateComfortLevel(false, me.transform.position)); break;
                case "spawnok":
                    {
                        Vector3 at = Ground(F(a[1]), F(a[2]));
                        object[] args = { new SpawnSystem.SpawnData(), at };
                        bool good = (bool)AccessTools.Method(typeof(SpawnSystem), "IsSpawnPointGood").Invoke(SpawnSystem.m_instances[0], args);
                        Say("spawn point good: " + good);
                        break;
                    }
                case "smelt":
                    Say("smelter delta time: " + AccessTools.Method(typeof(Smelter), "GetDeltaTime").Invoke(Nearest<Smelter>(F(a[1]), F(a[2])), null));
                    break;
                case "grow":
                    Say("grow time: " + AccessTools.Method(typeof(Plant), "GetGrowTime").Invoke(Nearest<Plant>(F(a[1]), F(a[2])), null));
                    break;
                case "join": Join(a[1], F(a[2]), F(a[3])); break;
                case "part": Part(a[1]); break;
                case "as": As(a[1], a[2], a.Skip(3).ToList()); break;
                case "world": OpenWorld(a[1]); break;
                case "open": case "close": Open(a[1], a[0] == "open"); break;
                default: Say("Unknown action: " + a[0]); break;
            }
        }
        catch (Exception e) { Say("Action failed: " + line + ": " + (e.InnerException ?? e).Message); }
        Frames(1);
    }

    static void Say(string s) { System.Console.WriteLine(s); }

    static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    static List<string> Split(string line)
    {
        List<string> parts = new List<string>();
        string cur = null;
        bool quoted = false;
        foreach (char c in line.Trim())
        {
            if (c == '"') { quoted = !quoted; cur = cur ?? ""; continue; }
            if (c == ' ' && !quoted) { if (cur != null) parts.Add(cur); cur = null; continue; }
            cur = (cur ?? "") + c;
        }
        if (cur != null) parts.Add(cur);
        return parts;
    }

    static void Key(List<string> a)
    {
        KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), a[1], true);
        if (key == KeyCode.Escape) EndTyping();
        Player me = Player.m_localPlayer;
        if (key == KeyCode.E && me != null)
        {
            GameObject hover = me.GetHoverObject();
            if (hover == null) { Say("Nothing to use here."); return; }
            me.Interact(hover, false, a.Count > 2 && a[2] == "shift");
            return;
        }
        ZInput.Press(key);
    }

    /// <summary>What the crosshair shows there: the hovered object's hover text, "[Hover] text".</summary>
    static void HoverText(Player me)
    {
        GameObject hover = me.GetHoverObject();
        Hoverable h = hover != null ? hover.GetComponents<MonoBehaviour>().OfType<Hoverable>().FirstOrDefault() : null;
        if (h != null) Say("[Hover] " + Localization.instance.Localize(h.GetHoverText()));
    }

    /// <summary>The player opens or closes one of the game's own screens.</summary>
    static void Open(string screen, bool open)
    {
        switch (screen)
        {
            case "chat": Chat.s_focus = open; break;
            case "console": global::Console.s_visible = open; break;
            case "map": Minimap.s_open = open; break;
            case "menu": Menu.s_visible = open; break;
            case "inventory": InventoryGui.s_visible = open; break;
            case "text": TextInput.s_visible = open; break;
            case "store": StoreGui.s_visible = open; break;
            default: Say("No such screen: " + screen); break;
        }
    }

    /// <summary>"around R": the things in the world within R metres of the point, nearest first,
    /// each where it is drawn (the middle of its lines and meshes, else its position).</summary>
    static void Around(Vector3 at, float r)
    {
        var things = new List<(string name, Vector3 pos)>();
        foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
        {
            if (t == null || t.parent != null || !t.gameObject.activeInHierarchy || t.name.StartsWith("_") || t.GetComponent<Player>() != null) continue;
            List<Vector3> points = new List<Vector3>();
            foreach (LineRenderer line in t.GetComponentsInChildren<LineRenderer>(false))
                for (int i = 0; i < line.positionCount; i++) points.Add(line.useWorldSpace ? line.GetPosition(i) : line.transform.TransformPoint(line.GetPosition(i)));
            foreach (MeshFilter mesh in t.GetComponentsInChildren<MeshFilter>(false))
                if (mesh.sharedMesh != null && mesh.GetComponent<Renderer>() != null) points.Add(mesh.transform.TransformPoint(mesh.sharedMesh.bounds.center));
            // What is not drawn is in the world only as a networked object or an item.
            if (points.Count == 0 && t.GetComponent<ZNetView>() == null && t.GetComponent<ItemDrop>() == null) continue;
            Vector3 pos = points.Count == 0 ? t.position : points.Aggregate((x, y) => x + y) * (1f / points.Count);
            if (Utils.DistanceXZ(pos, at) <= r) things.Add((Utils.GetPrefabName(t.gameObject), pos));
        }
        foreach (var thing in things.OrderBy(x => Utils.DistanceXZ(x.pos, at)))
            Say("around: " + thing.name + " at " + Math.Round(thing.pos.x) + " " + Math.Round(thing.pos.z));
    }

    static IEnumerable<Piece> Hammer()
    {
        PieceTable table = PieceManager.Instance.GetPieceTable("Hammer");
        return table.m_pieces.Select(g => g.GetComponent<Piece>()).Where(p => p != null);
    }

    static T Nearest<T>(float x, float z) where T : Component
    {
        Vector3 at = new Vector3(x, 0f, z);
        T best = null;
        float bestD = float.MaxValue;
        foreach (T c in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
        {
            if (c == null || !c.gameObject.activeInHierarchy) continue;
            Vector3 p = c.transform.position;
            float d = (p.x - at.x) * (p.x - at.x) + (p.z - at.z) * (p.z - at.z);
            if (d < bestD) { bestD = d; best = c; }
        }
        return best;
    }

    // ------------------------------------------------------------------ other players

    static void Join(string name, float x, float z)
    {
        long pid = 2000L + Math.Abs((long)name.GetStableHashCode() % 100000L);
        Vector3 pos = Ground(x, z);
        Peers[name] = ZNet.instance.AddPeer(name, pid, pos);
        Remote[name] = Player.Create(name, pid, pos);
    }

    static void Part(string name)
    {
        if (!Peers.TryGetValue(name, out ZNetPeer peer)) return;
        ZNet.instance.RemovePeer(peer.m_uid);
        if (Remote.TryGetValue(name, out Player p) && p != null) UnityEngine.Object.Destroy(p.gameObject);
        Peers.Remove(name);
        Remote.Remove(name);
    }

    /// <summary>That player's game sends a routed call: arguments typed as i:5 l:7 s:text b:true f:1.5.</summary>
    static void As(string name, string method, List<string> args)
    {
        if (!Peers.TryGetValue(name, out ZNetPeer peer)) { Say("No such player online: " + name); return; }
        if (method == "build") { RemoteBuild(peer, args); return; }
        object[] values = args.Select(s =>
        {
            string v = s.Substring(2);
            switch (s[0])
            {
                case 'i': return (object)int.Parse(v);
                case 'l': return long.Parse(v);
                case 'b': return bool.Parse(v);
                case 'f': return F(v);
                default: return v;
            }
        }).ToArray();
        if (ZRoutedRpc.instance.Deliver(peer.m_uid, method, values)) return;
        // Not a call of the game's own: a per-object call (ZNetView RPC) to the nearest object
        // that takes it, as that player's game sends it to the object they use.
        Vector3 at = Remote.TryGetValue(name, out Player p) && p != null ? p.transform.position : peer.m_refPos;
        foreach (ZNetView nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
            .Where(v => v != null && v.IsValid()).OrderBy(v => Vector3.Distance(v.transform.position, at)))
            if (nv.Deliver(peer.m_uid, method, values)) return;
    }

    /// <summary>"as NAME build PREFAB X Z [YAW]": that player places a piece; it arrives here as a
    /// new object that this player created.</summary>
    static void RemoteBuild(ZNetPeer peer, List<string> a)
    {
        GameObject prefab = Hammer().Select(p => p.gameObject).FirstOrDefault(p => p.name == a[0]) ?? ZNetScene.instance.GetPrefab(a[0]);
        if (prefab == null || prefab.GetComponent<Piece>() == null) { Say("No such piece: " + a[0]); return; }
        GameObject go = UnityEngine.Object.Instantiate(prefab, Ground(F(a[1]), F(a[2])), Quaternion.Euler(0f, a.Count > 3 ? F(a[3]) : 0f, 0f));
        go.GetComponent<Piece>().SetCreator(peer.m_playerID);
    }

    // ------------------------------------------------------------------ the guild window as text

    static IEnumerable<GameObject> Screens()
    {
        if (GUIManager.CustomGUIFront != null) yield return GUIManager.CustomGUIFront;
        if (Hud.instance != null && Hud.instance.m_rootObject != null) yield return Hud.instance.m_rootObject;
        if (EnemyHud.instance != null && EnemyHud.instance.m_hudRoot != null) yield return EnemyHud.instance.m_hudRoot;
    }

    static List<T> Visible<T>() where T : Component
    {
        List<T> all = new List<T>();
        foreach (GameObject s in Screens())
            foreach (T c in s.GetComponentsInChildren<T>(false)) all.Add(c);
        return all;
    }

    /// <summary>Prints the game's open screens, the open windows, the HUD and the name plates: texts, [buttons] ([(greyed)] when not interactable),
    /// {n: input fields}, &lt;n: toggles&gt;, (icon: name) and (bar: n%).</summary>
    public static void Show()
    {
        string[] screens = { Chat.s_focus ? "chat" : null, global::Console.s_visible ? "console" : null, Minimap.s_open ? "map" : null,
            Menu.s_visible ? "menu" : null, InventoryGui.s_visible ? "inventory" : null, TextInput.s_visible ? "text" : null, StoreGui.s_visible ? "store" : null };
        if (screens.Any(s => s != null)) Say("(open: " + string.Join(", ", screens.Where(s => s != null)) + ")");
        int fields = 0, toggles = 0;
        foreach (GameObject s in Screens()) Walk(s.transform, ref fields, ref toggles);
    }

    static void Walk(Transform t, ref int fields, ref int toggles)
    {
        if (!t.gameObject.activeInHierarchy) return;
        Button b = t.GetComponent<Button>();
        InputField f = t.GetComponent<InputField>();
        Toggle tg = t.GetComponent<Toggle>();
        if (b != null)
        {
            string label = Label(t);
            Say(b.IsInteractable() ? "[" + label + "]" : "[(" + label + ")]");
            return;
        }
        if (f != null) { Say("{" + ++fields + ": " + f.text + "}"); return; }
        if (tg != null) { Say("<" + ++toggles + ": " + (tg.isOn ? "on" : "off") + " " + Label(t) + ">"); return; }
        Text text = t.GetComponent<Text>();
        if (text != null && text.enabled && Strip(text.text).Trim().Length > 0) Say(Strip(text.text));
        TMPro.TMP_Text tmp = t.GetComponent<TMPro.TMP_Text>();
        if (tmp != null && tmp.enabled && Strip(tmp.text).Trim().Length > 0) Say(Strip(tmp.text));
        Image img = t.GetComponent<Image>();
        if (img != null && img.enabled && img.preserveAspect && img.sprite != null && img.sprite.name.Length > 0) Say("(icon: " + img.sprite.name + ")");
        if (t.name == "Fill" && t is RectTransform rt) Say("(bar: " + Math.Round(rt.anchorMax.x * 100) + "%)");
        for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), ref fields, ref toggles);
    }

    static string Label(Transform t)
    {
        return string.Join(" | ", t.GetComponentsInChildren<Text>(false).Select(x => Strip(x.text).Trim()).Where(x => x.Length > 0));
    }

    static string Strip(string s)
    {
        return System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "");
    }

    /// <summary>"click TEXT" or "click TEXT #N": the first (N-th) such button.</summary>
    static void Click(string text)
    {
        EndTyping();
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(text, @"^(.*) #(\d+)$");
        int n = m.Success ? int.Parse(m.Groups[2].Value) : 1;
        if (m.Success) text = m.Groups[1].Value;
        Button b = Visible<Button>().Where(x => x.IsInteractable() && Label(x.transform).Contains(text)).ElementAtOrDefault(n - 1);
        if (b == null) { Say("No button to click: " + text); return; }
        b.onClick.Invoke();
    }

    /// <summary>The player types into the field, which keeps the keyboard until the next click or Escape.</summary>
    static void Fill(int n, string text)
    {
        InputField f = Visible<InputField>().ElementAtOrDefault(n - 1);
        if (f == null) { Say("No input field " + n); return; }
        f.ActivateInputField();
        f.text = text;
    }

    /// <summary>The field being typed into lets go of the keyboard.</summary>
    static void EndTyping()
    {
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        InputField f = selected != null ? selected.GetComponent<InputField>() : null;
        if (f != null) f.DeactivateInputField();
    }

    static void Tick(int n)
    {
        Toggle t = Visible<Toggle>().ElementAtOrDefault(n - 1);
        if (t == null) { Say("No toggle " + n); return; }
        t.isOn = !t.isOn;
    }

    // ------------------------------------------------------------------ the world's content

    /// <summary>The game's own items and pieces, with the game's stack sizes, types and costs.</summary>
    static class Content
    {
        const ItemDrop.ItemData.ItemType M = ItemDrop.ItemData.ItemType.Material;

        public static void Create()
        {
            GameObject db = new GameObject("_GameMain");
            ObjectDB odb = db.AddComponent<ObjectDB>();
            db.AddComponent<ZNetScene>();
            odb.CreateItem("Coins", "$item_coins", M, 999, 0.01f);
            foreach (string n in ("Wood,FineWood,RoundLog,Stone,Resin,LeatherScraps,DeerHide,Coal,Flint,GreydwarfEye,Guck,Sap,WolfPelt,"
                + "Crystal,Feathers,Chain,BlackMarble,Eitr,Barley,Flax,CarrotSeeds,SurtlingCore,Ruby,AmberPearl,SilverNecklace").Split(','))
                odb.CreateItem(n, "$item_" + n.ToLowerInvariant(), M, 50);
            foreach (string n in "Copper,Tin,Bronze,Iron,Silver,BlackMetal".Split(','))
                odb.CreateItem(n, "$item_" + n.ToLowerInvariant(), M, 30, 2f);
            foreach (string n in "Thunderstone,Wishbone,DragonEgg,YmirRemains".Split(','))
                odb.CreateItem(n, "$item_" + n.ToLowerInvariant(), n == "Wishbone" ? ItemDrop.ItemData.ItemType.Utility : M, n == "YmirRemains" ? 50 : 1);
            foreach (string n in ("Boar,Deer,Neck,Greydwarf,GreydwarfShaman,Eikthyr,TheElder,Bonemass,DragonQueen,GoblinKing,SeekerQueen,Fader,Wolf,Lox,"
                + "Serpent,Troll,Draugr,Skeleton,Fenring,Hatchling,Deathsquito,Goblin,Abomination,Wraith,Leech,Blob,Cultist,Gjall,Tick,Seeker,"
                + "Dvergr,Hare,Bjorn,Asksvin,Morgen,CharredMelee,FallenValkyrie").Split(','))
                odb.CreateItem("Trophy" + n, "$item_trophy_" + n.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Trophy, 20);
            foreach (string n in "Raspberry,Honey,Carrot,Turnip".Split(','))
                odb.CreateItem(n, "$item_" + n.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f);
            odb.CreateItem("ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f);
            Gear(odb, "Hammer", ItemDrop.ItemData.ItemType.Tool);
            Gear(odb, "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            Gear(odb, "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            Gear(odb, "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            Gear(odb, "Bow", ItemDrop.ItemData.ItemType.Bow);
            Gear(odb, "ShieldWood", ItemDrop.ItemData.ItemType.Shield);
            Gear(odb, "HelmetBronze", ItemDrop.ItemData.ItemType.Helmet);
            Gear(odb, "ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest);

            // The game's own words for its items and keys.
            foreach (GameObject item in odb.m_items)
                Localization.instance.AddWord(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name,
                    System.Text.RegularExpressions.Regex.Replace(item.name, "(?<=[a-z])(?=[A-Z])", " "));
            Localization.instance.AddWord("KEY_Use", "E");
            Localization.instance.AddWord("KEY_AltPlace", "Shift");
            Localization.instance.AddWord("item_stack", "Stack");
            Localization.instance.AddWord("item_weight", "Weight");
            Localization.instance.AddWord("msg_added", "Added");

            GameObject tableGo = new GameObject("_HammerPieceTable");
            tableGo.SetActive(false);
            PieceTable table = tableGo.AddComponent<PieceTable>();
            odb.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            Pieces(table);
            WorldObjects();
        }

        /// <summary>A tree and a rock of the world (the spawn devcommand stands them in front of the player).</summary>
        static void WorldObjects()
        {
            GameObject holder = new GameObject("_WorldPrefabs");
            holder.SetActive(false);
            foreach (string n in new[] { "Beech1", "Rock_3" })
            {
                GameObject go = new GameObject(n);
                go.transform.SetParent(holder.transform, false);
                go.AddComponent<ZNetView>();
                if (n == "Beech1") go.AddComponent<TreeBase>(); else go.AddComponent<MineRock5>();
                GameObject model = new GameObject("model");
                model.transform.SetParent(go.transform, false);
                model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = n };
                model.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, 1f);
                ZNetScene.instance.AddPrefab(go);
            }
        }

        static void Gear(ObjectDB odb, string name, ItemDrop.ItemData.ItemType type)
        {
            odb.CreateItem(name, "$item_" + name.ToLowerInvariant(), type, 1, 2f, 0, 4).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxDurability = 100f;
        }

        // Each piece: prefab name, recipe (item:amount), and what it is beyond a plain piece.
        static readonly string[] Defs =
        {
            "woodwall Wood:2", "wood_wall_half Wood:1", "wood_wall_roof Wood:2", "wood_floor Wood:2", "wood_floor_1x1 Wood:1",
            "wood_beam Wood:2", "wood_beam_1 Wood:1", "wood_pole2 Wood:1", "wood_pole_log RoundLog:2", "wood_pole_log_4 RoundLog:4",
            "wood_roof Wood:2", "wood_roof_top Wood:2", "wood_door Wood:4 door", "wood_gate Wood:8 door", "wood_fence Wood:1",
            "wood_stepladder Wood:3", "wood_dragon1 FineWood:4", "stake_wall RoundLog:4", "stone_wall_4x2 Stone:12 stone",
            "stone_wall_2x1 Stone:6 stone", "stone_wall_1x1 Stone:3 stone", "stone_floor_2x2 Stone:6 stone", "stone_pillar Stone:5 stone",
            "stone_stair Stone:8 stone", "piece_workbench Wood:10", "forge Stone:4,Coal:4,Wood:10,Copper:6", "piece_stonecutter Wood:10,Iron:2",
            "piece_chest_wood Wood:10 chest", "piece_chest FineWood:10,Iron:2 chest", "piece_chest_barrel FineWood:10 chest", "itemstand FineWood:1",
            "bed Wood:8 comfort1", "piece_bench01 Wood:8 comfort1", "piece_chair Wood:2 comfort1", "piece_table Wood:4 comfort1",
            "piece_throne01 Wood:20 comfort1", "piece_logbench01 Wood:4 comfort1", "rug_deer DeerHide:4 comfort1", "piece_bathtub FineWood:20,Bronze:4 comfort2",
            "hearth Stone:15 comfort2", "fire_pit Stone:5,Wood:2 comfort1", "piece_cauldron Tin:10", "fermenter FineWood:30,Bronze:5,Resin:10",
            "piece_cookingstation Wood:2", "piece_walltorch Wood:1,Resin:2", "piece_groundtorch_wood Wood:2,Resin:2", "piece_brazierfloor01 Bronze:5,Coal:2",
            "piece_brazierceiling01 Bronze:5,Coal:2", "ArmorStand FineWood:8,BlackMetal:1", "piece_TrainingDummy Wood:4,Stone:2", "piece_ArcheryTarget Wood:8",
            "piece_banner01 FineWood:2,LeatherScraps:2", "sign_notext Wood:1",
            "guard_stone FineWood:5,Stone:5,SurtlingCore:1 ward", "smelter Stone:20,SurtlingCore:5 smelter", "sapling_carrot CarrotSeeds:1 plant"
        };

        static void Pieces(PieceTable table)
        {
            GameObject holder = new GameObject("_PiecePrefabs");
            holder.SetActive(false);
            ObjectDB odb = ObjectDB.instance;
            foreach (string def in Defs)
            {
                string[] d = def.Split(' ');
                string kind = d.Length > 2 ? d[2] : "";
                GameObject go = new GameObject(d[0]);
                go.transform.SetParent(holder.transform, false);
                go.AddComponent<ZNetView>();
                Piece piece = go.AddComponent<Piece>();
                piece.m_name = "$piece_" + d[0];
                Localization.instance.AddWord(piece.m_name, d[0].Replace('_', ' '));
                piece.m_resources = d[1].Split(',').Select(r => new Piece.Requirement
                {
                    m_resItem = odb.GetItemPrefab(r.Split(':')[0]).GetComponent<ItemDrop>(),
                    m_amount = int.Parse(r.Split(':')[1])
                }).ToArray();
                if (kind.StartsWith("comfort")) piece.m_comfort = kind[7] - '0';
                WearNTear wnt = go.AddComponent<WearNTear>();
                if (kind == "stone") { wnt.m_materialType = WearNTear.MaterialType.Stone; wnt.m_health = 1500f; }
                if (kind == "door") go.AddComponent<Door>();
                if (kind == "chest") go.AddComponent<Container>();
                if (kind == "ward") go.AddComponent<PrivateArea>();
                if (kind == "smelter")
                {
                    Smelter s = go.AddComponent<Smelter>();
                    s.m_conversion.Add(new Smelter.ItemConversion { m_from = odb.GetItemPrefab("Copper").GetComponent<ItemDrop>(), m_to = odb.GetItemPrefab("Bronze").GetComponent<ItemDrop>() });
                }
                if (kind == "plant")
                {
                    UnityEngine.Object.DestroyImmediate(wnt);
                    go.AddComponent<Plant>().m_grownPrefabs = new[] { odb.GetItemPrefab("Carrot") };
                }
                GameObject model = new GameObject("model");
                model.transform.SetParent(go.transform, false);
                model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = d[0] };
                model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = d[0] };
                model.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
                ZNetScene.instance.AddPrefab(go);
                if (kind != "plant") table.m_pieces.Add(go);
            }
        }
    }
}
