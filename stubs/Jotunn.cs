// Stand-in for the Jotunn modding library (Jotunn, Jotunn.Managers, Jotunn.Entities, Jotunn.Configs,
// Jotunn.Utils, Jotunn.Extensions): prefab cloning and lookup, custom pieces on the hammer, custom
// status effects, console commands, uGUI widget builders, and an icon renderer that hands back
// blank sprites (no renderer is rebuilt here).
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Extensions
{
    // src imports this namespace; nothing in it is called.
    public static class GameObjectExtensions { }
}

namespace Jotunn.Configs
{
    /// <summary>How a custom piece looks in the build menu and what it costs.</summary>
    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category;
        internal readonly List<Piece.Requirement> Requirements = new List<Piece.Requirement>();

        /// <summary>An ingredient by item name; an item ObjectDB does not know is left out.</summary>
        public void AddRequirement(string item, int amount, bool recover)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab != null) Requirements.Add(new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = amount, m_recover = recover });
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
        internal readonly PieceConfig Config;

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            Config = pieceConfig;
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (PiecePrefab == null) return;
            Piece = PiecePrefab.GetComponent<Piece>();
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
            Piece.m_resources = pieceConfig.Requirements.ToArray();
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
    }

    /// <summary>A console command: typing its Name in the game console runs it with the rest of the line.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Fired when the game's prefabs (ZNetScene, ObjectDB) exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Host: the game's content exists.</summary>
        public static void RaiseVanillaPrefabsAvailable() { OnVanillaPrefabsAvailable?.Invoke(); }

        // Inactive holder of the clones, so they never wake up.
        private GameObject _container;

        /// <summary>Copies a vanilla prefab under a new name into ZNetScene; null when the base is unknown.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null) return null;
            if (_container == null)
            {
                _container = new GameObject("Prefabs");
                _container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, _container.transform, false);
            clone.name = name;
            ZNetScene.instance.AddPrefab(clone);
            return clone;
        }

        public GameObject GetPrefab(string name)
        {
            return ZNetScene.instance.GetPrefab(name) ?? ObjectDB.instance.GetItemPrefab(name);
        }
    }

    /// <summary>Custom pieces: put on their tool's piece table in their category.</summary>
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> _categories = new Dictionary<string, Piece.PieceCategory>();

        public void AddPiece(CustomPiece customPiece)
        {
            customPiece.Piece.m_category = AddPieceCategory(customPiece.Config.PieceTable, customPiece.Config.Category);
            _pieces.Add(customPiece);
            GetPieceTable(customPiece.Config.PieceTable).m_pieces.Add(customPiece.PiecePrefab);
        }

        public CustomPiece GetPiece(string pieceName)
        {
            return _pieces.Find(p => p.PiecePrefab.name == pieceName);
        }

        /// <summary>A custom category by name, numbered after the vanilla ones.</summary>
        public Piece.PieceCategory AddPieceCategory(string table, string name)
        {
            if (!_categories.TryGetValue(name, out Piece.PieceCategory cat))
                _categories[name] = cat = (Piece.PieceCategory)((int)Piece.PieceCategory.Max + 1 + _categories.Count);
            return cat;
        }

        /// <summary>The build table of a tool item ("Hammer").</summary>
        public PieceTable GetPieceTable(string name)
        {
            return ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public void AddStatusEffect(CustomStatusEffect statusEffect)
        {
            ObjectDB.instance.m_StatusEffects.Add(statusEffect.StatusEffect);
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd) { _commands.Add(cmd); }

        /// <summary>Console: runs the mod command named by the line's first word with the other
        /// words as arguments; false when there is none.</summary>
        public static bool TryRun(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            ConsoleCommand c = Instance._commands.Find(x => string.Equals(x.Name, words[0], StringComparison.OrdinalIgnoreCase));
            if (c == null) return false;
            c.Run(words[1..]);
            return true;
        }
    }

    /// <summary>Icons of prefabs. Nothing is drawn here: a render is a blank sprite of the requested size.</summary>
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        public class RenderRequest
        {
            public GameObject Target { get; }
            public int Width, Height;
            public Quaternion Rotation;
            public float DistanceMultiplier;

            public RenderRequest(GameObject target) { Target = target; }
        }

        public Sprite Render(RenderRequest renderRequest)
        {
            var tex = new Texture2D(renderRequest.Width, renderRequest.Height, TextureFormat.RGBA32, false);
            Sprite s = Sprite.Create(tex, new Rect(0f, 0f, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f), 100f);
            s.name = renderRequest.Target.name + "_render";
            return s;
        }
    }

    /// <summary>uGUI builders in the game's look, the canvas custom windows go on, and the headless
    /// flag of a dedicated server.</summary>
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>Host: true on a dedicated server (no screen, no windows).</summary>
        public static bool Headless { get; set; }

        public static bool IsHeadless() { return Headless; }

        /// <summary>Windows ask for the player's input while they are open; the stand-in game's input ignores it.</summary>
        public static void BlockInput(bool block) { }

        private static GameObject _front;

        /// <summary>The canvas for custom windows, made when first needed (none when headless).</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (Headless) return null;
                if (_front == null) _front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
                return _front;
            }
        }

        public Color ValheimOrange { get; } = new Color(1f, 0.6f, 0.2f, 1f);
        public Color ValheimBeige { get; } = new Color(0.9f, 0.8f, 0.7f, 1f);
        public Color ValheimYellow { get; } = new Color(1f, 0.8f, 0.3f, 1f);
        public ColorBlock ValheimScrollbarHandleColorBlock { get; }

        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");
        public Font NorseBold { get; } = new Font("Norsebold");

        /// <summary>A new UI object under parent, anchored, placed and sized.</summary>
        private static GameObject UiObject(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            var types = new List<Type> { typeof(RectTransform) };
            types.AddRange(components);
            var go = new GameObject(name, types.ToArray());
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>A child that fills its parent.</summary>
        private static GameObject Fill(string name, Transform parent, params Type[] components)
        {
            return UiObject(name, parent, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, components);
        }

        private static Text SetupText(GameObject go, string text, Font font, int fontSize, Color color, TextAnchor alignment)
        {
            Text t = go.GetComponent<Text>();
            t.text = text;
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
            SetupText(go, text, font, fontSize, color, TextAnchor.UpperLeft);
            return go;
        }

        /// <summary>A Button with a child Text label.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = UiObject("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            SetupText(Fill("Text", go.transform, typeof(Text)), text, AveriaSerifBold, 16, ValheimOrange, TextAnchor.MiddleCenter);
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            var go = UiObject("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            var field = go.GetComponent<InputField>();
            field.placeholder = SetupText(Fill("Placeholder", go.transform, typeof(Text)), placeholderText, AveriaSerifBold, fontSize, new Color(0.6f, 0.6f, 0.6f, 0.8f), TextAnchor.MiddleLeft);
            field.textComponent = SetupText(Fill("Text", go.transform, typeof(Text)), "", AveriaSerifBold, fontSize, Color.white, TextAnchor.MiddleLeft);
            field.contentType = contentType;
            return go;
        }

        /// <summary>A Toggle whose check mark shows while it is on.</summary>
        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            var go = UiObject("Toggle", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, typeof(Toggle));
            go.GetComponent<Toggle>().graphic = Fill("Checkmark", go.transform, typeof(Image)).GetComponent<Image>();
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            return UiObject("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
        }

        /// <summary>A ScrollRect with its viewport and content (no scrollbars).</summary>
        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar, float handleSize,
            float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor, float width, float height)
        {
            var go = UiObject("Scroll View", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, typeof(ScrollRect));
            var viewport = Fill("Viewport", go.transform);
            var scroll = go.GetComponent<ScrollRect>();
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = (RectTransform)Fill("Content", viewport.transform).transform;
            scroll.horizontal = showHorizontalScrollbar;
            scroll.vertical = showVerticalScrollbar;
            return go;
        }
    }
}
