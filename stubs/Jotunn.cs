// Stand-in for the Jotunn modding library (Jotunn, Jotunn.Managers, Jotunn.Entities, Jotunn.Configs,
// Jotunn.Utils, Jotunn.Extensions): prefab cloning and lookup, custom pieces on the hammer, custom
// status effects, console commands, uGUI widget builders, and an icon renderer that hands back
// blank sprites (no renderer is rebuilt here).
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";

        internal static readonly ManualLogSource Logger = new ManualLogSource(ModName);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod,
        NoNeedForSync,
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch,
    }

    /// <summary>How strictly clients and server must agree on a mod and its version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; set; }
        public VersionStrictness EnforceSameVersion { get; set; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
        /// <summary>The object's component of type T, added when it has none.</summary>
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
        {
            T c = gameObject.GetComponent<T>();
            return c != null ? c : gameObject.AddComponent<T>();
        }
    }
}

namespace Jotunn.Configs
{
    /// <summary>One ingredient of a piece: item prefab name, amount, and whether removing gives it back.</summary>
    public class RequirementConfig
    {
        public string Item = "";
        public int Amount = 1;
        public bool Recover = true;

        public RequirementConfig() { }

        public RequirementConfig(string item, int amount, bool recover = true)
        {
            Item = item;
            Amount = amount;
            Recover = recover;
        }
    }

    /// <summary>How a custom piece looks in the build menu and what it costs.</summary>
    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable = "";
        public string Category = "";
        public string CraftingStation = "";
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        public void AddRequirement(string item, int amount, bool recover)
        {
            AddRequirement(new RequirementConfig(item, amount, recover));
        }

        public void AddRequirement(RequirementConfig requirement)
        {
            if (requirement == null) return;
            var list = new List<RequirementConfig>(Requirements ?? new RequirementConfig[0]);
            list.Add(requirement);
            Requirements = list.ToArray();
        }

        /// <summary>The requirements as the game's Piece.Requirement, items looked up in ObjectDB.</summary>
        public Piece.Requirement[] GetRequirements()
        {
            var list = new List<Piece.Requirement>();
            foreach (RequirementConfig rc in Requirements ?? new RequirementConfig[0])
            {
                if (rc == null || string.IsNullOrEmpty(rc.Item) || rc.Amount <= 0) continue;
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(rc.Item) : null;
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Main.Logger.LogWarning("Requirement item " + rc.Item + " not found for piece " + Name);
                    continue;
                }
                list.Add(new Piece.Requirement { m_resItem = drop, m_amount = rc.Amount, m_recover = rc.Recover });
            }
            return list.ToArray();
        }
    }
}

namespace Jotunn.Entities
{
    /// <summary>A piece made from a clone of a vanilla piece, with its build-menu config applied.</summary>
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public bool FixReference { get; set; }

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            Apply(pieceConfig);
        }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            FixReference = fixReference;
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            Apply(pieceConfig);
        }

        private void Apply(PieceConfig config)
        {
            if (config == null) return;
            PieceTable = config.PieceTable;
            Category = config.Category;
            if (Piece == null) return;
            if (config.Name != null) Piece.m_name = config.Name;
            if (config.Description != null) Piece.m_description = config.Description;
            if (config.Icon != null) Piece.m_icon = config.Icon;
            if (config.Requirements != null && config.Requirements.Length > 0) Piece.m_resources = config.GetRequirements();
            if (!string.IsNullOrEmpty(config.CraftingStation))
            {
                GameObject station = Managers.PrefabManager.Instance.GetPrefab(config.CraftingStation);
                Piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            }
        }

        public override string ToString() { return PiecePrefab != null ? PiecePrefab.name : "(no prefab)"; }
    }

    /// <summary>A status effect that is added to ObjectDB.</summary>
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }
    }

    /// <summary>A console command: typing its Name in the game console runs it with the rest of the line.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool OnlyServer => false;

        public abstract void Run(string[] args);

        public virtual List<string> CommandOptionList() { return new List<string>(); }
    }
}

namespace Jotunn.Managers
{
    /// <summary>
    /// Prefabs: clones of vanilla prefabs kept in an inactive holder, and the lookup that searches
    /// these, then ZNetScene, then ObjectDB.
    /// </summary>
    public class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance { get { return _instance ?? (_instance = new PrefabManager()); } }

        /// <summary>Fired when the game's prefabs (ZNetScene, ObjectDB) exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        /// <summary>Host: the game's content exists. Raises OnVanillaPrefabsAvailable, then puts every
        /// custom prefab, piece and status effect into the current ZNetScene, ObjectDB and piece tables.</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            Action handlers = OnVanillaPrefabsAvailable;
            if (handlers != null)
            {
                foreach (Delegate d in handlers.GetInvocationList())
                {
                    try { ((Action)d)(); }
                    catch (Exception e) { Main.Logger.LogError("Exception in OnVanillaPrefabsAvailable: " + e); }
                }
            }
            Instance.RegisterAll();
            PieceManager.Instance.RegisterAll();
            ItemManager.Instance.RegisterAll();
        }

        /// <summary>The inactive holder of cloned prefabs: its children never wake up.</summary>
        private Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Prefabs");
                    _container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        /// <summary>Copies a vanilla prefab under the given name; null when the base is unknown.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Main.Logger.LogWarning("Failed to clone prefab " + baseName + ": not found");
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, Container, false);
            clone.name = name;
            AddPrefab(clone);
            return clone;
        }

        /// <summary>Registers a prefab (keeps it in the holder); it joins ZNetScene when the game's content exists.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) return;
            if (_prefabs.ContainsKey(prefab.name) && _prefabs[prefab.name] != prefab)
                Main.Logger.LogWarning("Prefab " + prefab.name + " already exists; replaced");
            _prefabs[prefab.name] = prefab;
            if (prefab.transform.parent == null) prefab.transform.SetParent(Container, false);
            AddToScene(prefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject go;
            if (_prefabs.TryGetValue(name, out go) && go != null) return go;
            if (ZNetScene.instance != null)
            {
                go = ZNetScene.instance.GetPrefab(name);
                if (go != null) return go;
            }
            if (ObjectDB.instance != null)
            {
                go = ObjectDB.instance.GetItemPrefab(name);
                if (go != null) return go;
            }
            return null;
        }

        internal void RegisterAll()
        {
            foreach (GameObject go in _prefabs.Values) AddToScene(go);
        }

        /// <summary>Puts a networked prefab into the current ZNetScene (once).</summary>
        internal static void AddToScene(GameObject prefab)
        {
            if (prefab == null || ZNetScene.instance == null || prefab.GetComponent<ZNetView>() == null) return;
            if (ZNetScene.instance.GetPrefab(prefab.name) == prefab) return;
            ZNetScene.instance.AddPrefab(prefab);
        }
    }

    /// <summary>Custom pieces: added to their piece table (the hammer) and to ZNetScene.</summary>
    public class PieceManager
    {
        private static PieceManager _instance;
        public static PieceManager Instance { get { return _instance ?? (_instance = new PieceManager()); } }

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> _categories = new Dictionary<string, Piece.PieceCategory>();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null || customPiece.Piece == null)
            {
                Main.Logger.LogError("Custom piece has no prefab or no Piece component");
                return false;
            }
            foreach (CustomPiece p in _pieces)
            {
                if (p.PiecePrefab.name == customPiece.PiecePrefab.name)
                {
                    Main.Logger.LogWarning("Custom piece " + customPiece.PiecePrefab.name + " already added");
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(customPiece.Category))
                customPiece.Piece.m_category = AddPieceCategory(customPiece.PieceTable, customPiece.Category);
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            Register(customPiece);
            return true;
        }

        public CustomPiece GetPiece(string pieceName)
        {
            foreach (CustomPiece p in _pieces)
                if (p.PiecePrefab != null && p.PiecePrefab.name == pieceName) return p;
            return null;
        }

        public List<CustomPiece> Pieces { get { return new List<CustomPiece>(_pieces); } }

        /// <summary>A category by name: a vanilla one, or a new one numbered after the vanilla ones.</summary>
        public Piece.PieceCategory AddPieceCategory(string table, string name)
        {
            Piece.PieceCategory cat;
            if (Enum.TryParse(name, true, out cat)) return cat;
            if (_categories.TryGetValue(name, out cat)) return cat;
            int next = (int)Piece.PieceCategory.Max;
            foreach (Piece.PieceCategory c in _categories.Values) next = Math.Max(next, (int)c);
            cat = (Piece.PieceCategory)(next + 1);
            _categories[name] = cat;
            return cat;
        }

        /// <summary>The category's name (vanilla or custom).</summary>
        public string GetCategoryName(Piece.PieceCategory category)
        {
            foreach (var kv in _categories) if (kv.Value == category) return kv.Key;
            return category.ToString();
        }

        /// <summary>The build table of a tool: "Hammer" finds the table of the Hammer item.</summary>
        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item == null) continue;
                ItemDrop drop = item.GetComponent<ItemDrop>();
                PieceTable table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table == null) continue;
                if (item.name == name || table.name == name || table.name == "_" + name + "PieceTable") return table;
            }
            return null;
        }

        internal void RegisterAll()
        {
            foreach (CustomPiece p in _pieces) Register(p);
        }

        private void Register(CustomPiece p)
        {
            PrefabManager.AddToScene(p.PiecePrefab);
            PieceTable table = GetPieceTable(string.IsNullOrEmpty(p.PieceTable) ? "Hammer" : p.PieceTable);
            if (table != null && !table.m_pieces.Contains(p.PiecePrefab)) table.m_pieces.Add(p.PiecePrefab);
        }
    }

    /// <summary>Custom status effects, kept in ObjectDB.</summary>
    public class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance { get { return _instance ?? (_instance = new ItemManager()); } }

        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();

        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            if (statusEffect == null || statusEffect.StatusEffect == null) return false;
            if (_effects.Contains(statusEffect)) return false;
            _effects.Add(statusEffect);
            Register(statusEffect);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (CustomStatusEffect se in _effects) Register(se);
        }

        private static void Register(CustomStatusEffect se)
        {
            if (ObjectDB.instance == null) return;
            if (!ObjectDB.instance.m_StatusEffects.Contains(se.StatusEffect)) ObjectDB.instance.m_StatusEffects.Add(se.StatusEffect);
        }
    }

    /// <summary>Console commands of mods; the game console hands a typed line to TryRun.</summary>
    public class CommandManager
    {
        private static CommandManager _instance;
        public static CommandManager Instance { get { return _instance ?? (_instance = new CommandManager()); } }

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public List<ConsoleCommand> CustomCommands { get { return new List<ConsoleCommand>(_commands); } }

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name)) return;
            foreach (ConsoleCommand c in _commands)
            {
                if (string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase))
                {
                    Main.Logger.LogWarning("Console command " + cmd.Name + " already exists");
                    return;
                }
            }
            _commands.Add(cmd);
        }

        /// <summary>
        /// Console: runs the command named by the first word of the line with the other words as
        /// arguments. False when no mod command has that name.
        /// </summary>
        public static bool TryRun(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (ConsoleCommand c in Instance._commands)
            {
                if (!string.Equals(c.Name, words[0], StringComparison.OrdinalIgnoreCase)) continue;
                string[] args = new string[words.Length - 1];
                Array.Copy(words, 1, args, 0, args.Length);
                try { c.Run(args); }
                catch (Exception e) { Main.Logger.LogError("Console command " + c.Name + " failed: " + e); }
                return true;
            }
            return false;
        }
    }

    /// <summary>Icons of prefabs. Nothing is drawn here: a render is a blank sprite of the requested size.</summary>
    public class RenderManager
    {
        private static RenderManager _instance;
        public static RenderManager Instance { get { return _instance ?? (_instance = new RenderManager()); } }

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public class RenderRequest
        {
            public GameObject Target { get; }
            public int Width = 128;
            public int Height = 128;
            public Quaternion Rotation = Quaternion.identity;
            public float FieldOfView = 0.5f;
            public float DistanceMultiplier = 1f;

            public RenderRequest(GameObject target) { Target = target; }
        }

        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest == null || renderRequest.Target == null) return null;
            int w = Math.Max(1, renderRequest.Width), h = Math.Max(1, renderRequest.Height);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.name = renderRequest.Target.name + "_render";
            Sprite s = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
            s.name = tex.name;
            return s;
        }
    }

    /// <summary>
    /// uGUI builders in the game's look, the canvases custom windows go on, the input block, and
    /// the headless flag of a dedicated server.
    /// </summary>
    public class GUIManager
    {
        private static GUIManager _instance;
        public static GUIManager Instance { get { return _instance ?? (_instance = new GUIManager()); } }

        /// <summary>Host: true on a dedicated server (no screen, no windows).</summary>
        public static bool Headless { get; set; }

        public static bool IsHeadless() { return Headless; }

        private static int _blockCount;

        /// <summary>Windows ask for the player's input while they are open (a counter of requests).</summary>
        public static void BlockInput(bool block)
        {
            if (block) _blockCount++;
            else if (_blockCount > 0) _blockCount--;
        }

        /// <summary>Host: some window holds the player's input.</summary>
        public static bool InputBlocked { get { return _blockCount > 0; } }

        private static GameObject _front, _back;

        /// <summary>Canvas in front of the game's HUD, made when first needed (none when headless).</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (Headless) return null;
                if (_front == null) _front = MakeCanvas("CustomGUIFront", 100);
                return _front;
            }
        }

        /// <summary>Canvas behind the game's HUD, made when first needed (none when headless).</summary>
        public static GameObject CustomGUIBack
        {
            get
            {
                if (Headless) return null;
                if (_back == null) _back = MakeCanvas("CustomGUIBack", -100);
                return _back;
            }
        }

        private static GameObject MakeCanvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go;
        }

        // ------------------------------------------------------------ look

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige { get; } = new Color(0.85f, 0.8f, 0.7f, 1f);
        public Color ValheimYellow { get; } = new Color(1f, 0.82f, 0.34f, 1f);

        public ColorBlock ValheimScrollbarHandleColorBlock { get; } = new ColorBlock
        {
            normalColor = new Color(0.86f, 0.6f, 0.26f, 1f),
            highlightedColor = new Color(1f, 0.75f, 0.4f, 1f),
            pressedColor = new Color(0.62f, 0.43f, 0.19f, 1f),
            selectedColor = new Color(1f, 0.75f, 0.4f, 1f),
            disabledColor = new Color(0.62f, 0.62f, 0.62f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };

        private Font _averiaSerif, _averiaSerifBold, _norse, _norseBold;

        public Font AveriaSerif { get { return _averiaSerif ?? (_averiaSerif = MakeFont("AveriaSerifLibre-Regular")); } }
        public Font AveriaSerifBold { get { return _averiaSerifBold ?? (_averiaSerifBold = MakeFont("AveriaSerifLibre-Bold")); } }
        public Font Norse { get { return _norse ?? (_norse = MakeFont("Norse")); } }
        public Font NorseBold { get { return _norseBold ?? (_norseBold = MakeFont("Norsebold")); } }

        private static Font MakeFont(string name) { return new Font(name); }

        private readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();

        /// <summary>A sprite of the game's UI by name (a blank one here).</summary>
        public Sprite GetSprite(string spriteName)
        {
            Sprite s;
            if (_sprites.TryGetValue(spriteName, out s) && s != null) return s;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.name = spriteName;
            s = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            s.name = spriteName;
            _sprites[spriteName] = s;
            return s;
        }

        // ------------------------------------------------------------ widgets

        /// <summary>A new UI object under parent, anchored and sized, active.</summary>
        private static GameObject UiObject(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            var types = new List<Type> { typeof(RectTransform) };
            types.AddRange(components);
            var go = new GameObject(name, types.ToArray());
            if (parent != null) go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            go.SetActive(true);
            return go;
        }

        /// <summary>A child that fills its parent.</summary>
        private static GameObject Fill(string name, Transform parent, params Type[] components)
        {
            return UiObject(name, parent, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, components);
        }

        private static Text SetupText(Text t, string text, Font font, int fontSize, Color color, TextAnchor alignment)
        {
            t.text = text ?? "";
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            t.alignment = alignment;
            return t;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = UiObject("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            SetupText(go.GetComponent<Text>(), text, font, fontSize, color, TextAnchor.UpperLeft);
            if (outline)
            {
                var o = go.AddComponent<Outline>();
                o.effectColor = outlineColor;
            }
            if (addContentSizeFitter)
            {
                var fit = go.AddComponent<ContentSizeFitter>();
                fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = UiObject("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            var img = go.GetComponent<Image>();
            img.sprite = GetSprite("button");
            img.type = Image.Type.Sliced;
            var button = go.GetComponent<Button>();
            button.targetGraphic = img;
            button.colors = ValheimScrollbarHandleColorBlock;
            var label = Fill("Text", go.transform, typeof(Text));
            Text t = SetupText(label.GetComponent<Text>(), text, AveriaSerifBold, 16, ValheimOrange, TextAnchor.MiddleCenter);
            t.raycastTarget = false;
            var o = label.AddComponent<Outline>();
            o.effectColor = Color.black;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            var go = UiObject("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            var img = go.GetComponent<Image>();
            img.sprite = GetSprite("text_field");
            img.type = Image.Type.Sliced;
            img.color = new Color(0f, 0f, 0f, 0.6f);

            var ph = Fill("Placeholder", go.transform, typeof(Text));
            Text placeholder = SetupText(ph.GetComponent<Text>(), placeholderText, AveriaSerifBold, fontSize, new Color(0.6f, 0.6f, 0.6f, 0.8f), TextAnchor.MiddleLeft);
            placeholder.fontStyle = FontStyle.Italic;
            placeholder.raycastTarget = false;
            ((RectTransform)ph.transform).sizeDelta = new Vector2(-20f, -10f);

            var tx = Fill("Text", go.transform, typeof(Text));
            Text text = SetupText(tx.GetComponent<Text>(), "", AveriaSerifBold, fontSize, Color.white, TextAnchor.MiddleLeft);
            text.supportRichText = false;
            text.raycastTarget = false;
            ((RectTransform)tx.transform).sizeDelta = new Vector2(-20f, -10f);

            var field = go.GetComponent<InputField>();
            field.targetGraphic = img;
            field.textComponent = text;
            field.placeholder = placeholder;
            field.contentType = contentType;
            return go;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            var go = UiObject("Toggle", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, typeof(Toggle));

            var bg = Fill("Background", go.transform, typeof(Image));
            var bgImg = bg.GetComponent<Image>();
            bgImg.sprite = GetSprite("checkbox");
            var mark = Fill("Checkmark", bg.transform, typeof(Image));
            var markImg = mark.GetComponent<Image>();
            markImg.sprite = GetSprite("checkbox_marker");
            markImg.color = ValheimOrange;
            markImg.raycastTarget = false;

            var label = UiObject("Label", go.transform, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), new Vector2(8f + width * 2f, 0f), width * 4f, height, typeof(Text));
            Text t = SetupText(label.GetComponent<Text>(), "", AveriaSerif, 16, ValheimBeige, TextAnchor.MiddleLeft);
            t.raycastTarget = false;

            var toggle = go.GetComponent<Toggle>();
            toggle.targetGraphic = bgImg;
            toggle.graphic = markImg;
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            var go = UiObject("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
            var img = go.GetComponent<Image>();
            img.sprite = GetSprite("woodpanel_trophys");
            img.type = Image.Type.Sliced;
            return go;
        }

        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar, float handleSize,
            float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor, float width, float height)
        {
            var go = UiObject("Scroll View", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, typeof(Image), typeof(ScrollRect));
            go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.2f);

            var viewport = Fill("Viewport", go.transform, typeof(Image), typeof(Mask));
            viewport.GetComponent<Mask>().showMaskGraphic = false;
            var content = UiObject("Content", viewport.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, 0f, height);
            ((RectTransform)content.transform).pivot = new Vector2(0f, 1f);

            var scroll = go.GetComponent<ScrollRect>();
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = (RectTransform)content.transform;
            scroll.horizontal = showHorizontalScrollbar;
            scroll.vertical = showVerticalScrollbar;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            if (showHorizontalScrollbar)
            {
                scroll.horizontalScrollbar = MakeScrollbar("Scrollbar Horizontal", go.transform, Scrollbar.Direction.LeftToRight,
                    new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, handleSize + 2f * handleDistanceToBorder), handleColors, slidingAreaBackgroundColor);
            }
            if (showVerticalScrollbar)
            {
                scroll.verticalScrollbar = MakeScrollbar("Scrollbar Vertical", go.transform, Scrollbar.Direction.BottomToTop,
                    new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(handleSize + 2f * handleDistanceToBorder, 0f), handleColors, slidingAreaBackgroundColor);
            }
            return go;
        }

        private Scrollbar MakeScrollbar(string name, Transform parent, Scrollbar.Direction direction, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 size, ColorBlock colors, Color background)
        {
            var go = UiObject(name, parent, anchorMin, anchorMax, Vector2.zero, size.x, size.y, typeof(Image), typeof(Scrollbar));
            go.GetComponent<Image>().color = background;
            var area = Fill("Sliding Area", go.transform);
            var handle = Fill("Handle", area.transform, typeof(Image));
            var handleImg = handle.GetComponent<Image>();
            handleImg.sprite = GetSprite("UISprite");
            var sb = go.GetComponent<Scrollbar>();
            sb.handleRect = (RectTransform)handle.transform;
            sb.targetGraphic = handleImg;
            sb.colors = colors;
            sb.direction = direction;
            return sb;
        }
    }
}
