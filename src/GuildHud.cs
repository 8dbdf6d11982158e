/*
 * Keeps a small guild status strip at the bottom centre of the game HUD, refreshed twice a second
 * from the client's cached guild info. Update drains a timer and calls Refresh. Refresh decides
 * whether the bar should show. It rebuilds the object tree through Build when none exists or the
 * HUD instance has changed, then writes emblem, tag, level, member counts and XP progress into the
 * cached widget fields. Build lays out children with Img and Txt by bottom-left pixel offsets
 * inside a 420 by 30 strip. Reset destroys the tree so that the next visible Refresh builds it
 * again.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Guilds
{
    /// <summary>
    /// A self-contained guild bar that attaches to the existing HUD. It
    /// creates its own canvas object each rebuild instead of relying on an
    /// inspector-assigned prefab.
    ///
    /// Layout: emblem | [TAG] Level 12 | <xp bar with text> | 14 online.
    /// Guarded by a full try/catch so a failure hides the bar instead of
    /// breaking the HUD's every-frame update.
    /// </summary>
    internal static class GuildHud
    {
        private const float Width = 420f;
        private const float Height = 30f;
        private static GameObject _root;
        private static Image _emblem;
        private static Text _left;
        private static Text _right;
        private static Text _xpText;
        private static RectTransform _fill;
        private static Image _fillImg;
        /// <summary>
        /// Instance id of the Hud the bar was last built under; -1 means nothing has been built, so
        /// any real id forces a build.
        /// </summary>
        private static int _builtFor = -1;
        /// <summary>
        /// Starts at zero, so the first Update refreshes at once.
        /// </summary>
        private static float _timer;

        /// <summary>0.5s cadence; every step guarded.</summary>
        public static void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = 0.5f;
            try { Refresh(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Guild HUD disabled after an error: " + e.Message);
                // A timer of float.MaxValue never drains to zero, so after one failure the bar
                // is hidden and Refresh is not retried until the timer is set again.
                if (_root != null) _root.SetActive(false);
                _timer = float.MaxValue;
            }
        }

        private static void Refresh()
        {
            var hud = Hud.instance;
            GuildInfo g = GuildClient.MyGuild;

            // Any missing piece only deactivates the bar rather than destroying it, so the same
            // objects are reused when every condition holds again.
            bool wanted = Plugin.ShowGuildHud.Value && hud != null
                          && hud.m_rootObject != null
                          && Player.m_localPlayer != null
                          && g != null;

            if (!wanted)
            {
                if (_root != null) _root.SetActive(false);
                return;
            }

            // Unity's == also treats a destroyed object as null, so a bar lost with its old parent
            // is rebuilt, as is one under a different Hud instance.
            if (_root == null || _builtFor != hud.GetInstanceID()) Build(hud);
            _root.SetActive(true);

            var rt = (RectTransform)_root.transform;
            // Reapplied on every refresh so a changed offset setting moves the bar without a
            // rebuild.
            rt.anchoredPosition = new Vector2(0, Plugin.GuildHudOffsetY.Value);

            Sprite em = Visuals.EmblemSprite(g.Emblem);
            _emblem.sprite = em;
            // Hiding the Image when there is no sprite stops it drawing as a plain white square.
            _emblem.enabled = em != null;

            _left.text = "<color=#" + g.ColorHex + ">[" + g.Tag + "]</color> " + Loc.T("hud_level", g.Level);
            _right.text = Loc.T("hud_online", g.OnlineCount, g.MemberCount);

            // Example: XpInto 300 and XpNeed 1200 give 0.25, so the fill's right anchor sits a
            // quarter of the way across the bar. XpNeed of zero or less shows a full bar and the
            // max-level text.
            float p = g.XpNeed > 0 ? Mathf.Clamp01((float)g.XpInto / g.XpNeed) : 1f;
            _fill.anchorMax = new Vector2(p, 1f);
            _fillImg.color = new Color(g.Color.r, g.Color.g, g.Color.b, 0.9f);
            _xpText.text = g.XpNeed > 0 ? g.XpInto + " / " + g.XpNeed + " " + Loc.T("xp") : Loc.T("max_level");
        }

        /// <summary>Built by hand, with text from the Jotunn text builder.</summary>
        private static void Build(Hud hud)
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _builtFor = hud.GetInstanceID();

            // The Image on the root itself is the translucent black background of the strip.
            _root = new GameObject("Guilds_Hud", typeof(RectTransform), typeof(Image));
            _root.layer = hud.m_rootObject.layer;
            _root.transform.SetParent(hud.m_rootObject.transform, false);
            var rt = (RectTransform)_root.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(Width, Height);
            var bg = _root.GetComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.5f);
            bg.raycastTarget = false;

            // Sigil
            _emblem = Img(_root.transform, 4, 3, 24, 24, Color.white);
            _emblem.preserveAspect = true;

            // [TAG] Level n
            _left = Txt(_root.transform, 32, 0, 120, Height, TextAnchor.MiddleLeft);

            // XP bar
            var bar = Img(_root.transform, 156, 9, 170, 12, new Color(0.18f, 0.13f, 0.08f, 0.95f));
            var fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(bar.transform, false);
            _fill = (RectTransform)fillGo.transform;
            _fill.anchorMin = Vector2.zero;
            // Placeholder width only; Refresh sets the real fraction before the bar is seen.
            _fill.anchorMax = new Vector2(0.5f, 1f);
            // Offsets of one pixel inset the fill inside the dark bar, leaving a thin border.
            _fill.offsetMin = new Vector2(1, 1);
            _fill.offsetMax = new Vector2(-1, -1);
            _fillImg = fillGo.GetComponent<Image>();
            _fillImg.raycastTarget = false;
            // The bar sits 9 px up a 30 px strip, so y = -9 with a height of 30 gives the text the
            // same vertical span as the whole strip. It is centred over the 12 px bar.
            _xpText = Txt(bar.transform, 0, -9, 170, Height, TextAnchor.MiddleCenter);
            _xpText.fontSize = 11;

            // online count
            _right = Txt(_root.transform, 330, 0, 86, Height, TextAnchor.MiddleRight);
        }

        /// <summary>Plain image with a bottom-left anchor and explicit size.</summary>
        private static Image Img(Transform parent, float x, float y, float w, float h, Color c)
        {
            var go = new GameObject("Img", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0, 0);
            rt.pivot = new Vector2(0, 0);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            var img = go.GetComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Text from the Jotunn builder, placed by explicit
        /// position and size.</summary>
        private static Text Txt(Transform parent, float x, float y, float w, float h, TextAnchor align)
        {
            // Zero anchors make the later anchoredPosition relative to the parent's bottom-left
            // corner, like Img.
            var go = Jotunn.Managers.GUIManager.Instance.CreateText("", parent,
                new Vector2(0, 0), new Vector2(0, 0), Vector2.zero,
                Jotunn.Managers.GUIManager.Instance.AveriaSerifBold, 14,
                Jotunn.Managers.GUIManager.Instance.ValheimBeige,
                true, new Color(0f, 0f, 0f, 0.9f),
                w, h, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0, 0);                 // bottom-left
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            var t = go.GetComponent<Text>();
            t.alignment = align;
            t.supportRichText = true;
            t.raycastTarget = false;
            // Overflow lets longer text run past its width instead of wrapping onto a second line.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            return t;
        }

        /// <summary>
        /// Does not touch the timer, so after a failure it does not bring the bar back by itself.
        /// </summary>
        public static void Reset()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _builtFor = -1;
        }
    }
}
