/*
 * Draws guild identity in the game UI: emblem icons and tags in chat, and a guild-name line with
 * an emblem over player nameplates. OnRoster rebuilds a TextMeshPro sprite asset of emblem icons
 * whenever the emblem list changes. ChatEmblem and ChatPrefix refer to that asset by sprite name
 * and attach it to the chat output text on first use. Each Update call counts down a 0.3 s timer
 * and then walks EnemyHud's private nameplate data through cached reflection, adding or refreshing
 * one guild line under each player's name. Cropped, cached emblem sprites are shared by the
 * nameplates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.TextCore;
using UnityEngine.UI;
using Jotunn.Managers;

namespace Guilds
{
    internal static class Visuals
    {
        /// <summary>
        /// The emblem image lives under the guild line; any object with this name found directly
        /// under a name text is destroyed.
        /// </summary>
        private const string EmblemChild = "Guilds_Emblem";
        /// <summary>
        /// Width and height in pixels of each atlas cell and each chat glyph.
        /// </summary>
        private const int Cell = 64;

        // One lightweight pass over the player nameplates: a second line carrying the guild's name
        // and colour under the name. Runs on a slow timer — never per-frame per-plate.
        private const string LineChild = "Guilds_GuildLine";
        /// <summary>
        /// Seconds left until the next nameplate pass; set to float.MaxValue after an error, which
        /// stops passes until OnRoster zeroes it.
        /// </summary>
        private static float _hudTimer;
        /// <summary>
        /// Reflection handles resolved once by the first pass; if any of them is missing, every
        /// pass returns early.
        /// </summary>
        private static FieldInfo _hudsField, _hudCharacter, _hudName;
        private static bool _hudInit;
        /// <summary>
        /// The current emblem sprite asset, or null when none has been built or the last build
        /// failed or found no icons.
        /// </summary>
        private static TMPro.TMP_SpriteAsset _asset;
        /// <summary>
        /// Latched true by a build failure, and then every later build returns before making
        /// anything.
        /// </summary>
        private static bool _assetFailed;
        /// <summary>
        /// The chat output text the asset was last attached to; set back to null after a rebuild so
        /// the new asset gets attached.
        /// </summary>
        private static TMPro.TMP_Text _hookedChat;
        /// <summary>
        /// The comma-joined emblem list the current asset was built for.
        /// </summary>
        private static string _assetFor = "";

        /// <summary>
        /// Null when the prefab has no ItemDrop or reading its icon throws.
        /// </summary>
        public static Sprite EmblemSprite(string prefab)
        {
            ItemDrop drop = ItemRecord.PrefabDrop(prefab);
            if (drop == null)
            {
                return null;
            }
            try
            {
                return drop.m_itemData.GetIcon();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Called after the player list refreshes — the next timer pass is due.</summary>
        public static void OnRoster()
        {
            _hudTimer = 0f;
            // The asset is rebuilt only when the joined list changes, order included, so "A,B"
            // followed by "B,A" still triggers a rebuild.
            string sig = string.Join(",", GuildClient.Emblems.ToArray());
            if (sig != _assetFor)
            {
                _assetFor = sig;
                BuildSpriteAsset();
            }
        }

        /// <summary>
        /// Packs the icons of all guild emblems into one atlas and a TMP sprite asset, so chat lines
        /// can show them as &lt;sprite name="gem_…"&gt;. A failure disables chat emblems for the session.
        /// </summary>
        private static void BuildSpriteAsset()
        {
            if (GUIManagerHeadless())
            {
                return;
            }
            // Cleared before the checks, so a build that stops early leaves no asset and
            // ChatEmblem returns "".
            InAsset.Clear();
            _asset = null;
            if (_assetFailed || GuildClient.Emblems.Count == 0)
            {
                return;
            }

            RenderTexture previous = RenderTexture.active;
            RenderTexture scratch = null;
            try
            {
                Shader shader = Shader.Find("TextMeshPro/Sprite");
                // Falls back to the shader of TextMeshPro's default sprite asset; with neither
                // shader the failure is latched for the session.
                if (shader == null && TMPro.TMP_Settings.defaultSpriteAsset != null && TMPro.TMP_Settings.defaultSpriteAsset.material != null)
                {
                    shader = TMPro.TMP_Settings.defaultSpriteAsset.material.shader;
                }
                if (shader == null)
                {
                    _assetFailed = true;
                    Plugin.Log.LogWarning("TextMeshPro sprite shader not found — guild tags in chat are shown without emblems.");
                    return;
                }

                List<string> names = new List<string>();
                List<Sprite> sprites = new List<Sprite>();
                // Emblems without a usable icon are skipped, so names[i] and sprites[i] stay
                // paired and glyph i belongs to names[i].
                foreach (string emblem in GuildClient.Emblems)
                {
                    Sprite sprite = EmblemSprite(emblem);
                    if (sprite != null && sprite.texture != null)
                    {
                        names.Add(emblem);
                        sprites.Add(sprite);
                    }
                }
                if (sprites.Count == 0)
                {
                    return;
                }

                const int columns = 8;
                // Ceiling division: 9 sprites need 2 rows, giving a 512×128 atlas.
                int rows = (sprites.Count + columns - 1) / columns;
                Texture2D atlas = new Texture2D(columns * Cell, rows * Cell, TextureFormat.RGBA32, false);
                // A default-valued Color32 array fills the atlas with transparent black, so empty
                // cells stay clear.
                atlas.SetPixels32(new Color32[atlas.width * atlas.height]);
                scratch = RenderTexture.GetTemporary(Cell, Cell, 0, RenderTextureFormat.ARGB32);

                TMPro.TMP_SpriteAsset asset = ScriptableObject.CreateInstance<TMPro.TMP_SpriteAsset>();
                asset.name = "GuildEmblems";
                // Traverse writes private fields of the new asset and makes sure both tables exist
                // before the Add calls below.
                Traverse fields = Traverse.Create(asset);
                fields.Field("m_Version").SetValue("1.1.0");
                if (asset.spriteGlyphTable == null)
                {
                    fields.Field("m_GlyphTable").SetValue(new List<TMPro.TMP_SpriteGlyph>());
                }
                if (asset.spriteCharacterTable == null)
                {
                    fields.Field("m_SpriteCharacterTable").SetValue(new List<TMPro.TMP_SpriteCharacter>());
                }

                for (int i = 0; i < sprites.Count; i++)
                {
                    Texture source = sprites[i].texture;
                    Rect rect = sprites[i].textureRect;

                    // Render the sprite's region into the scratch cell, then copy that cell into the atlas.
                    RenderTexture.active = scratch;
                    GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
                    // The scale and offset are the sprite's rect as fractions of its texture, so
                    // only that region is stretched into the cell, e.g. rect (64,0,64,64) on a
                    // 256×256 sheet gives scale 0.25 and offset (0.25,0).
                    Graphics.Blit(source, scratch,
                        new Vector2(rect.width / source.width, rect.height / source.height),
                        new Vector2(rect.x / source.width, rect.y / source.height));
                    // ReadPixels copies from the active render texture, so scratch must be active
                    // when it runs.
                    RenderTexture.active = scratch;
                    int x = i % columns * Cell;
                    // Texture y starts at the bottom, so rows fill from the top: with 2 rows,
                    // sprite 0 lands at (0,64) and sprite 9 at (64,0).
                    int y = (rows - 1 - i / columns) * Cell;
                    atlas.ReadPixels(new Rect(0f, 0f, Cell, Cell), x, y);

                    TMPro.TMP_SpriteGlyph glyph = new TMPro.TMP_SpriteGlyph();
                    glyph.index = (uint)i;
                    glyph.metrics = new GlyphMetrics(Cell, Cell, 0f, 52.48f, Cell);
                    glyph.glyphRect = new GlyphRect(x, y, Cell, Cell);
                    glyph.scale = 1f;
                    glyph.atlasIndex = 0;
                    asset.spriteGlyphTable.Add(glyph);

                    // Each glyph gets private-use code point 0xE000+i, but chat tags find it by
                    // the name "gem_" plus the emblem.
                    TMPro.TMP_SpriteCharacter character = new TMPro.TMP_SpriteCharacter((uint)(0xE000 + i), glyph);
                    character.name = "gem_" + names[i];
                    character.scale = 1f;
                    asset.spriteCharacterTable.Add(character);
                    // ChatEmblem checks this set before emitting a sprite tag.
                    InAsset.Add(names[i]);
                }

                // Apply uploads the pixels gathered by ReadPixels, and UpdateLookupTables lets the
                // asset find sprites by the names set above.
                atlas.Apply(false, false);
                atlas.name = "GuildEmblemsAtlas";
                asset.spriteSheet = atlas;
                Material material = new Material(shader);
                material.SetTexture(TMPro.ShaderUtilities.ID_MainTex, atlas);
                asset.material = material;
                asset.UpdateLookupTables();
                _asset = asset;
                // Forces HookChat to attach the new asset the next time it runs.
                _hookedChat = null;
            }
            catch (Exception e)
            {
                _assetFailed = true;
                InAsset.Clear();
                _asset = null;
                Plugin.Log.LogWarning("Could not build guild emblem sprites for chat: " + e.Message);
            }
            finally
            {
                // Restores the caller's active render texture and releases the scratch cell on
                // every path, early returns included.
                RenderTexture.active = previous;
                if (scratch != null)
                {
                    RenderTexture.ReleaseTemporary(scratch);
                }
            }
        }

        private static bool GUIManagerHeadless()
        {
            return GUIManager.IsHeadless();
        }

        /// <summary>Puts the emblem sprite asset on the chat output text, or adds it as a fallback to the one already there.</summary>
        private static void HookChat()
        {
            // Runs only once per chat output instance; when the text already has a different
            // sprite asset, the emblem asset is added to its fallback list unless it is already
            // there.
            if (_asset == null || Chat.instance == null || Chat.instance.m_output == null)
            {
                return;
            }
            TMPro.TMP_Text output = Chat.instance.m_output;
            if (_hookedChat == output)
            {
                return;
            }
            _hookedChat = output;
            if (output.spriteAsset == null)
            {
                output.spriteAsset = _asset;
                return;
            }
            if (output.spriteAsset != _asset)
            {
                if (output.spriteAsset.fallbackSpriteAssets == null)
                {
                    output.spriteAsset.fallbackSpriteAssets = new List<TMPro.TMP_SpriteAsset>();
                }
                if (!output.spriteAsset.fallbackSpriteAssets.Contains(_asset))
                {
                    output.spriteAsset.fallbackSpriteAssets.Add(_asset);
                }
            }
        }

        public static string ChatEmblem(GuildInfo g)
        {
            // Returns no icon when chat emblems are off, no asset exists, or this emblem got no
            // glyph; the tag text itself still shows.
            if (g == null || !Plugin.ShowChatEmblems.Value || _asset == null || !InAsset.Contains(g.Emblem))
            {
                return "";
            }
            HookChat();
            return "<sprite name=\"gem_" + g.Emblem + "\"> ";
        }

        public static string ChatPrefix(GuildInfo g)
        {
            // With emblems shown, ColorHex "FF0000" and tag "ABC" give "<color=#FF0000><sprite
            // name=\"gem_X\"> [ABC]</color> "; when ShowChatEmblems is off the whole tag becomes
            // "".
            return g == null || !Plugin.ShowChatEmblems.Value
                ? ""
                : "<color=#" + g.ColorHex + ">" + ChatEmblem(g) + "[" + g.Tag + "]</color> ";
        }

        /// <summary>Appends a line to the local chat window (guild chat, built guilds headlines).</summary>
        public static void ChatLine(string line)
        {
            Chat chat = Chat.instance;
            if (chat == null)
            {
                return;
            }
            // Attaches the sprite asset before the line is added, so sprite tags in it can be
            // drawn.
            HookChat();
            // Goes through the plain AddString that ChatPatches prefixes, which leaves the text
            // unchanged unless a tag is pending.
            chat.AddString(line);
            try
            {
                // Show the chat window right away.
                Traverse.Create(chat).Field("m_hideTimer").SetValue(0f);
            }
            catch
            {
            }
        }

        public static void Update()
        {
            _hudTimer -= Time.deltaTime;
            if (_hudTimer > 0f)
            {
                return;
            }
            // The pass runs at most about three times a second no matter how often Update is
            // called.
            _hudTimer = 0.30f; // 0.3s cadence — the HUD stays responsive at a token cost
            try
            {
                UpdateNameplates();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Guild nameplates disabled after an error: " + e.Message);
                _hudTimer = float.MaxValue;
            }
        }

        private static void UpdateNameplates()
        {
            EnemyHud hud = EnemyHud.instance;
            if (hud == null)
            {
                return;
            }
            if (!_hudInit)
            {
                // resolved once — six reflections a second is waste, and the game's HudData
                // class is internal, so the inner type is found by name
                _hudInit = true;
                _hudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
                Type dataType = AccessTools.Inner(typeof(EnemyHud), "HudData");
                if (dataType != null)
                {
                    _hudCharacter = AccessTools.Field(dataType, "m_character");
                    _hudName = AccessTools.Field(dataType, "m_name");
                }
            }
            if (_hudsField == null || _hudCharacter == null || _hudName == null)
            {
                return;
            }
            object raw = _hudsField.GetValue(hud);
            // m_huds is expected to be a dictionary whose values are the game's HudData objects.
            if (!(raw is System.Collections.IDictionary huds))
            {
                return;
            }
            foreach (object data in huds.Values)
            {
                // Nameplates of creatures and other non-player characters are skipped.
                Player player = _hudCharacter.GetValue(data) as Player;
                if (player == null)
                {
                    continue;
                }
                TMPro.TMP_Text name = _hudName.GetValue(data) as TMPro.TMP_Text;
                if (name == null)
                {
                    continue;
                }
                // g is null when nameplate emblems are off or the player has no guild, and
                // SetGuildLine then hides the line.
                GuildInfo g = Plugin.ShowNameplateEmblems.Value ? GuildClient.GuildOfPlayer(player.GetPlayerID()) : null;
                string text = player.GetPlayerName();
                // The name is written only when it differs, so an unchanged plate gets no text
                // assignment on each pass.
                if (name.text != text)
                {
                    name.text = text;
                }
                SetGuildLine(name, g);
            }
        }

        /// <summary>The emblem icon trimmed to its visible pixels (plus a small margin), cached per prefab.</summary>
        public static Sprite CroppedEmblem(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return null;
            }
            Sprite result;
            // Results are cached per prefab, including null and uncropped sprites, so a failed
            // crop is not retried.
            if (Cropped.TryGetValue(prefab, out result))
            {
                return result;
            }

            const int size = 128;
            Sprite original = EmblemSprite(prefab);
            result = original;
            try
            {
                // ReadSprite's pixels are indexed below as row * 128 + column.
                Color[] pixels = original != null ? BannerModel.ReadSprite(original, size) : null;
                if (pixels != null)
                {
                    int minX = size, minY = size, maxX = -1, maxY = -1;
                    for (int row = 0; row < size; row++)
                    {
                        for (int col = 0; col < size; col++)
                        {
                            // Pixels with alpha at or below 0.08 count as empty when finding the
                            // visible bounds.
                            if (pixels[row * size + col].a <= 0.08f)
                            {
                                continue;
                            }
                            minX = Math.Min(minX, col);
                            minY = Math.Min(minY, row);
                            maxX = Math.Max(maxX, col);
                            maxY = Math.Max(maxY, row);
                        }
                    }

                    // A fully transparent icon leaves maxX below minX, and the result stays the
                    // original sprite.
                    if (maxX >= minX && maxY >= minY)
                    {
                        // The square covers the larger side of the bounds plus 4 px, centred on
                        // them: columns 30..89 and rows 40..79 give side 64 and centre (59,59),
                        // copying source pixels 27..90 on both axes.
                        int side = Math.Max(maxX - minX + 1, maxY - minY + 1) + 4;
                        int centerX = (minX + maxX) / 2;
                        int centerY = (minY + maxY) / 2;
                        Color[] square = new Color[side * side];
                        for (int row = 0; row < side; row++)
                        {
                            for (int col = 0; col < side; col++)
                            {
                                int srcX = centerX - side / 2 + col;
                                int srcY = centerY - side / 2 + row;
                                // Parts of the square outside the 128×128 source are filled with
                                // transparent pixels.
                                bool inside = srcX >= 0 && srcY >= 0 && srcX < size && srcY < size;
                                square[row * side + col] = inside ? pixels[srcY * size + srcX] : new Color(0f, 0f, 0f, 0f);
                            }
                        }

                        Texture2D texture = new Texture2D(side, side, TextureFormat.RGBA32, false);
                        texture.SetPixels(square);
                        // The second argument makes the texture non-readable after upload, which
                        // frees its CPU-side copy.
                        texture.Apply(false, true);
                        texture.wrapMode = TextureWrapMode.Clamp;
                        result = Sprite.Create(texture, new Rect(0f, 0f, side, side), new Vector2(0.5f, 0.5f), 100f);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Emblem crop failed for " + prefab + ": " + e.Message);
            }
            Cropped[prefab] = result;
            return result;
        }

        /// <summary>Shows the guild's name in its colour above the player's name, with the emblem to its left.</summary>
        private static void SetGuildLine(TMPro.TMP_Text name, GuildInfo g)
        {
            // Transform.Find looks only at direct children, so this removes an emblem sitting
            // directly under the name and never the one nested under the line.
            Transform stale = name.transform.Find(EmblemChild);
            if (stale != null)
            {
                UnityEngine.Object.Destroy(stale.gameObject);
            }

            Transform line = name.transform.Find(LineChild);
            if (g == null)
            {
                // With no guild the line is hidden rather than destroyed, so it is reused when the
                // player has a guild again.
                if (line != null)
                {
                    line.gameObject.SetActive(false);
                }
                return;
            }

            TMPro.TextMeshProUGUI label;
            Image icon;
            if (line == null)
            {
                // Built once per plate, taking the name's layer, font and material so it renders
                // with the nameplate.
                GameObject lineObject = new GameObject(LineChild, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
                lineObject.layer = name.gameObject.layer;
                lineObject.transform.SetParent(name.transform, false);
                label = lineObject.GetComponent<TMPro.TextMeshProUGUI>();
                label.font = name.font;
                label.fontSharedMaterial = name.fontSharedMaterial;
                label.alignment = TMPro.TextAlignmentOptions.Center;
                label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                label.overflowMode = TMPro.TextOverflowModes.Overflow;
                label.raycastTarget = false;
                label.richText = true;

                GameObject iconObject = new GameObject(EmblemChild, typeof(RectTransform), typeof(Image));
                iconObject.layer = lineObject.layer;
                iconObject.transform.SetParent(lineObject.transform, false);
                icon = iconObject.GetComponent<Image>();
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                line = lineObject.transform;
            }
            else
            {
                label = line.GetComponent<TMPro.TextMeshProUGUI>();
                // Depends on the emblem child made together with the line.
                icon = line.Find(EmblemChild).GetComponent<Image>();
            }

            line.gameObject.SetActive(true);
            label.fontSize = name.fontSize * 0.95f;
            label.color = g.Color;
            if (label.text != g.Name)
            {
                label.text = g.Name;
            }

            RectTransform nameRect = (RectTransform)name.transform;
            RectTransform lineRect = (RectTransform)line;
            // The line is as wide as the guild name's preferred width, but never narrower than 10.
            Vector2 preferred = label.GetPreferredValues(g.Name);
            float lineHeight = label.fontSize;
            lineRect.anchorMin = lineRect.anchorMax = new Vector2(0.5f, 0.5f);
            lineRect.pivot = new Vector2(0.5f, 0.5f);
            lineRect.sizeDelta = new Vector2(Mathf.Max(10f, preferred.x), lineHeight);

            // Offset from the name rect's pivot to its centre: pivot y 0 and height 40 give 20.
            float nameCenterY = (0.5f - nameRect.pivot.y) * nameRect.rect.height;
            Bounds bounds = name.textBounds;
            // Uses the top of the rendered text, or the centre plus half the font size when the
            // text has no bounds yet.
            float nameTop = bounds.size.y > 0.01f ? bounds.max.y : nameCenterY + name.fontSize * 0.5f;
            float iconSize = lineHeight * 1.05f;
            Sprite sprite = CroppedEmblem(g.Emblem);
            icon.sprite = sprite;
            icon.enabled = sprite != null;

            // Shift the line right by half the icon so name and icon together stay centred.
            float shift = sprite != null ? (iconSize + 2f) / 2f : 0f;
            // Centres the line half a line plus 1 px above the name's top, measured from the
            // name's centre where the line is anchored; with font size 20 the line is 19 high and
            // the shift is about 11.
            lineRect.anchoredPosition = new Vector2(shift, nameTop + lineHeight * 0.5f + 1f - nameCenterY);

            RectTransform iconRect = (RectTransform)icon.transform;
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
            // Anchored to the line's left edge with a right pivot and a 2 px gap, so the icon sits
            // just left of the guild name.
            iconRect.pivot = new Vector2(1f, 0.5f);
            iconRect.sizeDelta = new Vector2(iconSize, iconSize);
            iconRect.anchoredPosition = new Vector2(-2f, 0f);
        }

        /// <summary>
        /// InAsset names the emblems that have glyphs in the current asset, and Cropped caches
        /// CroppedEmblem results per prefab and is never cleared.
        /// </summary>
        private static readonly HashSet<string> InAsset = new HashSet<string>();
        private static readonly Dictionary<string, Sprite> Cropped = new Dictionary<string, Sprite>();
    }
}
