/*
 * Builds and runs the guild window: a wood panel with a tab bar, a scrolling list on the left and
 * a detail pane on the right, all made once by Build and afterwards only shown, hidden and
 * refilled. Each redraw takes two paths: RebuildList clears the rows and asks the current tab's
 * List method to add new ones, and ShowDetail empties a wanted-panel set, lets the tab's Detail
 * method fill the card and Show the panels it uses, then ApplyPanels switches every other panel
 * off. The selection is held as a string key plus a payload, so it survives a list rebuild
 * whenever a row with the same key comes back. Changes from GuildClient arrive through
 * OnDataChanged, OnRosterChanged and OnInventoryChanged, while Update polls the inventory, the
 * busy flag and timed state such as the status line and armed confirmations. Every action calls
 * GuildClient, which returns an error text or null, and Report shows the error and redraws the
 * detail pane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Managers;

namespace Guilds
{
    // The guild window, built from Jotunn's Valheim-styled widgets so it looks
    // like the rest of the game instead of a mod window.
    internal static class GuildUI
    {
        /// <summary>
        /// The order here is not the order on screen: VisibleTabs decides which tabs appear and in
        /// what order, and _wantTab stores a tab as its int value so that -1 can mean none.
        /// </summary>
        private enum Tab { Overview, Members, Vault, Ranks, Log, Browse, Invites, Create, Banner, Achievements, Diplomacy }
        /// <summary>
        /// Vault and Materials are the gear and non-gear halves of the same guild vault, Inventory
        /// lists the player's own storable items, and Coins shows the treasury with its coin log;
        /// ListVault's default branch handles Coins.
        /// </summary>
        private enum VaultMode { Vault, Inventory, Coins, Materials }

        /// <summary>
        /// Window size in canvas units. The tab bar, status line and title emblem are laid out from
        /// W; for example, each tab slot is (1100 − 2 × 30) / tab count wide.
        /// </summary>
        private const float W = 1100f;
        private const float H = 680f;
        /// <summary>
        /// Left list area. Pages with a toolbar push the list down by ToolH and shorten it by the
        /// same amount, so the list then starts at 192 and is 458 tall.
        /// </summary>
        private const float ListX = 30f;
        private const float ListY = 150f;
        private const float ListW = 600f;
        private const float ListH = 500f;
        private const float ToolH = 42f;
        /// <summary>
        /// The detail pane sits right of the list: 30 + 600 ends at 630, leaving 15 units before
        /// 645, and 645 + 425 ends 30 short of the 1100 wide window, matching the left margin.
        /// </summary>
        private const float DetX = 645f;
        private const float DetW = 425f;

        /// <summary>
        /// The Valheim palette is read from Jotunn's GUIManager on every use rather than cached.
        /// </summary>
        private static Color Beige { get { return GUIManager.Instance.ValheimBeige; } }
        private static Color Orange { get { return GUIManager.Instance.ValheimOrange; } }
        private static Color Yellow { get { return GUIManager.Instance.ValheimYellow; } }

        /// <summary>
        /// True between Open and Close; Update and the three change handlers return at once while
        /// it is false.
        /// </summary>
        public static bool IsOpen;
        /// <summary>
        /// Time.frameCount of the latest Close, or -1 until the window has been closed once.
        /// </summary>
        public static int ClosedFrame = -1;
        private static GameObject _root;
        /// <summary>
        /// Browse is the page shown first, because it is visible both inside and outside a guild.
        /// </summary>
        private static Tab _tab = Tab.Browse;

        private static GameObject _tabBar;
        private static readonly List<KeyValuePair<Tab, Button>> _tabButtons = new List<KeyValuePair<Tab, Button>>();
        /// <summary>
        /// Membership the tab buttons were last made for: 1 in a guild, 0 outside one, -1 when none
        /// exist yet, which makes the first RefreshTabs build them.
        /// </summary>
        private static int _tabsFor = -1;
        private static Text _title;
        private static Text _coins;
        private static Text _status;
        private static Image _titleEmblem;
        /// <summary>
        /// Time.time after which Update blanks the status line; SetStatus sets it 8 seconds ahead.
        /// </summary>
        private static float _statusUntil;

        private static GameObject _scroll;
        private static RectTransform _content;
        private static Text _empty;
        private static Text _leftInfo;
        private static Image _detail;
        private static Text _placeholder;
        private static GameObject _card;
        private static Image _cIcon;
        private static Text _cName, _cSub, _cBody;

        /// <summary>
        /// Raised while code itself writes an input field, so the coin amount listener does not
        /// start a redraw in the middle of the redraw that is filling the field.
        /// </summary>
        private static bool _suppress;
        /// <summary>
        /// The last GuildClient.Busy value seen by Update; when it changes, the detail pane is
        /// redrawn so SetBtn can enable or disable buttons to match.
        /// </summary>
        private static bool _lastBusy;
        /// <summary>
        /// Key of what the detail fields were last filled from, such as "ov:" plus a guild id or
        /// "rank:2:Name". While it matches, redraws keep the player's unsaved edits instead of
        /// reloading server values; setting it to "" forces a refill on the next redraw.
        /// </summary>
        private static string _filledFor = "";
        /// <summary>
        /// Last fingerprint from InventoryHash; Update compares against it to notice inventory
        /// changes without an event.
        /// </summary>
        private static int _invHash;
        /// <summary>
        /// Seconds left until Update checks the inventory again; reset to 0.5 after each check.
        /// </summary>
        private static float _invCheck;
        /// <summary>
        /// Icon of the Coins item, taken from ObjectDB when the window is built. It stays null if
        /// ObjectDB or the prefab is missing at that moment, and every coin image then has no
        /// sprite.
        /// </summary>
        private static Sprite _coinSprite;

        // Two-step confirmation for buttons that delete things.
        private static string _confirmKey = "";
        /// <summary>
        /// Time.time until which a second click matching _confirmKey goes through; once it passes,
        /// Update clears the key and redraws so the button label returns to normal.
        /// </summary>
        private static float _confirmUntil;

        // List
        private class Row
        {
            /// <summary>
            /// The row's own background image, repainted by RefreshRowColors when the selection
            /// moves.
            /// </summary>
            public Image Bg;
            /// <summary>
            /// Identity used to find the selection again after the list is rebuilt, such as "m:"
            /// plus a player id or "v:" plus an index and a prefab name.
            /// </summary>
            public string Key;
            /// <summary>
            /// The object the detail pane reads. Its runtime type tells the Detail methods what was
            /// picked: GuildInfo, Invite, MemberView, ItemView, ItemData, a boxed int rank,
            /// UpgradeDef, AchievementDef or LogEntry.
            /// </summary>
            public object Payload;
        }
        /// <summary>
        /// Rows of the current list, in the order they were added; cleared together with the row
        /// objects by ClearRows.
        /// </summary>
        private static readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Key of the picked row, "" for none. RebuildList looks it up among the new rows and
        /// refreshes _sel from the match, or clears both when the key is gone.
        /// </summary>
        private static string _selKey = "";
        private static object _sel;
        /// <summary>
        /// RowHot marks rows that want attention, such as invites, applications, incoming offers
        /// and affordable upgrades; RowSel marks the picked row; RowBase is every other row.
        /// </summary>
        private static readonly Color RowBase = new Color(0.32f, 0.22f, 0.12f, 0.55f);
        private static readonly Color RowSel = new Color(0.95f, 0.62f, 0.2f, 0.6f);
        private static readonly Color RowHot = new Color(0.45f, 0.3f, 0.1f, 0.75f);
        private static readonly Color PanelDark = new Color(0f, 0f, 0f, 0.38f);
        private static readonly Color Grey = new Color(0.75f, 0.72f, 0.66f, 1f);
        private static readonly Color Bad = new Color(1f, 0.45f, 0.38f, 1f);
        private static readonly Color Good = new Color(0.55f, 0.9f, 0.45f, 1f);
        /// <summary>
        /// Tab requested by the Open helpers. RefreshTabs switches to it once it is among the
        /// visible tabs and then resets it to -1; if it is not visible it stays pending.
        /// </summary>
        private static int _wantTab = -1;
        /// <summary>
        /// Set only by OpenBanner and cleared by Close. DetailUpgrade needs it when the server
        /// allows upgrades to be bought only at the banner.
        /// </summary>
        public static bool FromBanner;
        private static GameObject _leftInfoBg;

        private static GameObject _gDiplo;
        private static Button _dMain, _dSecond;
        /// <summary>
        /// The operation each diplomacy button runs. SetDiplo stores it while the detail is drawn,
        /// and the click lambdas read the field when clicked, so a button always does what its
        /// current label says.
        /// </summary>
        private static DiploOp _dMainOp, _dSecondOp;

        /// <summary>
        /// Current vault page. LayoutForTab resets it to Vault whenever another tab becomes
        /// current, so the vault opens on gear unless a caller asks otherwise.
        /// </summary>
        private static VaultMode _vaultMode = VaultMode.Vault;

        /// <summary>
        /// Fixed order of the sixteen permissions used by the rank toggles, the permission count in
        /// the rank list and OnRankSave. _rToggles[i] belongs to PermOrder[i], so the two arrays
        /// must keep the same length.
        /// </summary>
        private static readonly Perm[] PermOrder = {
            Perm.Invite, Perm.Kick, Perm.Promote, Perm.EditInfo, Perm.ManageRanks,
            Perm.ViewLog, Perm.VaultDeposit, Perm.VaultItems, Perm.VaultCoins, Perm.WardAccess,
            Perm.BindWard, Perm.Chat, Perm.Banner, Perm.MapPins, Perm.Buildings, Perm.Diplomacy
        };

        // Toolbars
        private static GameObject _tbMembers, _tbVault, _tbRanks;
        private static InputField _inviteName, _newRankName;
        private static Button _inviteBtn, _addRankBtn;
        private static Button _vmVault, _vmMat, _vmInv, _vmCoins;

        /// <summary>
        /// Panels inside the detail pane. After each ShowDetail only the ones a Detail method
        /// passed to Show are active.
        /// </summary>
        private static GameObject _gBrowse, _gInvite, _gCreate, _gOverview, _gMember, _gItem, _gCoins, _gRank;
        private static Button _bApply;
        private static Button _iAccept, _iDecline;
        private static InputField _crName, _crTag;
        private static Image _crSwatch, _crEmblem, _crPrevEmblem;
        private static Text _crEmblemName, _crPreview, _crCost;
        private static Button _crButton;
        /// <summary>
        /// Indexes into Palette.Colors and GuildClient.Emblems for the create form. They are
        /// clamped wherever they are read, because the emblem list can change between redraws.
        /// </summary>
        private static int _crColor, _crEmb;
        private static InputField _ovMotd, _ovDesc, _ovName, _ovTag;
        private static Image _ovSwatch, _ovEmblem;
        private static Text _ovEmblemName, _ovNote;
        private static Button _ovSave, _ovLeave, _ovColL, _ovColR, _ovEmbL, _ovEmbR;
        /// <summary>
        /// Same indexes for the overview settings, loaded from the guild's current colour and
        /// emblem when the fields are filled.
        /// </summary>
        private static int _ovColor, _ovEmb;
        private static Button _mPromote, _mDemote, _mKick, _mLeader, _mAccept, _mDecline;
        private static InputField _qty, _coinAmount;
        private static Text _itTotal;
        private static Button _itAction;
        private static Button _cDeposit, _cWithdraw, _cFromBank, _cToBank, _cDonate;
        private static InputField _rName, _rLimit;
        /// <summary>
        /// One toggle per PermOrder entry, filled by BuildPanels in the same order.
        /// </summary>
        private static readonly Toggle[] _rToggles = new Toggle[16];
        private static Text _rTitle, _rInfo;
        private static Button _rSave, _rUp, _rDown, _rRemove;
        /// <summary>
        /// Panels asked for during the current ShowDetail; emptied by HidePanels at its start and
        /// applied by ApplyPanels at its end.
        /// </summary>
        private static readonly HashSet<GameObject> _want = new HashSet<GameObject>();

        private static GameObject _gUpgrade;
        private static Text _uCost;
        private static Button _uBuy;

        // ------------------------------------------------------------ open/close

        public static void Open()
        {
            // Without Jotunn's front canvas there is nothing to attach the window to, so the call
            // does nothing and IsOpen stays false.
            if (GUIManager.CustomGUIFront == null) return;
            try
            {
                // The window is built only once and then reused; Rebuild is the way to make it
                // again.
                if (_root == null) Build();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not build the guild window: " + e);
                // A half-built window is destroyed and _root reset, so the next Open builds from
                // scratch instead of showing a window with missing panels.
                if (_root != null) UnityEngine.Object.Destroy(_root);
                _root = null;
                return;
            }
            _root.SetActive(true);
            IsOpen = true;
            // Game input is blocked while the window is open; Close releases it only when IsOpen
            // was true, so block and release stay paired.
            GUIManager.BlockInput(true);
            // Until the first data arrives, the status line says the client is connecting; the
            // message fades after 8 seconds like any other status.
            if (!GuildClient.HasData) SetStatus(Loc.T("connecting"), true);
            // Forced, so the tab buttons are checked, a pending _wantTab is applied and the page
            // is drawn afresh with no selection.
            RefreshTabs(true);
            // Fresh data and roster are asked for on every open; the window is already drawn from
            // whatever GuildClient holds now.
            GuildClient.RequestData();
            GuildClient.RequestRoster();
        }

        // Let another part of the game (the banner) open us straight onto a page.
        public static void OpenBanner()
        {
            // Both fields are set so that either path, RefreshTabs inside Open or SwitchTab when
            // already open, lands on the Banner tab if it is visible.
            _tab = Tab.Banner;
            _wantTab = (int)Tab.Banner;
            if (!IsOpen) Open(); else SwitchTab(Tab.Banner);
            // Set after the page has been drawn, so ShowDetail runs once more to redraw the
            // upgrade button, whose state depends on this flag.
            FromBanner = true;
            ShowDetail();
        }

        public static void OpenVault(bool gear)
        {
            _tab = Tab.Vault;
            _wantTab = (int)Tab.Vault;
            // Set before opening because the redraws inside Open already read it; LayoutForTab
            // keeps the mode only while the Vault tab is current.
            _vaultMode = gear ? VaultMode.Vault : VaultMode.Materials;
            if (!IsOpen) Open(); else SwitchTab(Tab.Vault);
            // Applied again afterwards so the list and detail are rebuilt for the requested mode
            // with nothing selected.
            SetVaultMode(gear ? VaultMode.Vault : VaultMode.Materials);
        }

        // Open straight onto the guild's own page.
        public static void OpenOverview()
        {
            // Same pattern as OpenBanner without the banner flag: the tab is remembered first,
            // then the window is opened or switched.
            _tab = Tab.Overview;
            _wantTab = (int)Tab.Overview;
            if (!IsOpen) Open();
            else SwitchTab(Tab.Overview);
        }

        public static void Close()
        {
            if (_root != null) _root.SetActive(false);
            // Releasing input only when the window was open keeps a second Close from freeing
            // input this window never blocked.
            if (IsOpen) GUIManager.BlockInput(false);
            IsOpen = false;
            // Leaving the window forgets that it came from the banner, so a later plain Open
            // cannot buy upgrades where only the banner may.
            FromBanner = false;
            ClosedFrame = Time.frameCount;
        }

        // Throws the whole window away, panels and all, and builds it again if it was open.
        public static void Rebuild()
        {
            // The open state is remembered first because Close clears IsOpen.
            bool open = IsOpen;
            if (open) Close();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            // Rows and tab buttons were children of _root and are gone with it, so their lists are
            // emptied; _tabsFor -1 and an empty _filledFor make the next Open rebuild the tabs and
            // refill every field.
            _rows.Clear();
            _tabButtons.Clear();
            _tabsFor = -1;
            _filledFor = "";
            if (open) Open();
        }

        // True while a field of our window owns the keyboard.
        public static bool IsTyping
        {
            get
            {
                var es = EventSystem.current;
                if (es == null || es.currentSelectedGameObject == null) return false;
                // Only a legacy InputField that currently has keyboard focus counts; a selected
                // button, toggle or TMP field returns false.
                var f = es.currentSelectedGameObject.GetComponent<InputField>();
                return f != null && f.isFocused;
            }
        }

        public static void Update()
        {
            // Nothing to update before the window exists or while it is closed.
            if (!IsOpen || _root == null) return;

            // Coins in the inventory, and in the bank if there is one.
            string line = Loc.T("hdr_inventory") + ": <color=#FFD27A>" + GuildClient.CountCoins() + "</color>";
            // The bank line appears only while the market is available; both counts are rewritten
            // every frame.
            if (GuildClient.MarketAvailable) line += "\n" + Loc.T("hdr_bank") + ": <color=#FFD27A>" + GuildClient.BankBalance + "</color>";
            _coins.text = line;

            // Clears the status line once its 8 seconds are up; an empty line is left alone.
            if (_status.text.Length > 0 && Time.time > _statusUntil) _status.text = "";

            // Let an unanswered confirmation lapse, so the next click starts over.
            if (_confirmKey.Length > 0 && Time.time > _confirmUntil)
            {
                _confirmKey = "";
                ShowDetail();
            }

            // A few times a second — if the inventory changed we redraw the list and the details.
            _invCheck -= Time.deltaTime;
            // Counting down by frame time, the inventory is checked every half second; only a
            // different fingerprint triggers a redraw, so an unchanged inventory costs one hash
            // per check.
            if (_invCheck <= 0f)
            {
                _invCheck = 0.5f;
                int h = InventoryHash();
                if (h != _invHash)
                {
                    _invHash = h;
                    // Only the Inventory vault page lists the player's own items, so only it needs
                    // a new list; the detail pane is redrawn on any tab because coin counts and
                    // button states depend on the inventory.
                    if (_tab == Tab.Vault && _vaultMode == VaultMode.Inventory) RebuildList();
                    ShowDetail();
                }
            }

            // A change of GuildClient.Busy in either direction redraws the detail, so SetBtn can
            // disable buttons while a request is running and enable them afterwards.
            if (GuildClient.Busy != _lastBusy)
            {
                _lastBusy = GuildClient.Busy;
                ShowDetail();
            }
        }

        public static void SetStatus(string text, bool ok)
        {
            // Does nothing before the window has been built.
            if (_status == null) return;
            _status.text = text;
            // ok picks the yellow colour and an error the red one; the text stays for 8 seconds
            // unless a later message replaces it.
            _status.color = ok ? Yellow : Bad;
            _statusUntil = Time.time + 8f;
        }

        public static void OnDataChanged()
        {
            if (!IsOpen || _root == null) return;
            // Not forced: the tab buttons are remade only when guild membership changed; otherwise
            // the current page is refreshed in place and its selection kept.
            RefreshTabs(false);
        }

        public static void OnRosterChanged()
        {
            if (!IsOpen || _root == null) return;
            UpdateHeader();
            // Only tabs whose lists show guild-wide data are rebuilt; the others keep their rows
            // and only get the header and detail redrawn.
            if (_tab == Tab.Browse || _tab == Tab.Invites || _tab == Tab.Create || _tab == Tab.Diplomacy)
                RebuildList();
            ShowDetail();
        }

        public static void OnInventoryChanged()
        {
            if (!IsOpen || _root == null) return;
            // Storing the new fingerprint keeps Update's next check from redrawing the same change
            // a second time.
            _invHash = InventoryHash();
            if (_tab == Tab.Vault) RebuildList();
            ShowDetail();
        }

        // A cheap fingerprint of the inventory, to notice when it changes.
        private static int InventoryHash()
        {
            Player p = Player.m_localPlayer;
            // Without a local player there is no inventory, so the fingerprint is 0.
            if (p == null) return 0;
            // Each item folds its stack, grid position and equip flag into the running value, so
            // order matters. For example, one unequipped stack of 5 at slot (2, 1) gives 17 × 31 +
            // 35 + 262 + 1031 = 1855.
            int h = 17;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                h = h * 31 + it.m_stack * 7 + it.m_gridPos.x * 131 + it.m_gridPos.y * 1031 + (it.m_equipped ? 1 : 0);
            return h;
        }

        // The first click arms the button, a second one within four seconds goes through.
        private static bool Confirm(string key)
        {
            // The key names both the action and its target, such as "kick:" plus a player id, so
            // arming one button never confirms another.
            if (_confirmKey == key && Time.time <= _confirmUntil)
            {
                _confirmKey = "";
                return true;
            }
            // Any other click arms this key, replacing whatever was armed before, and starts a new
            // 4 second window.
            _confirmKey = key;
            _confirmUntil = Time.time + 4f;
            // Redrawing lets ConfirmLabel swap the armed button's text to the confirm label.
            ShowDetail();
            return false;
        }

        private static string ConfirmLabel(string key, string label)
        {
            // Only the button whose key is armed changes its text; every other button keeps its
            // normal label.
            return _confirmKey == key ? Loc.T("btn_confirm") : label;
        }

        // -------------------------------------------------------------- building

        private static void Build()
        {
            // The coin icon is fetched once here; it is used in the header, in coin rows and on
            // the coins panel.
            var itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (itemPrefab != null) _coinSprite = itemPrefab.GetComponent<ItemDrop>().m_itemData.GetIcon();

            // The wood panel is centred on Jotunn's front canvas at W by H; every other element is
            // placed from its top-left corner.
            _root = GUIManager.Instance.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                W, H, true);
            _root.name = "Guilds_Panel";
            Transform t = _root.transform;

            // The title emblem starts at x 0 and is moved beside the title by UpdateHeader once a
            // guild name is known.
            _titleEmblem = Img(t, "TitleEmblem", 0f, 20f, 44f, 44f, Color.white);
            _titleEmblem.preserveAspect = true;
            _title = Txt(t, Loc.T("title"), 38, Orange, GUIManager.Instance.NorseBold, TextAnchor.MiddleCenter);
            // The title spans x 160 to 940, so it is centred on x 550, half of W, which
            // UpdateHeader relies on when placing the emblem.
            Place(_title.gameObject, 160f, 14f, 780f, 56f);

            var coinsIcon = Img(t, "CoinsIcon", 800f, 30f, 30f, 30f, Color.white);
            coinsIcon.sprite = _coinSprite;
            coinsIcon.preserveAspect = true;
            _coins = Txt(t, "", 15, Beige, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            Place(_coins.gameObject, 836f, 20f, 190f, 50f);

            var close = Btn(t, "X", 1034f, 24f, 40f, 40f, Close);
            // The label is set again through SetBtnText, which reaches either a legacy Text or a
            // TMP label, whichever the button was built with.
            SetBtnText(close, "X");

            BuildDiscordLink(t);

            // The tab bar is empty here; RefreshTabs fills it with buttons once the membership is
            // known.
            _tabBar = Group(t, "Tabs", ListX, 74f, W - 2 * ListX, 40f);

            _status = Txt(t, "", 16, Yellow, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
            Place(_status.gameObject, ListX + 4f, 118f, W - 2 * ListX - 8f, 28f);
            // The status line ignores raycasts, so it never blocks clicks on what lies under it.
            _status.raycastTarget = false;

            BuildToolbars(t);

            _scroll = GUIManager.Instance.CreateScrollView(t, false, true, 8f, 10f,
                GUIManager.Instance.ValheimScrollbarHandleColorBlock,
                new Color(0.1568628f, 0.1019608f, 0.0627451f, 1f), ListW, ListH);
            _scroll.name = "Guilds_List";
            Place(_scroll, ListX, ListY, ListW, ListH);
            var sr = _scroll.GetComponent<ScrollRect>();
            // The ScrollRect may sit on a child of the returned object, so the child tree is
            // searched when the root has none.
            if (sr == null) sr = _scroll.GetComponentInChildren<ScrollRect>(true);
            sr.scrollSensitivity = 40f;
            sr.horizontal = false;
            // The content is anchored to the top edge and stretches across the width, with its
            // pivot at the top, so new rows extend it downward and scrolling starts at the first
            // row.
            _content = sr.content;
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = new Vector2(0f, 0f);

            // Rows take their width from the list and their height from their own LayoutElement,
            // 56 units, and are stacked 4 units apart.
            var layout = _content.GetComponent<VerticalLayoutGroup>();
            if (layout == null) layout = _content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(6, 6, 6, 6);
            layout.spacing = 4f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            // Vertical preferred-size fitting makes the content as tall as its rows, which is what
            // lets the scroll view scroll; width is left to the anchors.
            var fit = _content.GetComponent<ContentSizeFitter>();
            if (fit == null) fit = _content.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The empty-list message floats over the middle of the list area and is switched on by
            // RebuildList only when there is a message and the list is visible.
            _empty = Txt(t, "", 18, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleCenter);
            Place(_empty.gameObject, ListX + 30f, ListY + 170f, ListW - 60f, 140f);
            _empty.raycastTarget = false;

            // A dark backing for the pages that show text on the left instead of a list.
            var leftBg = Img(t, "LeftInfoBg", ListX, ListY, ListW, ListH, PanelDark);
            // The overview and create texts can be long, so they shrink down to size 12 before
            // anything is cut off.
            _leftInfo = Txt(leftBg.transform, "", 17, Beige, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            Place(_leftInfo.gameObject, 22f, 18f, ListW - 44f, ListH - 36f);
            _leftInfo.resizeTextForBestFit = true;
            _leftInfo.resizeTextMinSize = 12;
            _leftInfo.resizeTextMaxSize = 17;
            _leftInfoBg = leftBg.gameObject;

            // The detail pane holds the placeholder, the card and every action panel; they are all
            // its children so they share its coordinates.
            _detail = Img(t, "Detail", DetX, ListY, DetW, ListH, PanelDark);
            Transform dt = _detail.transform;
            _placeholder = Txt(dt, Loc.T("pick"), 18, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleCenter);
            Place(_placeholder.gameObject, 20f, ListH / 2f - 80f, DetW - 40f, 120f);

            // The card occupies the top of the pane: icon, name, subtitle and a body that several
            // Detail methods resize after calling Card.
            _card = Group(dt, "Card", 0f, 0f, DetW, 260f);
            Transform ct = _card.transform;
            Img(ct, "IconBg", 12f, 12f, 68f, 68f, new Color(0f, 0f, 0f, 0.55f));
            _cIcon = Img(ct, "Icon", 16f, 16f, 60f, 60f, Color.white);
            _cIcon.preserveAspect = true;
            _cName = Txt(ct, "", 21, Orange, GUIManager.Instance.AveriaSerifBold, TextAnchor.UpperLeft);
            Place(_cName.gameObject, 90f, 12f, DetW - 100f, 46f);
            _cSub = Txt(ct, "", 15, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            Place(_cSub.gameObject, 90f, 58f, DetW - 100f, 24f);
            // The body shrinks its font between 15 and 10 to fit, and is placed from y 90 down to
            // 315.
            _cBody = Txt(ct, "", 15, Beige, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            _cBody.resizeTextForBestFit = true;
            _cBody.resizeTextMinSize = 10;
            _cBody.resizeTextMaxSize = 15;
            Place(_cBody.gameObject, 12f, 90f, DetW - 24f, 225f);

            BuildPanels(dt);

            // Built hidden; Open activates it.
            _root.SetActive(false);
        }

        // A small link to the community Discord in the corner of the window header:
        // the Discord mark and the community's name, with "Discord" beneath it.
        private static void BuildDiscordLink(Transform t)
        {
            // A plain GameObject with an Image and a Button rather than a Jotunn button, so it
            // shows no button frame around the icon and text.
            var go = new GameObject("DiscordLink", typeof(RectTransform), typeof(Image), typeof(Button));
            go.layer = (int)Layer.UI;
            go.transform.SetParent(t, false);
            Place(go, 28f, 26f, 150f, 34f);
            var bg = go.GetComponent<Image>();
            bg.color = new Color(0, 0, 0, 0.001f);      // clickable, but invisible
            var btn = go.GetComponent<Button>();
            btn.targetGraphic = bg;
            // No navigation, so keyboard or pad movement does not land on the link.
            btn.navigation = new Navigation { mode = Navigation.Mode.None };
            // Clicking opens Plugin.DiscordUrl through the platform's URL handler.
            btn.onClick.AddListener(() => Application.OpenURL(Plugin.DiscordUrl));

            // The Discord mark, from the embedded resources.
            var icon = Img(go.transform, "Icon", 0f, 2f, 30f, 30f, Color.white);
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            // When the embedded icon is missing, the icon image stays without a sprite and only
            // the text shows.
            byte[] png = BannerModel.Resource("discord_icon.png");
            if (png != null)
            {
                // The 2 by 2 size is only a start; LoadImage resizes the texture to the PNG's own
                // size, and the sprite is then cut from the full texture.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.LoadImage(png, false);
                icon.sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                                            new Vector2(0.5f, 0.5f), 100f);
            }

            var name = Txt(go.transform, "<b>Valteren</b>", 17, new Color(0.62f, 0.67f, 1f), GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            Place(name.gameObject, 36f, 0f, 112f, 34f);
            // The texts ignore raycasts so clicks on them reach the link's button.
            name.raycastTarget = false;
            var sub = Txt(go.transform, "Discord", 11, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            Place(sub.gameObject, 37f, 25f, 100f, 14f);
            sub.raycastTarget = false;
        }

        // -------------------------------------------------------------- tabs

        // What the player is allowed to see right now.
        private static List<Tab> VisibleTabs()
        {
            var tabs = new List<Tab>();
            // Members see nine tabs in this order, with Browse last so they can still look at
            // other guilds; outsiders see only Browse, Invites and Create.
            if (GuildClient.InGuild)
            {
                tabs.Add(Tab.Overview); tabs.Add(Tab.Members); tabs.Add(Tab.Vault);
                tabs.Add(Tab.Banner); tabs.Add(Tab.Achievements);
                tabs.Add(Tab.Diplomacy);
                tabs.Add(Tab.Ranks); tabs.Add(Tab.Log); tabs.Add(Tab.Browse);
            }
            else
            {
                tabs.Add(Tab.Browse); tabs.Add(Tab.Invites); tabs.Add(Tab.Create);
            }
            return tabs;
        }

        // Remakes the buttons only when what is needed has changed.
        private static void RefreshTabs(bool force)
        {
            // The tab set depends on membership alone, so a single bit is enough to tell whether
            // the buttons are out of date.
            int sig = GuildClient.InGuild ? 1 : 0;
            List<Tab> tabs = VisibleTabs();
            if (sig != _tabsFor || force)
            {
                // A forced call with unchanged membership keeps the existing buttons unless none
                // exist yet.
                bool rebuild = sig != _tabsFor;
                _tabsFor = sig;
                if (rebuild || _tabButtons.Count == 0)
                {
                    // Old buttons are destroyed before new ones are added, so the bar never holds
                    // both sets.
                    foreach (var it in _tabButtons) UnityEngine.Object.Destroy(it.Value.gameObject);
                    _tabButtons.Clear();
                    // Tabs share the bar's width evenly; with 9 tabs each slot is 1040 / 9 ≈ 115.6
                    // units and each button 6 units narrower to leave a gap.
                    float tw = (W - 2 * ListX) / tabs.Count;
                    for (int i = 0; i < tabs.Count; i++)
                    {
                        Tab tab = tabs[i];
                        // tab is a fresh local on each pass, so each button's click lambda
                        // switches to its own tab rather than the last one of the loop.
                        var b = Btn(_tabBar.transform, "", i * tw, 0f, tw - 6f, 40f, () => SwitchTab(tab));

                        // Some words are too long for the space. Better a smaller word than "Bann..."
                        var label = b.GetComponentInChildren<Text>(true);
                        if (label != null)
                        {
                            label.resizeTextForBestFit = true;
                            label.resizeTextMinSize = 10;
                            // The theme's own font size becomes the largest size, or 16 when it
                            // reports none, so best fit only ever shrinks the label.
                            label.resizeTextMaxSize = label.fontSize > 0 ? label.fontSize : 16;
                        }
                        _tabButtons.Add(new KeyValuePair<Tab, Button>(tab, b));
                    }
                }
                // A requested tab wins only if it is visible; otherwise it stays pending for a
                // later refresh.
                if (_wantTab >= 0 && tabs.Contains((Tab)_wantTab)) { _tab = (Tab)_wantTab; _wantTab = -1; }
                // When the current tab is no longer allowed, for example Members after leaving the
                // guild, the first visible tab is used.
                if (!tabs.Contains(_tab)) _tab = tabs[0];
                // Switching resets selection and layout; the return skips the in-place refresh
                // below, which SwitchTab has already done.
                SwitchTab(_tab);
                return;
            }
            // Unchanged membership: the page is refreshed in place and the selection survives if
            // its row returns.
            UpdateHeader();
            UpdateTabLabels();
            RebuildList();
            ShowDetail();
        }

        private static void SwitchTab(Tab tab)
        {
            _tab = tab;
            _selKey = "";
            _sel = null;
            _filledFor = "";
            _confirmKey = "";
            // Layout comes before RebuildList because RebuildList shows the empty-list message
            // only while the scroll view is active.
            LayoutForTab();
            // The fingerprint is retaken so Update does not treat the tab switch as an inventory
            // change and redraw a second time.
            _invHash = InventoryHash();
            UpdateHeader();
            UpdateTabLabels();
            RebuildList();
            ShowDetail();
        }

        private static void UpdateTabLabels()
        {
            // Open applications are counted once for the Members label.
            int applications = GuildClient.Pending.FindAll(i =>
                i.IsApplication).Count;
            foreach (var kv in _tabButtons)
            {
                string label;
                switch (kv.Key)
                {
                    case Tab.Overview: label = Loc.T("tab_overview"); break;
                    case Tab.Members:
                        label = Loc.T("tab_members");
                        // The count is added only for players allowed to invite, since only they
                        // can answer applications.
                        if (applications > 0 && GuildClient.ICan(Perm.Invite))
                            label += " (" + applications + ")";
                        break;
                    case Tab.Vault: label = Loc.T("tab_vault"); break;
                    case Tab.Ranks: label = Loc.T("tab_ranks"); break;
                    case Tab.Banner: label = Loc.T("tab_banner"); break;
                    case Tab.Achievements: label = Loc.T("tab_achievements"); break;
                    case Tab.Diplomacy:
                        label = Loc.T("tab_diplomacy");
                        // The Diplomacy label counts other guilds with an unanswered offer to this
                        // guild.
                        int incoming = IncomingProposals();
                        if (incoming > 0) label += " (" + incoming + ")";
                        break;
                    case Tab.Log: label = Loc.T("tab_log"); break;
                    case Tab.Browse: label = Loc.T("tab_browse"); break;
                    case Tab.Invites:
                        label = Loc.T("tab_invites");
                        if (GuildClient.MyInvites.Count > 0)
                            label += " (" + GuildClient.MyInvites.Count + ")";
                        break;
                    // The default branch covers Create, the only tab left.
                    default: label = Loc.T("tab_create"); break;
                }
                SetBtnText(kv.Value, label);
                // The current tab's label is orange and the others grey; the buttons themselves
                // are never disabled.
                SetBtnColor(kv.Value, kv.Key == _tab ? Orange : Grey);
            }
        }

        private static void UpdateHeader()
        {
            // Outside a guild, or before this guild's entry is known, the header falls back to the
            // plain title without an emblem.
            GuildInfo guild = GuildClient.InGuild ? GuildClient.Guild(GuildClient.GuildId) : null;
            if (guild == null)
            {
                _title.text = Loc.T("title");
                _title.color = Orange;
                _titleEmblem.enabled = false;
                return;
            }
            // The title shows the tag in brackets before the name, in the guild's own colour.
            _title.text = "[" + guild.Tag + "] " + guild.Name;
            _title.color = guild.Color;
            Sprite sprite = Visuals.EmblemSprite(guild.Emblem);
            _titleEmblem.sprite = sprite;
            _titleEmblem.enabled = sprite != null;

            // Move the emblem together with the text so they stay centred around it.
            float titleW = Mathf.Min(_title.preferredWidth, 780f);
            Place(_titleEmblem.gameObject, W / 2f - titleW / 2f - 54f, 20f, 44f, 44f);
        }

        private static void LayoutForTab()
        {
            // Only Members, Vault and Ranks have a toolbar above the list; Overview and Create
            // show text on the left instead of a list.
            bool hasTools = _tab == Tab.Members || _tab == Tab.Vault || _tab == Tab.Ranks;
            bool leftInfo = _tab == Tab.Overview || _tab == Tab.Create;
            _tbMembers.SetActive(_tab == Tab.Members);
            _tbVault.SetActive(_tab == Tab.Vault);
            _tbRanks.SetActive(_tab == Tab.Ranks);
            _leftInfoBg.SetActive(leftInfo);
            _scroll.SetActive(!leftInfo);
            // With a toolbar the list starts ToolH lower and is ToolH shorter, so it ends at the
            // same place as without one.
            if (hasTools) Place(_scroll, ListX, ListY + ToolH, ListW, ListH - ToolH);
            else Place(_scroll, ListX, ListY, ListW, ListH);

            // Leaving the Vault tab resets its page to gear, so the next visit starts there unless
            // OpenVault chooses another.
            if (_tab != Tab.Vault) _vaultMode = VaultMode.Vault;
        }

        // ------------------------------------------------------------- the list

        private static void ClearRows()
        {
            // Destroy only takes effect at the end of the frame, so each row is also deactivated;
            // the layout group ignores inactive children, so the old rows stop taking space at
            // once.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                var go = _content.GetChild(i).gameObject;
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
            _rows.Clear();
        }

        private static void RebuildList()
        {
            // Called before Build has finished, for example by SetStatus paths, there is no list
            // to fill.
            if (_content == null) return;
            ClearRows();
            // Each List method may set this to the text shown when the list stays empty; "" means
            // no message.
            string empty = "";
            switch (_tab)
            {
                case Tab.Browse: ListBrowse(ref empty); break;
                case Tab.Invites: ListInvites(ref empty); break;
                case Tab.Members: ListMembers(ref empty); break;
                case Tab.Vault: ListVault(ref empty); break;
                case Tab.Ranks: ListRanks(ref empty); break;
                case Tab.Log: ListLog(ref empty); break;
                case Tab.Banner: ListUpgrades(ref empty); break;
                case Tab.Achievements: ListAchievements(ref empty); break;
                case Tab.Diplomacy: ListDiplomacy(ref empty); break;
                // Overview and Create write into the left text area instead of adding rows.
                case Tab.Overview: FillOverviewLeft(); break;
                case Tab.Create: FillCreateLeft(); break;
            }

            bool selectionStillThere = false;
            foreach (Row r in _rows)
                if (r.Key == _selKey) { selectionStillThere = true; _sel = r.Payload; }
            if (!selectionStillThere) { _selKey = ""; _sel = null; }

            // The message is hidden on pages whose list is hidden, even if a List method set one.
            bool showEmpty = empty.Length > 0 && _scroll.activeSelf;
            _empty.text = empty;
            _empty.gameObject.SetActive(showEmpty);
            RefreshRowColors();
        }

        private static Row AddRow(string key, object payload, Sprite icon, string title, string sub,
                                  string right, Color rightColor, bool coin, bool hot)
        {
            // Each row is a Button with its own Image as background, so the whole row is clickable
            // and tinted on hover.
            var go = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.layer = (int)Layer.UI;
            go.transform.SetParent(_content, false);
            var le = go.GetComponent<LayoutElement>();
            // Minimum and preferred height are both 56, so the layout group gives every row the
            // same height.
            le.minHeight = 56f;
            le.preferredHeight = 56f;

            var bg = go.GetComponent<Image>();
            // Hot rows start in the attention colour; RefreshRowColors overrides it while the row
            // is selected.
            bg.color = hot ? RowHot : RowBase;

            // The button tints the row's own colour: dimmed at rest, full on hover,
            // darker when pressed.
            var btn = go.GetComponent<Button>();
            btn.targetGraphic = bg;
            var cb = btn.colors;
            cb.normalColor = new Color(0.78f, 0.78f, 0.78f, 1f);
            cb.highlightedColor = Color.white;
            cb.pressedColor = new Color(0.6f, 0.6f, 0.6f, 1f);
            // The selected tint equals the normal tint, so a clicked row does not stay brightened
            // by the button's own selected state; the picked row is shown by RefreshRowColors
            // instead.
            cb.selectedColor = cb.normalColor;
            cb.fadeDuration = 0.05f;
            btn.colors = cb;
            // No navigation, so the rows are reached only by pointer.
            btn.navigation = new Navigation { mode = Navigation.Mode.None };

            var row = new Row { Bg = bg, Key = key, Payload = payload };
            _rows.Add(row);
            // The lambda captures this row object, so a click selects exactly this row's key and
            // payload.
            btn.onClick.AddListener(() => Select(row));

            // The dark icon square is drawn even when there is no icon, keeping titles aligned
            // across rows.
            Image iconBg = Img(go.transform, "IconBg", 6f, 6f, 44f, 44f, new Color(0f, 0f, 0f, 0.45f));
            iconBg.raycastTarget = false;
            if (icon != null)
            {
                var img = Img(go.transform, "Icon", 8f, 8f, 40f, 40f, Color.white);
                img.sprite = icon;
                img.preserveAspect = true;
                img.raycastTarget = false;
            }

            // Width of a row inside the list.
            float rw = 564f;
            // The right column takes 140 units when it has a coin icon and 120 without, so titles
            // are 564 − 60 − 120 − 8 = 376 wide beside plain right text, 356 beside coins and 496
            // with no right text.
            float rightW = right.Length > 0 ? (coin ? 140f : 120f) : 0f;
            // Title and subtitle start after the icon and stop short of the right-hand column.
            float textW = rw - 60f - rightW - 8f;
            var t1 = Txt(go.transform, title, 17, Beige, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            // Overflow keeps a long title on one line; AddClip then cuts it at the edge instead of
            // letting it wrap or spill over the right column.
            t1.horizontalOverflow = HorizontalWrapMode.Overflow;
            Place(t1.gameObject, 60f, 5f, textW, 26f);
            t1.raycastTarget = false;
            AddClip(t1);
            var t2 = Txt(go.transform, sub, 14, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
            t2.horizontalOverflow = HorizontalWrapMode.Overflow;
            Place(t2.gameObject, 60f, 29f, textW, 22f);
            t2.raycastTarget = false;
            AddClip(t2);

            if (right.Length > 0)
            {
                var t3 = Txt(go.transform, right, 17, rightColor, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleRight);
                // With a coin, the amount stops 44 units from the right edge to leave room for the
                // 28 unit coin placed 12 units in.
                PlaceRight(t3.gameObject, coin ? 44f : 10f, 0f, 110f, 56f);
                t3.raycastTarget = false;
                if (coin && _coinSprite != null)
                {
                    var img = Img(go.transform, "Coin", 0f, 0f, 28f, 28f, Color.white);
                    PlaceRight(img.gameObject, 12f, 14f, 28f, 28f);
                    img.sprite = _coinSprite;
                    img.preserveAspect = true;
                    img.raycastTarget = false;
                }
            }
            return row;
        }

        // Puts the text inside a clipping rectangle of its own size, so a line that
        // is too long is cut off at the edge instead of running over.
        private static void AddClip(Text t)
        {
            // The clip rectangle copies the text's anchors, pivot, position and size, so it covers
            // exactly the place the text had.
            var clipGo = new GameObject(t.name + "_Clip", typeof(RectTransform), typeof(RectMask2D));
            clipGo.layer = (int)Layer.UI;
            var orig = (RectTransform)t.transform;
            clipGo.transform.SetParent(orig.parent, false);
            var clip = (RectTransform)clipGo.transform;
            clip.anchorMin = orig.anchorMin;
            clip.anchorMax = orig.anchorMax;
            clip.pivot = orig.pivot;
            clip.anchoredPosition = orig.anchoredPosition;
            clip.sizeDelta = orig.sizeDelta;

            // The text then moves inside the clip and stretches over it, with its pivot at the
            // left middle, so left-aligned text starts at the clip's left edge.
            orig.SetParent(clip, false);
            orig.anchorMin = Vector2.zero;
            orig.anchorMax = Vector2.one;
            orig.pivot = new Vector2(0f, 0.5f);
            orig.anchoredPosition = Vector2.zero;
            orig.sizeDelta = Vector2.zero;
        }

        private static void Select(Row r)
        {
            // Log rows are view-only; clicking one keeps the current selection.
            if (_tab == Tab.Log) return;
            _selKey = r.Key;
            _sel = r.Payload;
            // A new selection forgets filled fields and any armed confirmation, so inputs refill
            // from the new row and an armed button of the old row cannot fire.
            _filledFor = "";
            _confirmKey = "";
            RefreshRowColors();
            ShowDetail();
        }

        private static void Deselect()
        {
            // Unlike Select, an armed confirmation is left in place.
            _selKey = "";
            _sel = null;
            _filledFor = "";
            RefreshRowColors();
            ShowDetail();
        }

        private static void RefreshRowColors()
        {
            foreach (Row r in _rows)
            {
                // Only the picked row and rows still painted in the selected colour are touched,
                // so other rows keep the colour AddRow gave them.
                if (r.Key == _selKey) r.Bg.color = RowSel;
                else if (r.Bg.color == RowSel) r.Bg.color = RowBase;
            }
        }

        // ------------------------------------------------------------ utilities

        private static string Ago(long ticks)
        {
            // A time in the future, such as one ahead of the server clock, is clamped to zero,
            // which Span shows as one minute.
            return Span(TimeSpan.FromTicks(Math.Max(0L, GuildClient.ServerNow() - ticks)));
        }

        private static string Span(TimeSpan s)
        {
            // Whole days with the remaining hours, e.g. 1 day 3 hours; under a day, whole hours
            // with minutes.
            if (s.TotalDays >= 1) return Loc.T("span_d", (int)s.TotalDays, s.Hours);
            if (s.TotalHours >= 1) return Loc.T("span_h", (int)s.TotalHours, s.Minutes);
            // Under an hour only minutes are shown, never fewer than one, so 45 seconds reads as 1
            // minute.
            return Loc.T("span_m", Math.Max(1, (int)s.TotalMinutes));
        }

        private static void Place(GameObject go, float x, float y, float w, float h)
        {
            // Anchor and pivot at the top-left corner, with y counted downward: Place(go, 30, 150,
            // ...) gives anchoredPosition (30, −150).
            var r = (RectTransform)go.transform;
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
        }

        private static void PlaceRight(GameObject go, float right, float y, float w, float h)
        {
            var r = (RectTransform)go.transform;
            r.anchorMin = new Vector2(1f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(1f, 1f);
            // Anchored at the top-right corner; right is the distance from the parent's right edge
            // to the element's right edge.
            r.anchoredPosition = new Vector2(-right, -y);
            r.sizeDelta = new Vector2(w, h);
        }

        private static GameObject Group(Transform parent, string name, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Every created object goes on the UI layer, like the Jotunn widgets.
            go.layer = (int)Layer.UI;
            go.transform.SetParent(parent, false);
            Place(go, x, y, w, h);
            return go;
        }

        private static Image Img(Transform parent, string name, float x, float y, float w, float h, Color c)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.layer = (int)Layer.UI;
            go.transform.SetParent(parent, false);
            Place(go, x, y, w, h);
            var img = go.GetComponent<Image>();
            img.color = c;
            return img;
        }

        private static Text Txt(Transform parent, string s, int size, Color c, Font font, TextAnchor align)
        {
            // The size Jotunn's CreateText gets here is only a default; callers set the real
            // rectangle with Place or PlaceRight afterwards.
            var go = GUIManager.Instance.CreateText(s, parent,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                font, size, c, true, new Color(0f, 0f, 0f, 0.9f), 100f, 30f, false);
            var t = go.GetComponent<Text>();
            t.alignment = align;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Wrapping on and vertical truncation mean long text breaks into lines and is cut at
            // the bottom rather than spilling out; AddRow switches horizontal wrapping off for its
            // single-line texts.
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        private static Text Label(Transform parent, string s, float x, float y, float w)
        {
            var t = Txt(parent, s, 16, Beige, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            // Form labels are 34 units tall, the same as the input fields beside them, so their
            // middle-left text lines up.
            Place(t.gameObject, x, y, w, 34f);
            t.raycastTarget = false;
            return t;
        }

        private static Button Btn(Transform parent, string label, float x, float y, float w, float h, UnityAction onClick)
        {
            var go = GUIManager.Instance.CreateButton(label, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, w, h);
            Place(go, x, y, w, h);
            var b = go.GetComponent<Button>();
            b.onClick.AddListener(onClick);
            // Buttons take no part in automatic navigation, so arrow keys and pads do not move
            // focus between them.
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            return b;
        }

        private static InputField Field(Transform parent, float x, float y, float w, float h)
        {
            var go = GUIManager.Instance.CreateInputField(parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                                                          InputField.ContentType.IntegerNumber, "", 17, w, h);
            Place(go, x, y, w, h);
            var inf = go.GetComponent<InputField>();
            // Nine characters keep any entry within int range, since 999,999,999 is below
            // 2,147,483,647, so int.TryParse does not fail on length.
            inf.characterLimit = 9;
            if (inf.textComponent != null) inf.textComponent.alignment = TextAnchor.MiddleCenter;
            return inf;
        }

        private static InputField TextField(Transform parent, string placeholder, float x, float y, float w, float h, int limit, bool multiline)
        {
            var go = GUIManager.Instance.CreateInputField(parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                                                          InputField.ContentType.Standard, placeholder, 16, w, h);
            Place(go, x, y, w, h);
            var inf = go.GetComponent<InputField>();
            // The character limit comes from the caller, mostly from GuildServer's maxima, so the
            // field cannot hold more than the server takes.
            inf.characterLimit = limit;
            if (multiline)
            {
                // Multiline fields accept Enter as a new line and start their text at the
                // top-left.
                inf.lineType = InputField.LineType.MultiLineNewline;
                if (inf.textComponent != null)
                {
                    inf.textComponent.alignment = TextAnchor.UpperLeft;
                    inf.textComponent.verticalOverflow = VerticalWrapMode.Truncate;
                }
            }
            return inf;
        }

        private static Toggle Check(Transform parent, string label, float x, float y, float w)
        {
            var go = GUIManager.Instance.CreateToggle(parent, 26f, 26f);
            // The box sits 2 units lower than its label so the 26 unit box is centred on the 30
            // unit text line.
            Place(go, x, y + 2f, 26f, 26f);
            var t = go.GetComponent<Toggle>();
            var text = Txt(parent, label, 15, Beige, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
            Place(text.gameObject, x + 32f, y, w - 32f, 30f);
            text.raycastTarget = false;
            return t;
        }

        // Reaches the label whether Valheim or the jotunn theme has built it.
        private static void SetBtnText(Button b, string s)
        {
            if (b == null) return;
            var ut = b.GetComponentInChildren<Text>(true);
            // A legacy Text label wins when both exist; only without one is a TMP label looked
            // for.
            if (ut != null) { ut.text = s; return; }
            var tmp = b.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (tmp != null) tmp.text = s;
        }

        private static void SetBtnColor(Button b, Color c)
        {
            if (b == null) return;
            var ut = b.GetComponentInChildren<Text>(true);
            if (ut != null) { ut.color = c; return; }
            var tmp = b.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (tmp != null) tmp.color = c;
        }

        private static void SetBtn(Button b, string label, bool enabled)
        {
            SetBtnText(b, label);
            // A button is only clickable when its own rule allows it and no request is running;
            // Update redraws when Busy changes, so this is re-evaluated.
            b.interactable = enabled && !GuildClient.Busy;
        }

        private static Sprite ItemIcon(ItemDrop.ItemData it)
        {
            if (it == null) return null;
            // Any exception from GetIcon yields null, and the row or card simply shows no picture.
            try { return it.GetIcon(); }
            catch { return null; }
        }

        private static void Card(Sprite icon, string name, string sub, string body)
        {
            Show(_card);
            // The body height is reset to 225 on every card, because some Detail methods enlarge
            // or shrink it after calling Card and the next page must not inherit that.
            _cBody.rectTransform.sizeDelta = new Vector2(DetW - 24f, 225f);
            _cIcon.sprite = icon;
            // Without a sprite the icon image is disabled rather than drawn as a blank square.
            _cIcon.enabled = icon != null;
            _cName.text = name;
            _cSub.text = sub;
            _cBody.text = body;
        }

        private static void Report(string err)
        {
            // A null result means success and shows nothing; the detail is redrawn either way, so
            // buttons reflect the new state.
            if (err != null) SetStatus(err, false);
            ShowDetail();
        }

        private static void BuildDiplomacyPanel(Transform d)
        {
            float pw = DetW - 24f;
            float half = (pw - 8f) / 2f;
            // The pair of buttons sits at y 446 along the bottom of the detail pane, like the
            // other bottom rows.
            _gDiplo = Group(d, "Diplomacy", 12f, 446f, pw, 40f);
            // The lambdas read _dMainOp and _dSecondOp at click time, so SetDiplo can change what
            // a button does without new listeners.
            _dMain = Btn(_gDiplo.transform, "", 0f, 0f, half, 38f, () => OnDiplomacy(_dMainOp));
            _dSecond = Btn(_gDiplo.transform, "", half + 8f, 0f, half, 38f, () => OnDiplomacy(_dSecondOp));
        }

        private static GuildInfo MyGuildInfo
        {
            // Null outside a guild or while the own guild's entry is not yet in the list.
            get { return GuildClient.InGuild ? GuildClient.Guild(GuildClient.GuildId) : null; }
        }

        // How many guilds have offered us something we have not answered.
        private static int IncomingProposals()
        {
            if (!GuildClient.InGuild) return 0;
            int n = 0;
            // The own guild is skipped, so only offers from other guilds count.
            foreach (GuildInfo g in GuildClient.GuildList)
                if (g.Id != GuildClient.GuildId && g.ProposalTo(GuildClient.GuildId) != Proposal.None)
                    n++;
            return n;
        }

        private static string RelationLabel(Relation r)
        {
            switch (r)
            {
                case Relation.Ally: return Loc.T("d_ally");
                case Relation.War: return Loc.T("d_war");
                // Any relation other than ally or war is shown as neutral.
                default: return Loc.T("d_neutral");
            }
        }

        private static Color RelationColor(Relation r)
        {
            switch (r)
            {
                case Relation.War: return Bad;
                case Relation.Ally: return Good;
                default: return Grey;
            }
        }

        // Every other guild, with whatever is in the air between us.
        private static void ListDiplomacy(ref string empty)
        {
            GuildInfo me = MyGuildInfo;
            // Without the own guild's entry there is nothing to compare against, so the list
            // waits.
            if (me == null) { empty = Loc.T("loading"); return; }

            var others = new List<GuildInfo>();
            foreach (GuildInfo g in GuildClient.GuildList)
                if (g.Id != me.Id) others.Add(g);

            // Proposals to answer first, then allies, then enemies, then the rest.
            others.Sort((a, b) =>
            {
                // Ties within a group are broken by name without regard to case.
                int ra = Order(me, a), rb = Order(me, b);
                return ra != rb ? ra.CompareTo(rb) : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });

            foreach (GuildInfo g in others)
            {
                Relation rel = me.RelationWith(g.Id);
                Proposal incoming = g.ProposalTo(me.Id);
                Proposal outgoing = me.ProposalTo(g.Id);

                string sub = RelationLabel(rel);
                long since;
                // The "since" part is added only for a real relation with a known, positive start
                // time.
                if (rel != Relation.Neutral && me.RelationSince.TryGetValue(g.Id, out since) && since > 0)
                    sub += " · " + Loc.T("d_since", Ago(since));

                // The right column shows an incoming offer first, then a sent one, then the
                // relation, and stays empty for plain neutral guilds.
                string right = RelationLabel(rel);
                Color col = RelationColor(rel);
                bool hot = false;
                if (incoming != Proposal.None)
                {
                    // Only alliance and peace offers exist, so anything not an alliance is shown
                    // as a peace offer.
                    right = Loc.T(incoming == Proposal.Alliance ? "d_offer_alliance_in" : "d_offer_peace_in");
                    col = Yellow; hot = true;
                }
                else if (outgoing != Proposal.None)
                {
                    right = Loc.T("d_offer_sent"); col = Grey;
                }
                else if (rel == Relation.Neutral) right = "";

                // The key carries the guild id, so the selection follows the guild when the list
                // is reordered.
                AddRow("d:" + g.Id, g, Visuals.EmblemSprite(g.Emblem),
                       "<color=#" + g.ColorHex + ">[" + g.Tag + "]</color> " + g.Name,
                       sub, right, col, false, hot);
            }

            // Only the own guild in the list gives the no-guilds message.
            if (others.Count == 0) empty = Loc.T("d_no_guilds");
        }

        private static int Order(GuildInfo me, GuildInfo g)
        {
            // Any offer from the other guild ranks first regardless of relation; then allies 1,
            // enemies 2, everything else 3.
            if (g.ProposalTo(me.Id) != Proposal.None) return 0;
            Relation rel = me.RelationWith(g.Id);
            if (rel == Relation.Ally) return 1;
            if (rel == Relation.War) return 2;
            return 3;
        }

        private static void DetailDiplomacy()
        {
            GuildInfo me = MyGuildInfo;
            GuildInfo other = _sel as GuildInfo;
            // With nothing selected, the placeholder shows the help text followed by this guild's
            // allies and enemies.
            if (me == null || other == null) { Placeholder(Loc.T("d_info") + "\n\n" + DiplomacySummary(me)); return; }

            Relation rel = me.RelationWith(other.Id);
            Proposal incoming = other.ProposalTo(me.Id);
            Proposal outgoing = me.ProposalTo(other.Id);

            // The relation line is wrapped in the relation's colour, turned into hex for rich
            // text.
            string body = GuildBody(other) + "\n\n<color=#" +
                ColorUtility.ToHtmlStringRGB(RelationColor(rel)) + ">" + Loc.T("d_relation", RelationLabel(rel)) + "</color>";
            if (incoming == Proposal.Alliance) body += "\n" + Loc.T("d_they_offer_alliance");
            if (incoming == Proposal.Peace) body += "\n" + Loc.T("d_they_offer_peace");
            if (outgoing == Proposal.Alliance) body += "\n" + Loc.T("d_we_offer_alliance");
            if (outgoing == Proposal.Peace) body += "\n" + Loc.T("d_we_offer_peace");
            body += "\n\n<color=#9A9A9A>" + Loc.T("d_note") + "</color>";

            Card(Visuals.EmblemSprite(other.Emblem), "<color=#" + other.ColorHex + ">[" + other.Tag + "] " + other.Name + "</color>",
                 RelationLabel(rel), body);

            Show(_gDiplo);
            bool allowed = GuildClient.ICan(Perm.Diplomacy);

            // An incoming offer takes over both buttons: accept it or decline it.
            if (incoming != Proposal.None)
            {
                SetDiplo(_dMain, DiploOp.Accept,
                         Loc.T(incoming == Proposal.Alliance ? "d_btn_accept_alliance" : "d_btn_accept_peace"), allowed);
                SetDiplo(_dSecond, DiploOp.Decline, Loc.T("d_btn_decline"), allowed);
            }
            else if (rel == Relation.Ally)
            {
                SetDiplo(_dMain, DiploOp.BreakAlliance, Loc.T("d_btn_break"), allowed);
                // Between allies the second button still reads war but is never clickable.
                SetDiplo(_dSecond, DiploOp.DeclareWar, Loc.T("d_war"), false);
            }
            else if (rel == Relation.War)
            {
                // At war the main button offers peace, or cancels an offer already sent; war
                // cannot be declared again.
                if (outgoing == Proposal.Peace) SetDiplo(_dMain, DiploOp.Cancel, Loc.T("d_btn_cancel"), allowed);
                else SetDiplo(_dMain, DiploOp.OfferPeace, Loc.T("d_btn_peace"), allowed);
                SetDiplo(_dSecond, DiploOp.DeclareWar, Loc.T("d_war"), false);
            }
            else
            {
                // When neutral, the main button proposes an alliance or cancels one already
                // proposed, and the second declares war.
                if (outgoing == Proposal.Alliance) SetDiplo(_dMain, DiploOp.Cancel, Loc.T("d_btn_cancel"), allowed);
                else SetDiplo(_dMain, DiploOp.ProposeAlliance, Loc.T("d_btn_alliance"), allowed);
                SetDiplo(_dSecond, DiploOp.DeclareWar, Loc.T("d_btn_war"), allowed);
            }

            // Without the diplomacy permission the second button says why instead of showing an
            // action.
            if (!allowed) SetBtn(_dSecond, Loc.T("d_no_perm"), false);
        }

        private static void SetDiplo(Button b, DiploOp op, string label, bool enabled)
        {
            // Any button that is not the main one is taken as the second one.
            if (b == _dMain) _dMainOp = op; else _dSecondOp = op;
            SetBtn(b, label, enabled);
        }

        private static string DiplomacySummary(GuildInfo me)
        {
            if (me == null) return "";
            var allies = new List<string>();
            var enemies = new List<string>();
            foreach (KeyValuePair<long, Relation> kv in me.Relations)
            {
                GuildInfo g = GuildClient.Guild(kv.Key);
                // Relations with guilds no longer in the list are skipped.
                if (g == null) continue;
                string tag = "<color=#" + g.ColorHex + ">[" + g.Tag + "]</color> " + g.Name;
                if (kv.Value == Relation.Ally) allies.Add(tag);
                else if (kv.Value == Relation.War) enemies.Add(tag);
            }
            // An empty side shows a dash instead of an empty line.
            return Loc.T("d_allies", allies.Count > 0 ? string.Join(", ", allies.ToArray()) : "—") + "\n" +
                   Loc.T("d_wars", enemies.Count > 0 ? string.Join(", ", enemies.ToArray()) : "—");
        }

        private static void OnDiplomacy(DiploOp op)
        {
            GuildInfo other = _sel as GuildInfo;
            if (other == null) return;
            // Declaring war and breaking an alliance need a second click on the same operation
            // against the same guild within 4 seconds; other operations go through at once.
            if (op == DiploOp.DeclareWar || op == DiploOp.BreakAlliance)
            {
                string key = "diplo:" + op + ":" + other.Id;
                if (_confirmKey != key)
                {
                    _confirmKey = key;
                    _confirmUntil = Time.time + 4f;
                    // The first click only arms the key and explains itself on the status line; no
                    // request is sent yet.
                    SetStatus(Loc.T("d_confirm", "[" + other.Tag + "] " + other.Name), false);
                    return;
                }
                _confirmKey = "";
            }
            // The second click clears the key and sends the request.
            Report(GuildClient.Diplomacy(other.Id, op));
        }

        // ------------------------------------------------------------ toolbars

        private static void BuildToolbars(Transform t)
        {
            // "Members"
            _tbMembers = Group(t, "TbMembers", ListX, ListY, ListW, 34f);
            // The invite name takes up to 40 characters, next to a 252 unit button that fills the
            // rest of the 600 unit row.
            _inviteName = TextField(_tbMembers.transform, Loc.T("invite_placeholder"), 0f, 0f, 340f, 34f, 40, false);
            _inviteBtn = Btn(_tbMembers.transform, Loc.T("btn_invite"), 348f, 0f, 252f, 34f, () =>
            {
                // The field is cleared only on success, so a typo can be corrected after an error.
                string err = GuildClient.Invite(_inviteName.text);
                if (err == null) _inviteName.text = "";
                Report(err);
            });

            // "Vault"
            _tbVault = Group(t, "TbVault", ListX, ListY, ListW, 34f);
            // Four mode buttons share the row with 6 unit gaps: (600 − 18) / 4 = 145.5 each, at x
            // 0, 151.5, 303 and 454.5.
            float w = (ListW - 18f) / 4f;
            // The gear and materials buttons start without text; ListVault fills them with counts
            // and slot limits.
            _vmVault = Btn(_tbVault.transform, "", 0f, 0f, w, 34f, () => SetVaultMode(VaultMode.Vault));
            _vmMat = Btn(_tbVault.transform, "", w + 6f, 0f, w, 34f, () => SetVaultMode(VaultMode.Materials));
            _vmInv = Btn(_tbVault.transform, Loc.T("vm_inventory"), 2f * (w + 6f), 0f, w, 34f, () => SetVaultMode(VaultMode.Inventory));
            _vmCoins = Btn(_tbVault.transform, Loc.T("vm_coins"), 3f * (w + 6f), 0f, w, 34f, () => SetVaultMode(VaultMode.Coins));
            // Mode labels shrink down to size 10 to fit their narrow buttons.
            foreach (Button b in new[] { _vmVault, _vmMat, _vmInv, _vmCoins })
            {
                var txt = b.GetComponentInChildren<Text>(true);
                if (txt != null)
                {
                    txt.resizeTextForBestFit = true;
                    txt.resizeTextMinSize = 10;
                    txt.resizeTextMaxSize = 15;
                }
            }

            // "Ranks"
            _tbRanks = Group(t, "TbRanks", ListX, ListY, ListW, 34f);
            _newRankName = TextField(_tbRanks.transform, Loc.T("rank_placeholder"), 0f, 0f, 340f, 34f, GuildServer.MaxRankName, false);
            _addRankBtn = Btn(_tbRanks.transform, Loc.T("btn_add_rank"), 348f, 0f, 252f, 34f, () =>
            {
                // Adding a rank sends only the name; index, permissions and limit are placeholders
                // for this operation.
                string err = GuildClient.EditRanks(RankOp.Add, 0, _newRankName.text, Perm.None, 0);
                if (err == null) _newRankName.text = "";
                Report(err);
            });
        }

        // -------------------------------------------------------------- panels

        private static void BuildPanels(Transform d)
        {
            // Panels are 401 wide with 12 units of margin each side, and half buttons are (401 −
            // 8) / 2 = 196.5 wide.
            float pw = DetW - 24f;
            float half = (pw - 8f) / 2f;

            // — Browse.
            _gBrowse = Group(d, "Browse", 12f, 446f, pw, 40f);
            // One full-width button whose text and action state DetailBrowse sets on each redraw.
            _bApply = Btn(_gBrowse.transform, "", 0f, 0f, pw, 38f, OnApply);

            // — Invites.
            _gInvite = Group(d, "Invite", 12f, 446f, pw, 40f);
            // Both buttons call OnInvite, which answers the selected invite or withdraws the
            // selected application.
            _iAccept = Btn(_gInvite.transform, Loc.T("btn_accept"), 0f, 0f, half, 38f, () => OnInvite(true));
            _iDecline = Btn(_gInvite.transform, Loc.T("btn_decline"), half + 8f, 0f, half, 38f, () => OnInvite(false));

            // — Create.
            _gCreate = Group(d, "Create", 12f, 0f, pw, ListH);
            Transform ct = _gCreate.transform;
            Text heading = Txt(ct, Loc.T("create_title"), 22, Orange, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            Place(heading.gameObject, 0f, 8f, pw, 34f);
            Label(ct, Loc.T("lbl_name"), 0f, 52f, 110f);
            _crName = TextField(ct, Loc.T("name_placeholder"), 116f, 52f, pw - 116f, 34f, GuildServer.NameMax, false);
            Label(ct, Loc.T("lbl_tag"), 0f, 94f, 110f);
            _crTag = TextField(ct, "ABC", 116f, 94f, 90f, 34f, GuildServer.TagMax, false);
            // The hint quotes the server's tag length limits.
            Text hint = Txt(ct, Loc.T("tag_hint", GuildServer.TagMin, GuildServer.TagMax), 14, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
            Place(hint.gameObject, 214f, 94f, pw - 214f, 34f);

            Label(ct, Loc.T("lbl_color"), 0f, 136f, 110f);
            // The arrows step through the palette and wrap around at both ends through Cycle.
            Btn(ct, "<", 116f, 136f, 34f, 34f, () => { _crColor = Cycle(_crColor, -1, Palette.Colors.Length); UpdateCreatePreview(); });
            _crSwatch = Img(ct, "Swatch", 156f, 140f, 60f, 26f, Color.white);
            Btn(ct, ">", 222f, 136f, 34f, 34f, () => { _crColor = Cycle(_crColor, 1, Palette.Colors.Length); UpdateCreatePreview(); });

            Label(ct, Loc.T("lbl_emblem"), 0f, 182f, 110f);
            // The emblem arrows wrap over GuildClient.Emblems the same way; an empty list keeps
            // the index at 0.
            Btn(ct, "<", 116f, 186f, 34f, 34f, () => { _crEmb = Cycle(_crEmb, -1, GuildClient.Emblems.Count); UpdateCreatePreview(); });
            Img(ct, "EmblemBg", 156f, 176f, 54f, 54f, new Color(0f, 0f, 0f, 0.5f));
            _crEmblem = Img(ct, "Emblem", 159f, 179f, 48f, 48f, Color.white);
            _crEmblem.preserveAspect = true;
            Btn(ct, ">", 216f, 186f, 34f, 34f, () => { _crEmb = Cycle(_crEmb, 1, GuildClient.Emblems.Count); UpdateCreatePreview(); });
            _crEmblemName = Txt(ct, "", 14, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
            Place(_crEmblemName.gameObject, 258f, 186f, pw - 258f, 34f);

            Img(ct, "PreviewBg", 0f, 244f, pw, 64f, new Color(0f, 0f, 0f, 0.35f));
            _crPrevEmblem = Img(ct, "PreviewEmblem", 10f, 252f, 48f, 48f, Color.white);
            _crPrevEmblem.preserveAspect = true;
            _crPreview = Txt(ct, "", 20, Beige, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            Place(_crPreview.gameObject, 66f, 252f, pw - 76f, 48f);
            _crCost = Txt(ct, "", 15, Beige, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            Place(_crCost.gameObject, 0f, 320f, pw, 110f);

            _crButton = Btn(ct, Loc.T("btn_create"), 0f, 446f, pw, 38f, OnCreate);
            // Typing in name or tag updates the preview and the button state at once.
            _crName.onValueChanged.AddListener(v => UpdateCreatePreview());
            _crTag.onValueChanged.AddListener(v => UpdateCreatePreview());

            // — Overview.
            _gOverview = Group(d, "Overview", 12f, 0f, pw, ListH);
            // The settings form shares the pane's full height like the create form.
            Transform ot = _gOverview.transform;
            Text sectionTitle = Txt(ot, Loc.T("settings_title"), 22, Orange, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            Place(sectionTitle.gameObject, 0f, 6f, pw, 32f);

            Label(ot, Loc.T("lbl_motd"), 0f, 40f, pw);
            _ovMotd = TextField(ot, Loc.T("motd_placeholder"), 0f, 70f, pw, 34f, GuildServer.MaxMotd, false);
            Label(ot, Loc.T("lbl_description"), 0f, 108f, pw);
            // The description is the only multiline field, 78 units tall.
            _ovDesc = TextField(ot, Loc.T("desc_placeholder"), 0f, 138f, pw, 78f, GuildServer.MaxDescription, true);

            Label(ot, Loc.T("lbl_color"), 0f, 224f, 110f);
            _ovColL = Btn(ot, "<", 116f, 224f, 34f, 34f, () => { _ovColor = Cycle(_ovColor, -1, Palette.Colors.Length); UpdateOverviewPreview(); });
            _ovSwatch = Img(ot, "Swatch", 156f, 228f, 60f, 26f, Color.white);
            _ovColR = Btn(ot, ">", 222f, 224f, 34f, 34f, () => { _ovColor = Cycle(_ovColor, 1, Palette.Colors.Length); UpdateOverviewPreview(); });

            Label(ot, Loc.T("lbl_emblem"), 0f, 270f, 110f);
            _ovEmbL = Btn(ot, "<", 116f, 270f, 34f, 34f, () => { _ovEmb = Cycle(_ovEmb, -1, GuildClient.Emblems.Count); UpdateOverviewPreview(); });
            Img(ot, "EmblemBg", 156f, 262f, 50f, 50f, new Color(0f, 0f, 0f, 0.5f));
            _ovEmblem = Img(ot, "Emblem", 159f, 265f, 44f, 44f, Color.white);
            _ovEmblem.preserveAspect = true;
            _ovEmbR = Btn(ot, ">", 212f, 270f, 34f, 34f, () => { _ovEmb = Cycle(_ovEmb, 1, GuildClient.Emblems.Count); UpdateOverviewPreview(); });
            _ovEmblemName = Txt(ot, "", 14, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
            Place(_ovEmblemName.gameObject, 254f, 270f, pw - 254f, 34f);

            Label(ot, Loc.T("lbl_name_tag"), 0f, 318f, 110f);
            // Name and tag share one row: the name takes what the 76 unit tag field and an 8 unit
            // gap leave over.
            _ovName = TextField(ot, "", 116f, 318f, pw - 116f - 84f, 34f, GuildServer.NameMax, false);
            _ovTag = TextField(ot, "", pw - 76f, 318f, 76f, 34f, GuildServer.TagMax, false);

            _ovNote = Txt(ot, "", 14, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
            Place(_ovNote.gameObject, 0f, 356f, pw, 30f);

            // Save sits above the leave or disband button, whose text DetailOverview sets
            // depending on rank.
            _ovSave = Btn(ot, Loc.T("btn_save"), 0f, 392f, pw, 38f, OnSaveInfo);
            _ovLeave = Btn(ot, "", 0f, 446f, pw, 38f, OnLeave);

            // — Member.
            _gMember = Group(d, "Member", 12f, 354f, pw, 132f);
            // Three rows of two buttons; DetailMember shows the first four for members and only
            // the last two for invites and applications.
            Transform mt = _gMember.transform;
            // The action codes 0 to 5 passed here are the ones OnMember switches on.
            _mPromote = Btn(mt, Loc.T("btn_promote"), 0f, 0f, half, 38f, () => OnMember(0));
            _mDemote = Btn(mt, Loc.T("btn_demote"), half + 8f, 0f, half, 38f, () => OnMember(1));
            _mKick = Btn(mt, "", 0f, 46f, half, 38f, () => OnMember(2));
            _mLeader = Btn(mt, "", half + 8f, 46f, half, 38f, () => OnMember(3));
            _mAccept = Btn(mt, Loc.T("btn_accept"), 0f, 92f, half, 38f, () => OnMember(4));
            _mDecline = Btn(mt, Loc.T("btn_decline"), half + 8f, 92f, half, 38f, () => OnMember(5));

            // — Item.
            _gItem = Group(d, "Item", 12f, 360f, pw, 126f);
            // Quantity row: minus, field, plus and a button that jumps to the largest allowed
            // amount.
            Transform it = _gItem.transform;
            Label(it, Loc.T("qty"), 0f, 0f, 100f);
            // GetQty reads 1 from an unreadable field, so the minus button then stays at 1 after
            // SetQty clamps it.
            Btn(it, "-", 104f, 0f, 36f, 34f, () => SetQty(GetQty() - 1));
            _qty = Field(it, 144f, 0f, 76f, 34f);
            Btn(it, "+", 224f, 0f, 36f, 34f, () => SetQty(GetQty() + 1));
            Btn(it, Loc.T("max"), 264f, 0f, 77f, 34f, () => SetQty(QtyLimit()));
            // After typing, the amount is re-clamped and the detail redrawn.
            _qty.onEndEdit.AddListener(v => SetQty(GetQty()));

            _itTotal = Txt(it, "", 15, Yellow, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
            Place(_itTotal.gameObject, 0f, 46f, pw, 26f);
            _itAction = Btn(it, "", 0f, 86f, pw, 38f, OnItemAction);

            // — Coins.
            _gCoins = Group(d, "Coins", 12f, 296f, pw, 190f);
            // Amount field with deposit and withdraw, bank transfers below them, and a full-width
            // donate button at the bottom.
            Transform coins = _gCoins.transform;
            Label(coins, Loc.T("lbl_amount"), 0f, 0f, 100f);
            _coinAmount = Field(coins, 104f, 0f, 200f, 34f);
            var coin = Img(coins, "Coin", 310f, 3f, 28f, 28f, Color.white);
            coin.sprite = _coinSprite;
            coin.preserveAspect = true;
            _cDeposit = Btn(coins, Loc.T("btn_deposit"), 0f, 48f, half, 38f, () => OnCoins(true, false));
            _cWithdraw = Btn(coins, Loc.T("btn_withdraw"), half + 8f, 48f, half, 38f, () => OnCoins(false, false));
            _cFromBank = Btn(coins, Loc.T("btn_from_bank"), 0f, 94f, half, 38f, () => OnCoins(true, true));
            // Typing an amount redraws the detail so the buttons enable only for amounts that can
            // be paid; writes made by code are skipped through _suppress.
            _coinAmount.onValueChanged.AddListener(v => { if (!_suppress) ShowDetail(); });
            _cDonate = Btn(coins, Loc.T("btn_donate"), 0f, 140f, pw, 38f, OnDonate);
            _cToBank = Btn(coins, Loc.T("btn_to_bank"), half + 8f, 94f, half, 38f, () => OnCoins(false, true));

            // — Rank.
            _gRank = Group(d, "Rank", 12f, 0f, pw, ListH);
            // The rank form fills the pane: title, name, sixteen permission toggles, daily coin
            // limit, info text and four buttons.
            Transform rt = _gRank.transform;
            _rTitle = Txt(rt, "", 22, Orange, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            Place(_rTitle.gameObject, 0f, 6f, pw, 32f);
            Label(rt, Loc.T("lbl_name"), 0f, 42f, 110f);
            _rName = TextField(rt, "", 116f, 42f, pw - 116f, 34f, GuildServer.MaxRankName, false);

            // Toggles fill two columns, left to right then down: toggle i goes to column i % 2 and
            // row i / 2, so the last pair sits at y 80 + 7 × 26.5 = 265.5, above the limit row at
            // 296.
            for (int i = 0; i < PermOrder.Length; i++)
            {
                float x = (i % 2) * (pw / 2f);
                float y = 80f + (i / 2) * 26.5f;
                _rToggles[i] = Check(rt, Loc.T("perm_" + PermOrder[i].ToString().ToLowerInvariant()), x, y, pw / 2f - 4f);
            }

            // The daily limit field reuses the integer field, so it is capped at nine characters.
            Label(rt, Loc.T("lbl_daily_limit"), 0f, 296f, 190f);
            _rLimit = Field(rt, 196f, 296f, 120f, 34f);
            Text hintLim = Txt(rt, Loc.T("limit_hint"), 13, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
            Place(hintLim.gameObject, 324f, 296f, pw - 324f, 34f);

            _rInfo = Txt(rt, "", 14, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            Place(_rInfo.gameObject, 0f, 334f, pw, 58f);

            _rSave = Btn(rt, Loc.T("btn_save"), 0f, 398f, pw, 38f, OnRankSave);
            // Three buttons share the bottom row: (401 − 16) / 3 ≈ 128.3 each.
            float third = (pw - 16f) / 3f;
            _rUp = Btn(rt, Loc.T("btn_rank_up"), 0f, 446f, third, 38f, () => OnRankOp(RankOp.MoveUp));
            _rDown = Btn(rt, Loc.T("btn_rank_down"), third + 8f, 446f, third, 38f, () => OnRankOp(RankOp.MoveDown));
            _rRemove = Btn(rt, "", 2f * (third + 8f), 446f, third, 38f, () => OnRankOp(RankOp.Remove));

            BuildProgressPanels(d);
            BuildDiplomacyPanel(d);
            // Emptying the wanted set and applying it right away starts every panel hidden.
            HidePanels();
            ApplyPanels();
        }

        private static void HidePanels()
        {
            _want.Clear();
        }

        private static void Show(GameObject go) { _want.Add(go); }

        private static void ApplyPanels()
        {
            // These are all the objects the pane toggles; a new panel has to be added here or it
            // will never be switched.
            GameObject[] all = { _card, _placeholder.gameObject, _gBrowse, _gInvite, _gCreate, _gOverview, _gMember, _gItem, _gCoins, _gRank, _gUpgrade, _gDiplo };
            foreach (GameObject go in all)
            {
                bool on = _want.Contains(go);
                // Only objects whose state differs are switched, so a redraw does not toggle
                // panels that are already right.
                if (go.activeSelf != on) go.SetActive(on);
            }
        }

        private static int Cycle(int v, int d, int n)
        {
            // With nothing to cycle through, the index stays 0.
            if (n <= 0) return 0;
            // Adding n before the second modulo keeps the result positive: Cycle(0, −1, 5) = ((−1
            // % 5) + 5) % 5 = 4.
            return ((v + d) % n + n) % n;
        }

        // ------------------------------------------------------------- tab panels

        private static void Placeholder(string text)
        {
            _placeholder.text = text;
            Show(_placeholder.gameObject);
        }

        private static void ListBrowse(ref string empty)
        {
            // Fetched once rather than per guild row.
            var pending = GuildClient.MyApplications;
            foreach (GuildInfo g in GuildClient.GuildList)
            {
                // Guilds the player has applied to are marked and drawn as hot rows.
                bool applied = pending.Exists(i => i.GuildId == g.Id);
                bool yours = GuildClient.InGuild && g.Id == GuildClient.GuildId;
                // Own guild first, then a pending application; other guilds get no right column
                // text.
                string right = yours ? Loc.T("yours") : applied ? Loc.T("applied") : "";
                AddRow("g:" + g.Id, g, Visuals.EmblemSprite(g.Emblem),
                       "<color=#" + g.ColorHex + ">[" + g.Tag + "]</color> " + g.Name,
                       Loc.T("browse_sub", g.LeaderName, g.MemberCount, g.OnlineCount),
                       right, yours ? Good : Yellow, false, applied);
            }
            // The message depends on the guild list itself, since every listed guild gets a row.
            if (GuildClient.GuildList.Count == 0) empty = Loc.T("no_guilds");
        }

        private static void ListInvites(ref string empty)
        {
            foreach (Invite inv in GuildClient.MyInvites)
            {
                GuildInfo g = GuildClient.Guild(inv.GuildId);
                // Invites from guilds not in the list are skipped, since there is nothing to show
                // for them.
                if (g == null) continue;
                AddRow("inv:" + inv.Id, inv, Visuals.EmblemSprite(g.Emblem),
                       "<color=#" + g.ColorHex + ">[" + g.Tag + "]</color> " + g.Name,
                       Loc.T("invited_by_ago", inv.ActorName, Ago(inv.Ticks)), "", Yellow, false, true);
            }
            foreach (Invite inv in GuildClient.MyApplications)
            {
                GuildInfo g = GuildClient.Guild(inv.GuildId);
                if (g == null) continue;
                AddRow("inv:" + inv.Id, inv, Visuals.EmblemSprite(g.Emblem),
                       "<color=#" + g.ColorHex + ">[" + g.Tag + "]</color> " + g.Name,
                       Loc.T("application_ago", Ago(inv.Ticks)), Loc.T("applied"), Grey, false, false);
            }
            // Before the first data arrives, an empty list reads as loading rather than as no
            // invites.
            if (_rows.Count == 0) empty = GuildClient.HasData ? Loc.T("no_invites") : Loc.T("loading");
        }

        private static void ListMembers(ref string empty)
        {
            // A new application waiting for an answer tops the list.
            foreach (Invite inv in GuildClient.Pending)
                if (inv.IsApplication)
                    AddRow("p:" + inv.Id, inv, null, inv.TargetName,
                           Loc.T("application_ago", Ago(inv.Ticks)), Loc.T("new_application"), Yellow, false, true);

            // People invited but not yet in.
            foreach (Invite inv in GuildClient.Pending)
                if (!inv.IsApplication)
                    AddRow("p:" + inv.Id, inv, null, inv.TargetName,
                           Loc.T("invited_by_ago", inv.ActorName, Ago(inv.Ticks)), Loc.T("invited"), Grey, false, false);

            // The member list is copied before sorting, so GuildClient's own order stays
            // untouched.
            var list = new List<MemberView>(GuildClient.GuildMembers);
            list.Sort((a, b) =>
            {
                // Sorted by rank with the leader at 0 first, then online before offline, then by
                // name without regard to case.
                int r = a.Data.Rank.CompareTo(b.Data.Rank);
                if (r != 0) return r;
                r = b.Online.CompareTo(a.Online);
                return r != 0 ? r : string.Compare(a.Data.Name, b.Data.Name, StringComparison.CurrentCultureIgnoreCase);
            });

            foreach (MemberView m in list)
            {
                string rank = RankName(m.Data.Rank);
                string sub = rank + "  ·  " + (m.Online ? Loc.T("online") : Loc.T("seen_ago", Ago(m.Data.LastSeenTicks)));
                string name = m.Data.Name + (m.Data.Pid == GuildClient.MyId ? "  <color=#9A9A9A>" + Loc.T("you") + "</color>" : "");
                AddRow("m:" + m.Data.Pid, m, null, name, sub, m.Online ? "●" : "", Good, false, false);
            }
            if (_rows.Count == 0) empty = Loc.T("loading");
        }

        private static void ListVault(ref string empty)
        {
            // Gear and material stacks are counted for the two mode buttons whatever page is
            // shown.
            int gear = 0, materials = 0;
            foreach (ItemView x in GuildClient.Vault)
            {
                if (VaultCat.IsGear(x.Data.Prefab)) gear++; else materials++;
            }

            // Each mode button shows how many stacks it holds against its slot limit.
            SetBtnText(_vmVault, Loc.T("vm_gear", gear, GuildClient.GearSlots));
            SetBtnText(_vmMat, Loc.T("vm_materials", materials, GuildClient.VaultSlots));
            SetBtnColor(_vmVault, _vaultMode == VaultMode.Vault ? Orange : Grey);
            SetBtnColor(_vmMat, _vaultMode == VaultMode.Materials ? Orange : Grey);
            SetBtnColor(_vmInv, _vaultMode == VaultMode.Inventory ? Orange : Grey);
            SetBtnColor(_vmCoins, _vaultMode == VaultMode.Coins ? Orange : Grey);

            switch (_vaultMode)
            {
                case VaultMode.Vault:
                case VaultMode.Materials:
                    for (int i = 0; i < GuildClient.Vault.Count; i++)
                    {
                        ItemView x = GuildClient.Vault[i];
                        // Gear stacks show on the Vault page and the rest on Materials.
                        if (VaultCat.IsGear(x.Data.Prefab) != (_vaultMode == VaultMode.Vault)) continue;
                        string sub = "x" + x.Data.Stack;
                        if (!string.IsNullOrEmpty(x.Data.CrafterName)) sub += "  ·  " + Loc.T("crafted_by", x.Data.CrafterName);
                        // The key joins the vault index and prefab, so two stacks of one item stay
                        // apart, and a selection survives a rebuild only while the same prefab is
                        // at the same index.
                        AddRow("v:" + i + ":" + x.Data.Prefab, x, ItemIcon(x.Item), x.DisplayName, sub,
                               "", Yellow, false, false);
                    }
                    if (_rows.Count == 0) empty = Loc.T(_vaultMode == VaultMode.Vault ? "armory_empty" : "warehouse_empty");
                    break;

                case VaultMode.Inventory:
                    Player p = Player.m_localPlayer;
                    if (p != null)
                    {
                        foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItemsInGridOrder())
                        {
                            if (!CanStore(p, it)) continue;
                            // Inventory rows are keyed by grid position, so the selection follows
                            // the slot rather than the item.
                            AddRow("i:" + it.m_gridPos.x + "," + it.m_gridPos.y, it, ItemIcon(it),
                                   GuildClient.DisplayName(it, it.m_shared.m_name), "x" + it.m_stack, "", Yellow, false, false);
                        }
                    }
                    if (_rows.Count == 0) empty = Loc.T("nothing_to_store");
                    break;

                default:
                    // The coins page lists only coin log entries, keyed by their position among
                    // them.
                    int c = 0;
                    foreach (LogEntry e in GuildClient.Log)
                    {
                        if (e.Kind != LogKind.CoinsIn && e.Kind != LogKind.CoinsOut) continue;
                        bool coinsIn = e.Kind == LogKind.CoinsIn;
                        AddRow("c:" + c, e, _coinSprite, LogText(e), Loc.T("ago", Ago(e.Ticks)),
                               (coinsIn ? "+" : "-") + e.Amount, coinsIn ? Good : Bad, true, false);
                        c++;
                    }
                    // An empty coin history is told apart from a log the player may not read.
                    if (c == 0) empty = GuildClient.ICan(Perm.ViewLog) ? Loc.T("no_coin_log") : Loc.T("log_hidden");
                    break;
            }
        }

        private static bool CanStore(Player p, ItemDrop.ItemData it)
        {
            // Items without a drop prefab cannot be stored, so they are left out.
            if (it == null || it.m_dropPrefab == null) return false;
            if (it.m_equipped || p.IsItemEquiped(it)) return false;
            // Equipped items and the coins themselves are left out; coins go through the coins
            // page.
            return it.m_shared.m_name != "$item_coins";
        }

        private static void ListRanks(ref string empty)
        {
            for (int i = 0; i < GuildClient.Ranks.Count; i++)
            {
                Rank r = GuildClient.Ranks[i];
                int count = 0;
                // Members per rank are counted from the roster for the row's subtitle.
                foreach (MemberView m in GuildClient.GuildMembers) if (m.Data.Rank == i) count++;

                int n = 0;
                // Rank 0 is the leader and counts as having every permission, whatever its stored
                // flags say.
                Perm p = i == 0 ? Perm.All : r.Perms;
                foreach (Perm f in PermOrder) if ((p & f) == f) n++;

                // The payload is the rank index itself, and the right column shows it 1-based, so
                // the leader rank reads "#1".
                AddRow("r:" + i, i, null, r.Name,
                       Loc.T("rank_sub", count, n, PermOrder.Length),
                       "#" + (i + 1), Grey, false, false);
            }
            if (_rows.Count == 0) empty = Loc.T("loading");
        }

        private static void ListLog(ref string empty)
        {
            // The guild is looked up once for the emblem shown on rows that are neither item nor
            // coin entries.
            GuildInfo guild = GuildClient.Guild(GuildClient.GuildId);
            for (int i = 0; i < GuildClient.Log.Count; i++)
            {
                LogEntry e = GuildClient.Log[i];
                Sprite icon = null;
                string right = "";
                Color col = Grey;
                // Item entries show the item's picture and a signed amount in green for in and red
                // for out; coin entries do the same with the coin icon.
                if (e.Kind == LogKind.ItemIn || e.Kind == LogKind.ItemOut)
                {
                    ItemDrop drop = ItemRecord.PrefabDrop(e.Prefab);
                    if (drop != null) icon = ItemIcon(drop.m_itemData);
                    right = (e.Kind == LogKind.ItemIn ? "+" : "-") + e.Amount;
                    col = e.Kind == LogKind.ItemIn ? Good : Bad;
                }
                else if (e.Kind == LogKind.CoinsIn || e.Kind == LogKind.CoinsOut)
                {
                    icon = _coinSprite;
                    right = (e.Kind == LogKind.CoinsIn ? "+" : "-") + e.Amount;
                    col = e.Kind == LogKind.CoinsIn ? Good : Bad;
                }
                else if (guild != null) icon = Visuals.EmblemSprite(guild.Emblem);

                // Log rows are keyed by position; Select ignores clicks on them.
                AddRow("l:" + i, e, icon, LogText(e), Loc.T("ago", Ago(e.Ticks)), right, col, false, false);
            }
            if (_rows.Count == 0) empty = GuildClient.ICan(Perm.ViewLog) ? Loc.T("log_empty") : Loc.T("log_hidden");
        }

        private static string ItemLabel(string prefab, long amount)
        {
            ItemDrop drop = ItemRecord.PrefabDrop(prefab);
            // An unknown prefab is shown by its raw name.
            string name = drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
            return name + " x" + amount;
        }

        private static string LogText(LogEntry e)
        {
            switch (e.Kind)
            {
                case LogKind.Created: return Loc.T("log_created", e.Actor, e.Text);
                case LogKind.Joined:
                    // Someone joining through another player's action gets the two-name text;
                    // joining by oneself gets the short one.
                    return e.Target.Length > 0 && e.Target != e.Actor
                        ? Loc.T("log_joined_by", e.Actor, e.Target) : Loc.T("log_joined", e.Actor);
                case LogKind.Left: return Loc.T("log_left", e.Actor);
                case LogKind.Kicked: return Loc.T("log_kicked", e.Target, e.Actor);
                case LogKind.Promoted: return Loc.T("log_promoted", e.Target, e.Text, e.Actor);
                case LogKind.Demoted: return Loc.T("log_demoted", e.Target, e.Text, e.Actor);
                case LogKind.Leader: return Loc.T("log_leader", e.Target, e.Actor);
                case LogKind.Info: return Loc.T("log_info", e.Actor);
                case LogKind.Renamed: return Loc.T("log_renamed", e.Actor, e.Text);
                case LogKind.Ranks: return Loc.T("log_ranks", e.Actor, e.Text);
                case LogKind.ItemIn: return Loc.T("log_item_in", e.Actor, ItemLabel(e.Prefab, e.Amount));
                case LogKind.ItemOut: return Loc.T("log_item_out", e.Actor, ItemLabel(e.Prefab, e.Amount));
                // A text of "bank" marks coins that moved to or from the bank and picks the bank
                // variant of the message.
                case LogKind.CoinsIn: return Loc.T(e.Text == "bank" ? "log_coins_in_bank" : "log_coins_in", e.Actor, e.Amount);
                case LogKind.CoinsOut: return Loc.T(e.Text == "bank" ? "log_coins_out_bank" : "log_coins_out", e.Actor, e.Amount);
                case LogKind.Invited: return Loc.T("log_invited", e.Actor, e.Target);
                case LogKind.Applied: return Loc.T("log_applied", e.Actor);
                // An amount of 1 marks a declined application; any other amount a declined invite.
                case LogKind.Declined: return Loc.T(e.Amount == 1 ? "log_declined_app" : "log_declined_inv", e.Actor, e.Target);
                case LogKind.Knowledge: return Loc.T("log_knowledge", e.Actor, e.Text);
                case LogKind.LevelUp: return Loc.T("log_levelup", e.Amount);
                case LogKind.Upgrade: return Loc.T("log_upgrade", e.Actor, Loc.T("up_" + e.Text), e.Amount);
                case LogKind.Achievement: return Loc.T("log_achievement", Loc.T("ach_" + e.Text), Loc.T("tier_" + e.Amount));
                case LogKind.Donation: return Loc.T("log_donation", e.Actor, e.Amount, e.Text);
                case LogKind.BannerPlaced: return Loc.T("log_banner_placed", e.Actor, e.Text);
                case LogKind.BannerLost: return Loc.T("log_banner_lost");
                case LogKind.Building: return Loc.T("log_building", e.Actor, Loc.T("b_" + e.Text));
                case LogKind.BossFirst: return Loc.T("log_boss_first", e.Actor, Localization.instance.Localize(e.Text));
                // The entry's text becomes part of the key with colons turned into underscores, so
                // a text "a:b" reads the key "log_d_a_b".
                case LogKind.Diplomacy: return Loc.T("log_d_" + e.Text.Replace(":", "_"), e.Actor, e.Target);
            }
            // Kinds without a case here show their enum name.
            return e.Kind.ToString();
        }

        private static string RankName(int rank)
        {
            // A rank outside the known list shows as "?".
            if (rank < 0 || rank >= GuildClient.Ranks.Count) return "?";
            return GuildClient.Ranks[rank].Name;
        }

        // ------------------------------------------------------- left info area

        private static void FillOverviewLeft()
        {
            GuildInfo g = GuildClient.Guild(GuildClient.GuildId);
            // Until this guild's entry and the client data both exist, the panel only says
            // loading.
            if (g == null || !GuildClient.HasData) { _leftInfo.text = Loc.T("loading"); return; }

            int online = 0;
            foreach (MemberView m in GuildClient.GuildMembers) if (m.Online) online++;
            string heading = "<color=#FFD27A>";
            // One rich-text block: the coloured name, the message of the day and description or an
            // italic none, then counts, treasury, vault use, age, level progress, points,
            // achievement tiers and the banner's position and size.
            var text = "<size=24><color=#" + g.ColorHex + ">[" + g.Tag + "] " + g.Name + "</color></size>\n\n" +
                     heading + Loc.T("lbl_motd") + "</color>\n" + (GuildClient.Motd.Length > 0 ? GuildClient.Motd : "<i>" + Loc.T("none") + "</i>") + "\n\n" +
                     heading + Loc.T("lbl_description") + "</color>\n" + (g.Description.Length > 0 ? g.Description : "<i>" + Loc.T("none") + "</i>") + "\n\n" +
                     heading + Loc.T("ov_guild") + "</color>\n" +
                     Loc.T("leader", g.LeaderName) + "\n" +
                     Loc.T("members_online", GuildClient.GuildMembers.Count, GuildClient.MaxMembers, online) + "\n" +
                     Loc.T("treasury", GuildClient.Coins) + "\n" +
                     Loc.T("vault_use", GuildClient.Vault.Count, GuildClient.VaultSlots) + "\n" +
                     Loc.T("founded_ago", Ago(g.CreatedTicks)) + "\n" +
                     Loc.T("ov_level", GuildClient.Level,
                          GuildClient.XpNeed > 0 ? GuildClient.XpInto + " / " + GuildClient.XpNeed : Loc.T("max_level")) + "\n" +
                     Loc.T("ov_points", GuildClient.PointsFree, GuildClient.PointsTotal) + "\n" +
                     Loc.T("ov_achievements", AchievementTiers(), Progress.Achievements.Length * 3) + "\n" +
                     (g.HasBanner
                        ? Loc.T("ov_banner", Mathf.RoundToInt(g.BannerPos.x), Mathf.RoundToInt(g.BannerPos.z), Mathf.RoundToInt(g.Half * 2f))
                        : Loc.T("ov_no_banner"));
            // Shared keys are mentioned only when there are any.
            if (GuildClient.KeysCount > 0) text += "\n" + Loc.T("shared_keys", GuildClient.KeysCount);
            text += "\n\n" + heading + Loc.T("ov_tips") + "</color>\n" +
                  Loc.T("tip_chat");
            if (GuildClient.WardsEnabled) text += "\n" + Loc.T("tip_ward");
            if (GuildClient.PinsEnabled) text += "\n" + Loc.T("tip_pins");
            if (!g.HasBanner) text += "\n" + Loc.T("tip_banner");
            _leftInfo.text = text;
        }

        private static void FillCreateLeft()
        {
            // Optional lines follow the server's settings for wards and chat.
            string text = "<size=22><color=#FFD27A>" + Loc.T("create_left_title") + "</color></size>\n\n" +
                Loc.T("create_left_body");
            if (GuildClient.WardsEnabled) text += "\n" + Loc.T("create_left_wards");
            if (GuildClient.ChatEnabled) text += "\n" + Loc.T("create_left_chat");
            _leftInfo.text = text;
        }

        // ------------------------------------------------------- detail contents

        private static void ShowDetail()
        {
            // Nothing to draw before Build has made the pane.
            if (_detail == null) return;
            // Every redraw starts with no panels wanted; the tab's Detail method asks for the ones
            // it uses and ApplyPanels hides the rest.
            HidePanels();
            switch (_tab)
            {
                case Tab.Browse: DetailBrowse(); break;
                case Tab.Invites: DetailInvite(); break;
                case Tab.Create: DetailCreate(); break;
                case Tab.Overview: DetailOverview(); break;
                case Tab.Members: DetailMember(); break;
                case Tab.Vault: DetailVault(); break;
                case Tab.Ranks: DetailRank(); break;
                case Tab.Log: DetailLog(); break;
                case Tab.Banner: DetailUpgrade(); break;
                case Tab.Achievements: DetailAchievement(); break;
                case Tab.Diplomacy: DetailDiplomacy(); break;
            }
            ApplyPanels();
        }

        private static string GuildBody(GuildInfo g)
        {
            // A missing description is shown as an italic note rather than a blank line.
            return (g.Description.Length > 0 ? g.Description : "<i>" + Loc.T("no_description") + "</i>") + "\n\n" +
                   Loc.T("leader", g.LeaderName) + "\n" +
                   Loc.T("members_online", g.MemberCount, GuildClient.MaxMembers, g.OnlineCount) + "\n" +
                   Loc.T("founded_ago", Ago(g.CreatedTicks));
        }

        private static void DetailBrowse()
        {
            var g = _sel as GuildInfo;
            if (g == null) { Placeholder(Loc.T("pick_guild")); return; }

            Card(Visuals.EmblemSprite(g.Emblem), "<color=#" + g.ColorHex + ">[" + g.Tag + "] " + g.Name + "</color>", "", GuildBody(g));
            Show(_gBrowse);

            Invite app = GuildClient.MyApplications.Find(i => i.GuildId == g.Id);
            // The first matching rule sets the button: already in a guild, then withdrawing an
            // existing application, then applications closed, a running cooldown, a full guild,
            // and finally applying, which waits for data.
            if (GuildClient.InGuild) SetBtn(_bApply, g.Id == GuildClient.GuildId ? Loc.T("btn_your_guild") : Loc.T("btn_in_guild"), false);
            else if (app != null) SetBtn(_bApply, Loc.T("btn_withdraw_app"), true);
            else if (!GuildClient.AllowApplications) SetBtn(_bApply, Loc.T("btn_apps_closed"), false);
            else if (GuildClient.CooldownTicks > 0) SetBtn(_bApply, Loc.T("btn_cooldown", Span(TimeSpan.FromTicks(GuildClient.CooldownTicks))), false);
            else if (g.MemberCount >= GuildClient.MaxMembers) SetBtn(_bApply, Loc.T("btn_full"), false);
            else SetBtn(_bApply, Loc.T("btn_apply"), GuildClient.HasData);
        }

        private static void OnApply()
        {
            var g = _sel as GuildInfo;
            if (g == null) return;
            Invite app = GuildClient.MyApplications.Find(i => i.GuildId == g.Id);
            // The same button withdraws an existing application or applies to the guild.
            Report(app != null ? GuildClient.Respond(app.Id, false) : GuildClient.Apply(g.Id));
        }

        private static void DetailInvite()
        {
            var inv = _sel as Invite;
            GuildInfo g = inv != null ? GuildClient.Guild(inv.GuildId) : null;
            if (g == null)
            {
                // With nothing selected, a hint to pick one is shown only when there is something
                // to pick.
                Placeholder(Loc.T(GuildClient.MyInvites.Count + GuildClient.MyApplications.Count > 0 ? "pick_invite" : "invites_info"));
                return;
            }
            string heading = inv.IsApplication ? Loc.T("your_application") : Loc.T("invited_by", inv.ActorName);
            Card(Visuals.EmblemSprite(g.Emblem), "<color=#" + g.ColorHex + ">[" + g.Tag + "] " + g.Name + "</color>",
                 heading, GuildBody(g) + "\n" + Loc.T("sent_ago", Ago(inv.Ticks)));
            Show(_gInvite);
            // Applications cannot be accepted by the applicant, so the accept button is hidden for
            // them.
            _iAccept.gameObject.SetActive(!inv.IsApplication);
            if (!inv.IsApplication)
            {
                // While a cooldown runs the accept button shows the time left and cannot be
                // clicked.
                bool onWait = GuildClient.CooldownTicks > 0;
                SetBtn(_iAccept, onWait ? Loc.T("btn_cooldown", Span(TimeSpan.FromTicks(GuildClient.CooldownTicks))) : Loc.T("btn_accept"), !onWait);
            }
            SetBtn(_iDecline, inv.IsApplication ? Loc.T("btn_withdraw_app") : Loc.T("btn_decline"), true);
        }

        private static void OnInvite(bool accept)
        {
            var inv = _sel as Invite;
            if (inv == null) return;
            Report(GuildClient.Respond(inv.Id, accept));
        }

        private static void DetailCreate()
        {
            Show(_gCreate);
            // The emblem index is clamped once per visit to the tab, so a shorter emblem list does
            // not leave it out of range.
            if (_filledFor != "create")
            {
                _filledFor = "create";
                if (GuildClient.Emblems.Count > 0 && _crEmb >= GuildClient.Emblems.Count) _crEmb = 0;
            }
            UpdateCreatePreview();
        }

        private static void UpdateCreatePreview()
        {
            // Called before the form exists, there is nothing to update.
            if (_crPreview == null) return;
            // Colour and emblem indexes are clamped where they are read, so an index left over
            // from a longer list still picks a valid entry.
            string color = Palette.Colors[Mathf.Clamp(_crColor, 0, Palette.Colors.Length - 1)];
            _crSwatch.color = Palette.ToColor(color);
            string emblem = GuildClient.Emblems.Count > 0 ? GuildClient.Emblems[Mathf.Clamp(_crEmb, 0, GuildClient.Emblems.Count - 1)] : "";
            Sprite sp = Visuals.EmblemSprite(emblem);
            _crEmblem.sprite = sp;
            _crEmblem.enabled = sp != null;
            _crPrevEmblem.sprite = sp;
            _crPrevEmblem.enabled = sp != null;
            ItemDrop drop = ItemRecord.PrefabDrop(emblem);
            _crEmblemName.text = drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : "";

            // The preview shows the tag trimmed and upper-cased, with placeholders for an empty
            // tag or name.
            string tag = (_crTag.text ?? "").Trim().ToUpperInvariant();
            string name = (_crName.text ?? "").Trim();
            _crPreview.text = "<color=#" + color + ">[" + (tag.Length > 0 ? tag : "???") + "]</color> " + (name.Length > 0 ? name : Loc.T("name_placeholder"));

            long cost = GuildClient.CreateCost;
            // The bank pays as much of the cost as it holds and the pocket the rest: a cost of 500
            // with 200 in the bank leaves 300 to pay from the inventory.
            long bank = GuildClient.MarketAvailable ? Math.Min(GuildClient.BankBalance, cost) : 0;
            long pocket = cost - bank;
            string text = Loc.T("create_cost", cost);
            if (cost > 0 && GuildClient.MarketAvailable) text += "\n" + Loc.T("create_cost_split", bank, pocket);
            if (GuildClient.CooldownTicks > 0) text += "\n<color=#FF7766>" + Loc.T("cooldown_left", Span(TimeSpan.FromTicks(GuildClient.CooldownTicks))) + "</color>";
            _crCost.text = text;
            // Only the pocket part has to be in the inventory.
            bool enough = GuildClient.CountCoins() >= pocket;

            // The first matching rule sets the create button: no data yet, a cooldown, too few
            // coins, and otherwise create, which also needs at least one emblem.
            if (!GuildClient.HasData) { SetBtn(_crButton, Loc.T("loading_short"), false); return; }
            if (GuildClient.CooldownTicks > 0) { SetBtn(_crButton, Loc.T("btn_cooldown", Span(TimeSpan.FromTicks(GuildClient.CooldownTicks))), false); return; }
            if (!enough) { SetBtn(_crButton, Loc.T("btn_poor", cost), false); return; }
            SetBtn(_crButton, GuildClient.Busy ? Loc.T("btn_wait") : Loc.T("btn_create_cost", cost), emblem.Length > 0);
        }

        private static void OnCreate()
        {
            // The same clamping as the preview, so what is sent is what was shown.
            string color = Palette.Colors[Mathf.Clamp(_crColor, 0, Palette.Colors.Length - 1)];
            string emblem = GuildClient.Emblems.Count > 0 ? GuildClient.Emblems[Mathf.Clamp(_crEmb, 0, GuildClient.Emblems.Count - 1)] : "";
            Report(GuildClient.Create(_crName.text, _crTag.text, color, emblem));
        }

        private static void DetailOverview()
        {
            GuildInfo g = GuildClient.Guild(GuildClient.GuildId);
            if (g == null || !GuildClient.HasData) { Placeholder(Loc.T("loading")); return; }

            Show(_gOverview);
            string key = "ov:" + g.Id;
            // The fields are filled once per guild; later redraws keep what the player typed.
            if (_filledFor != key)
            {
                _filledFor = key;
                // Writes made here are marked as coming from code.
                _suppress = true;
                _ovMotd.text = GuildClient.Motd;
                _ovDesc.text = g.Description;
                _ovName.text = g.Name;
                _ovTag.text = g.Tag;
                _suppress = false;
                // A colour or emblem not found in the lists gives index −1, which is turned into
                // 0.
                _ovColor = Math.Max(0, Array.IndexOf(Palette.Colors, g.ColorHex));
                _ovEmb = Math.Max(0, GuildClient.Emblems.IndexOf(g.Emblem));
            }

            // Editing permission opens motd, description, colour and emblem; name and tag are left
            // to the leader, rank 0.
            bool canEdit = GuildClient.ICan(Perm.EditInfo);
            bool boss = GuildClient.MyRank == 0;
            _ovMotd.interactable = canEdit;
            _ovDesc.interactable = canEdit;
            _ovColL.interactable = canEdit; _ovColR.interactable = canEdit;
            _ovEmbL.interactable = canEdit; _ovEmbR.interactable = canEdit;
            _ovName.interactable = boss;
            _ovTag.interactable = boss;

            // The note explains what the player cannot change: nothing without the permission, or
            // name and tag for everyone but the leader.
            _ovNote.text = !canEdit ? Loc.T("ov_no_edit") : boss ? "" : Loc.T("ov_leader_name");
            UpdateOverviewPreview();
            SetBtn(_ovSave, GuildClient.Busy ? Loc.T("btn_wait") : Loc.T("btn_save"), canEdit);

            if (boss)
            {
                // The leader cannot disband while the vault holds items or coins; alone in the
                // guild, the button leaves and disbands in one go.
                bool alone = GuildClient.GuildMembers.Count <= 1;
                bool empty = GuildClient.Vault.Count == 0 && GuildClient.Coins == 0;
                if (!empty) SetBtn(_ovLeave, Loc.T("btn_disband_vault"), false);
                else SetBtn(_ovLeave, ConfirmLabel("disband", alone ? Loc.T("btn_leave_disband") : Loc.T("btn_disband")), true);
            }
            else SetBtn(_ovLeave, ConfirmLabel("leave", Loc.T("btn_leave")), true);
        }

        private static void UpdateOverviewPreview()
        {
            // Called before the overview panel exists, there is nothing to update.
            if (_ovSwatch == null) return;
            _ovSwatch.color = Palette.ToColor(Palette.Colors[Mathf.Clamp(_ovColor, 0, Palette.Colors.Length - 1)]);
            string emblem = GuildClient.Emblems.Count > 0 ? GuildClient.Emblems[Mathf.Clamp(_ovEmb, 0, GuildClient.Emblems.Count - 1)] : "";
            Sprite sp = Visuals.EmblemSprite(emblem);
            _ovEmblem.sprite = sp;
            _ovEmblem.enabled = sp != null;
            ItemDrop drop = ItemRecord.PrefabDrop(emblem);
            _ovEmblemName.text = drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : "";
        }

        private static void OnSaveInfo()
        {
            GuildInfo g = GuildClient.Guild(GuildClient.GuildId);
            if (g == null) return;
            string color = Palette.Colors[Mathf.Clamp(_ovColor, 0, Palette.Colors.Length - 1)];
            // With no emblems known, the guild keeps its current emblem.
            string emblem = GuildClient.Emblems.Count > 0 ? GuildClient.Emblems[Mathf.Clamp(_ovEmb, 0, GuildClient.Emblems.Count - 1)] : g.Emblem;
            bool boss = GuildClient.MyRank == 0;
            // Only the leader's name and tag edits are sent; everyone else sends the guild's
            // current ones unchanged.
            Report(GuildClient.EditInfo(_ovMotd.text, _ovDesc.text, color, emblem, boss ? _ovName.text : g.Name, boss ? _ovTag.text : g.Tag));
        }

        private static void OnLeave()
        {
            if (GuildClient.MyRank == 0)
            {
                if (!Confirm("disband")) return;
                // Both need a second click within 4 seconds; a leader alone leaves, which matches
                // the leave-and-disband label, and otherwise disbands the guild.
                Report(GuildClient.GuildMembers.Count <= 1 ? GuildClient.Leave() : GuildClient.Disband());
            }
            else
            {
                if (!Confirm("leave")) return;
                Report(GuildClient.Leave());
            }
        }

        private static void DetailMember()
        {
            GuildInfo g = GuildClient.Guild(GuildClient.GuildId);

            // A selected invite or application shows its own card, with only the accept and
            // decline buttons.
            if (_sel is Invite inv)
            {
                Card(null, inv.TargetName, inv.IsApplication ? Loc.T("application") : Loc.T("invitation"),
                     inv.IsApplication
                        ? Loc.T("application_body", inv.TargetName, Ago(inv.Ticks))
                        : Loc.T("invitation_body", inv.ActorName, Ago(inv.Ticks), GuildClient.InviteHours));
                Show(_gMember);
                bool manage = GuildClient.ICan(Perm.Invite);
                _mPromote.gameObject.SetActive(false);
                _mDemote.gameObject.SetActive(false);
                _mKick.gameObject.SetActive(false);
                _mLeader.gameObject.SetActive(false);
                _mAccept.gameObject.SetActive(inv.IsApplication);
                _mDecline.gameObject.SetActive(true);
                // Accepting needs the invite permission and a free member slot; declining or
                // cancelling needs only the permission.
                SetBtn(_mAccept, Loc.T("btn_accept"), manage && GuildClient.GuildMembers.Count < GuildClient.MaxMembers);
                SetBtn(_mDecline, inv.IsApplication ? Loc.T("btn_decline") : Loc.T("btn_cancel_invite"), manage);
                return;
            }

            // With no member selected, the card shows the guild's member count and help text.
            if (!(_sel is MemberView mv))
            {
                if (g != null)
                    Card(Visuals.EmblemSprite(g.Emblem), Loc.T("members_title"),
                         Loc.T("members_online", GuildClient.GuildMembers.Count, GuildClient.MaxMembers, g.OnlineCount),
                         Loc.T(GuildClient.ICan(Perm.Invite) ? "members_help_invite" : "members_help"));
                else Placeholder(Loc.T("loading"));
                return;
            }

            Member m = mv.Data;
            bool me = m.Pid == GuildClient.MyId;
            int myRank = GuildClient.MyRank;

            string body = Loc.T("joined_ago", Ago(m.JoinedTicks)) + "\n" +
                          (mv.Online ? Loc.T("online_now") : Loc.T("seen_ago_cap", Ago(m.LastSeenTicks)));
            // The leader, rank 0, and unknown ranks get no withdrawal line; other ranks get one
            // only if they may take coins, with their daily limit when it is above 0.
            if (m.Rank > 0 && m.Rank < GuildClient.Ranks.Count)
            {
                Rank r = GuildClient.Ranks[m.Rank];
                if ((r.Perms & Perm.VaultCoins) == Perm.VaultCoins)
                    body += "\n" + (r.DailyCoinLimit > 0
                        ? Loc.T("withdrawn_today_limit", m.WithdrawnToday, r.DailyCoinLimit)
                        : Loc.T("withdrawn_today", m.WithdrawnToday));
            }
            if (me) body += "\n\n<color=#9A9A9A>" + Loc.T("this_is_you") + "</color>";

            Card(g != null ? Visuals.EmblemSprite(g.Emblem) : null, m.Name, RankName(m.Rank), body);
            Show(_gMember);
            _mPromote.gameObject.SetActive(true);
            _mDemote.gameObject.SetActive(true);
            _mKick.gameObject.SetActive(true);
            _mLeader.gameObject.SetActive(true);
            _mAccept.gameObject.SetActive(false);
            _mDecline.gameObject.SetActive(false);

            // Lower rank numbers are higher ranks, so another member is below when their number is
            // greater than the player's own.
            bool below = !me && m.Rank > myRank;
            bool canRank = GuildClient.ICan(Perm.Promote);
            // Promoting moves to the rank number one smaller, which must stay below the player's
            // rank and never reach the leader rank 0: with own rank 1, a member at 3 can go to 2,
            // but one at 2 cannot go to 1.
            SetBtn(_mPromote, Loc.T("btn_promote"), canRank && below && m.Rank - 1 > myRank && m.Rank - 1 >= 1);
            // Demoting needs a rank below the current one to exist.
            SetBtn(_mDemote, Loc.T("btn_demote"), canRank && below && m.Rank + 1 < GuildClient.Ranks.Count);
            SetBtn(_mKick, ConfirmLabel("kick:" + m.Pid, Loc.T("btn_kick")), GuildClient.ICan(Perm.Kick) && below);
            // Only the leader can hand over leadership, and not to themselves; like kicking, it
            // needs a second click.
            SetBtn(_mLeader, ConfirmLabel("leader:" + m.Pid, Loc.T("btn_make_leader")), myRank == 0 && !me);
        }

        private static void OnMember(int action)
        {
            if (_sel is Invite inv)
            {
                // Codes 4 and 5 are accept and decline; the member codes do nothing for an invite.
                if (action == 4) Report(GuildClient.Respond(inv.Id, true));
                else if (action == 5) Report(GuildClient.Respond(inv.Id, false));
                return;
            }

            var mv = _sel as MemberView;
            if (mv == null) return;
            switch (action)
            {
                // Promotion asks for the rank number one smaller, demotion one larger; kick and
                // leadership need a confirmation first.
                case 0: Report(GuildClient.SetRank(mv.Data.Pid, mv.Data.Rank - 1)); break;
                case 1: Report(GuildClient.SetRank(mv.Data.Pid, mv.Data.Rank + 1)); break;
                case 2: if (Confirm("kick:" + mv.Data.Pid)) Report(GuildClient.Kick(mv.Data.Pid)); break;
                case 3: if (Confirm("leader:" + mv.Data.Pid)) Report(GuildClient.TransferLeader(mv.Data.Pid)); break;
            }
        }

        private static void SetVaultMode(VaultMode m)
        {
            _vaultMode = m;
            // Changing the page drops the selection and filled fields, since the old payload
            // belongs to another list.
            _selKey = "";
            _sel = null;
            _filledFor = "";
            RebuildList();
            ShowDetail();
        }

        // The index of the selected item in the list, or -1.
        private static int VaultIndex()
        {
            // Only vault rows have keys starting with "v:"; inventory rows and nothing selected
            // give −1.
            if (!_selKey.StartsWith("v:")) return -1;
            ItemView a = _sel as ItemView;
            if (a == null) return -1;
            return GuildClient.Vault.IndexOf(a);
        }

        private static void DetailVault()
        {
            var a = _sel as ItemView;
            var ip = _sel as ItemDrop.ItemData;
            // With no item selected, including a selected coin log entry, the coins panel is
            // shown.
            if (a == null && ip == null) { DetailCoins(); return; }

            ItemDrop.ItemData it = a != null ? a.Item : ip;
            int available = a != null ? a.Data.Stack : ip.m_stack;
            string name = a != null ? a.DisplayName : GuildClient.DisplayName(ip, ip.m_shared.m_name);

            string tip;
            // A stored item without its item data is shown with a message instead of a tooltip.
            if (it == null) tip = Loc.T("missing_mod");
            else
            {
                try
                {
                    // The game's own tooltip is used, and the plain description if building it
                    // throws.
                    tip = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(it, it.m_quality, false, it.m_worldLevel, available, false));
                }
                catch { tip = Localization.instance.Localize(it.m_shared.m_description); }
            }
            Card(ItemIcon(it), name, a != null ? Loc.T("in_vault", available) : Loc.T("in_inventory", available), tip);
            // The item card gets a taller body for the tooltip.
            _cBody.rectTransform.sizeDelta = new Vector2(DetW - 24f, 260f);
            Show(_gItem);

            // One item at a time by default — a lot of gear is not stackable at all.
            string key = (a != null ? "v" : "i") + _selKey;
            // The key starts with "v" or "i" before the row key, so the quantity is set once per
            // selection: 1 when taking from the vault, the whole stack when storing.
            if (_filledFor != key)
            {
                _filledFor = key;
                _suppress = true;
                _qty.text = (a != null ? 1 : available).ToString();
                _suppress = false;
            }
            else if (GetQty() > available) SetQty(available);

            // The shown and sent amount is kept between 1 and the stack size.
            int n = Mathf.Clamp(GetQty(), 1, available);
            if (a != null)
            {
                bool ok = GuildClient.ICan(Perm.VaultItems);
                _itTotal.text = ok ? Loc.T("withdraw_hint", n) : Loc.T("no_perm_items");
                SetBtn(_itAction, GuildClient.Busy ? Loc.T("btn_wait") : Loc.T("btn_take", n), ok);
            }
            else
            {
                bool ok = GuildClient.ICan(Perm.VaultDeposit);
                // Storing counts the stacks already held in the item's category against that
                // category's slot limit, never showing fewer than 0 slots left.
                bool gear = ip.m_dropPrefab != null && VaultCat.IsGear(ip.m_dropPrefab.name);
                int holding = 0;
                foreach (ItemView x in GuildClient.Vault) if (VaultCat.IsGear(x.Data.Prefab) == gear) holding++;
                int size = gear ? GuildClient.GearSlots : GuildClient.VaultSlots;
                _itTotal.text = ok ? Loc.T(gear ? "armory_slots_left" : "warehouse_slots_left", Math.Max(0, size - holding)) : Loc.T("no_perm_deposit");
                SetBtn(_itAction, GuildClient.Busy ? Loc.T("btn_wait") : Loc.T("btn_store", n), ok);
            }
        }

        private static void DetailCoins()
        {
            MemberView me = GuildClient.Me;
            string limit = "";
            // Ranks other than the leader get a line on whether and how much they may take today.
            if (me != null && me.Data.Rank > 0 && me.Data.Rank < GuildClient.Ranks.Count)
            {
                Rank r = GuildClient.Ranks[me.Data.Rank];
                if ((r.Perms & Perm.VaultCoins) != Perm.VaultCoins) limit = Loc.T("coins_no_withdraw");
                else if (r.DailyCoinLimit > 0) limit = Loc.T("withdrawn_today_limit", me.Data.WithdrawnToday, r.DailyCoinLimit);
                else limit = Loc.T("coins_no_limit");
            }
            else if (me != null)
            {
                // The leader, and a rank not in the list, get the no-limit line.
                limit = Loc.T("coins_no_limit");
            }
            string txt = Loc.T("treasury_desc") + "\n\n" + Loc.T("treasury", GuildClient.Coins) + "\n" + limit;

            // The subtitle hints at picking an item only when the coins panel is shown because
            // nothing was selected on a gear or materials page.
            Card(_coinSprite, Loc.T("treasury_title"), _vaultMode == VaultMode.Coins ? "" : Loc.T("pick_item_hint"), txt);
            _cBody.rectTransform.sizeDelta = new Vector2(DetW - 24f, 200f);
            Show(_gCoins);

            int n = CoinAmount();
            bool dep = GuildClient.ICan(Perm.VaultDeposit) && GuildClient.HasData && !GuildClient.Busy;
            bool wd = GuildClient.ICan(Perm.VaultCoins) && GuildClient.HasData && !GuildClient.Busy;
            // Each button needs its permission, loaded data, no running request and an amount
            // above 0 that the source can pay: the inventory for deposits and the treasury for
            // withdrawals.
            _cDeposit.interactable = dep && n > 0 && n <= GuildClient.CountCoins();
            _cWithdraw.interactable = wd && n > 0 && n <= GuildClient.Coins;
            _cFromBank.gameObject.SetActive(GuildClient.MarketAvailable);
            _cToBank.gameObject.SetActive(GuildClient.MarketAvailable);
            // Bank transfers are limited by the bank balance one way and the treasury the other,
            // and are shown only while the market is available.
            _cFromBank.interactable = dep && n > 0 && n <= GuildClient.BankBalance;
            _cToBank.interactable = wd && n > 0 && n <= GuildClient.Coins;

            _cDonate.gameObject.SetActive(GuildClient.DonationRate > 0);
            // The donate label shows the experience the amount buys, in whole steps of the rate:
            // 250 coins at a rate of 100 give 2.
            string donateTxt = (n >= GuildClient.DonationRate && GuildClient.DonationRate > 0)
                ? Loc.T("btn_donate_xp", n / GuildClient.DonationRate)
                : Loc.T("btn_donate");
            SetBtnText(_cDonate, ConfirmLabel("donate", donateTxt));
            _cDonate.interactable = wd && GuildClient.DonationRate > 0 && n >= GuildClient.DonationRate && n <= GuildClient.Coins;
        }

        private static void OnDonate()
        {
            // The amount is read before the confirmation check; the first click only arms the
            // button.
            int n = CoinAmount();
            if (!Confirm("donate")) return;
            string err = GuildClient.Donate(n);
            // On success the amount field is emptied without triggering its listener.
            if (err == null) { _suppress = true; _coinAmount.text = ""; _suppress = false; }
            Report(err);
        }

        private static int CoinAmount()
        {
            int n;
            // An empty or unreadable amount counts as 0, which disables every coin button.
            return int.TryParse(_coinAmount.text, out n) ? n : 0;
        }

        private static void OnCoins(bool deposit, bool bank)
        {
            int n = CoinAmount();
            // The same method serves all four coin buttons; bank picks the bank as the other side.
            string err = deposit ? GuildClient.DepositCoins(n, bank) : GuildClient.WithdrawCoins(n, bank);
            if (err == null) { _suppress = true; _coinAmount.text = ""; _suppress = false; }
            Report(err);
        }

        private static int GetQty()
        {
            int n;
            // An empty or unreadable quantity counts as 1.
            return int.TryParse(_qty.text, out n) ? n : 1;
        }

        private static int QtyLimit()
        {
            var a = _sel as ItemView;
            // The largest amount is the selected stack, or 1 with nothing selected.
            if (a != null) return a.Data.Stack;
            var ip = _sel as ItemDrop.ItemData;
            return ip != null ? ip.m_stack : 1;
        }

        private static void SetQty(int n)
        {
            // The amount is kept between 1 and the stack size, and at 1 even when the limit reads
            // 0.
            n = Mathf.Clamp(n, 1, Math.Max(1, QtyLimit()));
            _suppress = true;
            _qty.text = n.ToString();
            _suppress = false;
            // Redrawing updates the total line and the button's amount.
            ShowDetail();
        }

        private static void OnItemAction()
        {
            var a = _sel as ItemView;
            var ip = _sel as ItemDrop.ItemData;
            string err = null;

            if (a != null)
            {
                // The quantity is clamped again before sending, in case the field changed since
                // the last redraw.
                err = GuildClient.WithdrawItem(VaultIndex(), a, Mathf.Clamp(GetQty(), 1, a.Data.Stack));
            }
            else if (ip != null)
            {
                err = GuildClient.DepositItem(ip, Mathf.Clamp(GetQty(), 1, ip.m_stack));
                // After a successful deposit the item may be gone from the inventory, so the
                // selection is dropped and the list rebuilt at once, with the fingerprint updated
                // so Update does not redo it.
                if (err == null)
                {
                    _selKey = "";
                    _sel = null;
                    _invHash = InventoryHash();
                    RebuildList();
                }
            }

            Report(err);
        }

        private static void DetailRank()
        {
            // With no rank selected, the card shows help that depends on the manage permission.
            if (!(_sel is int))
            {
                Card(null, Loc.T("ranks_title"), "", Loc.T(GuildClient.ICan(Perm.ManageRanks) ? "ranks_help_manage" : "ranks_help"));
                return;
            }
            int rank = (int)_sel;
            // A selected rank that no longer exists, for example after a removal, is deselected.
            if (rank < 0 || rank >= GuildClient.Ranks.Count) { Deselect(); return; }

            Rank r = GuildClient.Ranks[rank];
            int myRank = GuildClient.MyRank;
            bool canManage = GuildClient.ICan(Perm.ManageRanks);
            // A rank can be edited with the manage permission when it is below the player's own
            // rank, or by the leader on the leader rank.
            bool editable = canManage && (rank > myRank || (rank == 0 && myRank == 0));
            // The leader holds every permission; an unknown own rank holds none.
            Perm mine = myRank == 0 ? Perm.All : (myRank < GuildClient.Ranks.Count ? GuildClient.Ranks[myRank].Perms : Perm.None);

            Show(_gRank);
            // The key includes the rank's name, so a rename coming back from the server refills
            // the fields.
            string key = "rank:" + rank + ":" + r.Name;
            if (_filledFor != key)
            {
                _filledFor = key;
                _suppress = true;
                _rName.text = r.Name;
                _rLimit.text = r.DailyCoinLimit.ToString();
                // The leader rank shows every permission ticked, matching how it is treated.
                Perm p = rank == 0 ? Perm.All : r.Perms;
                for (int i = 0; i < PermOrder.Length; i++) _rToggles[i].isOn = (p & PermOrder[i]) == PermOrder[i];
                _suppress = false;
            }

            _rTitle.text = Loc.T("rank_title", rank + 1, r.Name);
            _rName.interactable = editable;
            // The leader rank keeps its permissions and limit fixed; on other ranks, only
            // permissions the player holds themselves can be toggled.
            _rLimit.interactable = editable && rank != 0;
            for (int i = 0; i < PermOrder.Length; i++)
                _rToggles[i].interactable = editable && rank != 0 && (mine & PermOrder[i]) == PermOrder[i];

            int count = 0;
            foreach (MemberView m in GuildClient.GuildMembers) if (m.Data.Rank == rank) count++;
            string info = Loc.T("rank_members", count);
            if (rank == 0) info += "\n" + Loc.T("rank_leader_info");
            else if (rank == GuildClient.Ranks.Count - 1) info += "\n" + Loc.T("rank_lowest_info");
            if (!editable) info += "\n<color=#FF7766>" + Loc.T(canManage ? "rank_above_you" : "rank_no_manage") + "</color>";
            _rInfo.text = info;

            SetBtn(_rSave, GuildClient.Busy ? Loc.T("btn_wait") : Loc.T("btn_save"), editable);
            // Moving up must keep the rank below the player's own and off the leader slot; moving
            // down needs a lower rank to swap with; removing needs a second click and more than
            // two ranks.
            SetBtn(_rUp, Loc.T("btn_rank_up"), canManage && rank - 1 > myRank && rank - 1 >= 1);
            SetBtn(_rDown, Loc.T("btn_rank_down"), canManage && rank >= 1 && rank > myRank && rank + 1 < GuildClient.Ranks.Count);
            SetBtn(_rRemove, ConfirmLabel("rankdel:" + rank, Loc.T("btn_rank_remove")), canManage && rank >= 1 && rank > myRank && GuildClient.Ranks.Count > 2);
        }

        private static void OnRankSave()
        {
            if (!(_sel is int)) return;
            int rank = (int)_sel;
            Perm p = Perm.None;
            // Permissions are rebuilt from the toggles in PermOrder order.
            for (int i = 0; i < PermOrder.Length; i++) if (_rToggles[i].isOn) p |= PermOrder[i];
            int limit;
            // An unreadable limit becomes 0, and a negative one is raised to 0 when sent.
            if (!int.TryParse(_rLimit.text, out limit)) limit = 0;
            // Clearing the filled key makes the fields reload from the server's answer.
            _filledFor = "";
            Report(GuildClient.EditRanks(RankOp.Save, rank, _rName.text, p, Math.Max(0, limit)));
        }

        private static void OnRankOp(RankOp op)
        {
            if (!(_sel is int)) return;
            int rank = (int)_sel;
            // Removing a rank needs a second click within 4 seconds.
            if (op == RankOp.Remove && !Confirm("rankdel:" + rank)) return;
            // After a move the selection follows the rank to its new index; after a removal it is
            // dropped.
            int follow = op == RankOp.MoveDown ? rank + 1 : op == RankOp.MoveUp ? rank - 1 : -1;
            string err = GuildClient.EditRanks(op, rank, "", Perm.None, 0);
            // The selection is moved by key and payload together, so the next rebuild finds the
            // row at its new position.
            if (err == null && follow >= 0) { _selKey = "r:" + follow; _sel = follow; }
            else if (err == null) Deselect();
            _filledFor = "";
            Report(err);
        }

        private static void DetailLog()
        {
            GuildInfo g = GuildClient.Guild(GuildClient.GuildId);
            string txt = Loc.T("log_desc");
            if (GuildClient.KeysCount > 0) txt += "\n\n" + Loc.T("shared_keys", GuildClient.KeysCount);
            // The card shows how many log entries there are and mentions shared keys only when
            // there are any.
            Card(g != null ? Visuals.EmblemSprite(g.Emblem) : null, Loc.T("log_title"), Loc.T("log_count", GuildClient.Log.Count), txt);
        }

        // ================================================== banner and progress

        private static void BuildProgressPanels(Transform d)
        {
            float pw = DetW - 24f;
            // The cost and the buy button of the selected upgrade.
            _gUpgrade = Group(d, "Upgrade", 12f, 300f, pw, 186f);
            // The cost text shrinks between sizes 15 and 10 to fit the 136 units above the buy
            // button.
            _uCost = Txt(_gUpgrade.transform, "", 15, Beige, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            _uCost.resizeTextForBestFit = true;
            _uCost.resizeTextMinSize = 10;
            _uCost.resizeTextMaxSize = 15;
            Place(_uCost.gameObject, 0f, 0f, pw, 136f);
            _uBuy = Btn(_gUpgrade.transform, "", 0f, 146f, pw, 38f, OnBuyUpgrade);
        }

        // A thing shows the same pictures the game uses for it.
        private static Sprite IconOf(string prefab)
        {
            // An unknown prefab gives no picture.
            ItemDrop drop = ItemRecord.PrefabDrop(prefab);
            return drop != null ? ItemIcon(drop.m_itemData) : null;
        }

        private static int VaultHas(string prefab)
        {
            int n = 0;
            // Vault stacks of the same prefab are added up, with names compared without regard to
            // case.
            foreach (ItemView x in GuildClient.Vault)
                if (string.Equals(x.Data.Prefab, prefab, StringComparison.OrdinalIgnoreCase)) n += x.Data.Stack;
            return n;
        }

        private static string EffectText(string id, int tier)
        {
            // The value is looked up for every id, though only the percentage and comfort effects
            // use it.
            float v = Progress.Value(id, tier);
            switch (id)
            {
                case "territory":
                    // Territory grows from a base: with a base of 30 and 10 per tier, tier 2 gives
                    // 50 metres; tier 0 still shows the base.
                    int metres = GuildClient.TerritoryBase + tier * GuildClient.TerritoryPer;
                    return Loc.T("eff_territory", metres);
                case "vault":
                    return tier > 0 ? Loc.T("eff_vault", tier * GuildClient.VaultPer) : Loc.T("eff_none");
                case "members":
                    return tier > 0 ? Loc.T("eff_members", tier * GuildClient.MembersPer) : Loc.T("eff_none");
            }
            // Vault, members and territory are handled above; every other upgrade shows nothing
            // before its first tier.
            if (tier <= 0) return Loc.T("eff_none");
            switch (id)
            {
                // Multipliers become percentages: a value of 1.15 shows as 15, and resilience
                // counts down, so 0.9 shows as 10.
                case "regen": return Loc.T("eff_regen", Mathf.RoundToInt((v - 1f) * 100f));
                case "comfort": return Loc.T("eff_comfort", Mathf.RoundToInt(v));
                case "monsterward": return Loc.T("eff_monsterward");
                case "resilience": return Loc.T("eff_resilience", Mathf.RoundToInt((1f - v) * 100f));
                case "production": return Loc.T("eff_production", Mathf.RoundToInt((v - 1f) * 100f));
                case "growth": return Loc.T("eff_growth", Mathf.RoundToInt((v - 1f) * 100f));
                case "respawn": return Loc.T("eff_respawn");
            }
            return "";
        }

        // Where one upgrade stands for the guild.
        private class UpgradeState { public UpgradeDef Def; public int Tier, Max; public UpgradeCost Next; }

        // The server may send its own cost spec for an upgrade; otherwise the local one is used.
        private static UpgradeState StateOf(UpgradeDef u, GuildInfo g)
        {
            // Server specs win over the local default for the same upgrade id.
            var s = new UpgradeState { Def = u };
            string spec;
            if (!GuildClient.UpgradeSpecs.TryGetValue(u.Id, out spec)) spec = u.Spec.Value;
            var costs = Progress.Parse(spec);
            // The description says what each step gives. If the spec has more
            // steps than there are descriptions, the last of them would give
            // nothing, so only the steps that are described are offered.
            s.Max = u.Values != null ? Math.Min(costs.Count, u.Values.Length) : costs.Count;
            s.Tier = g != null ? g.Tier(u.Id) : 0;
            // The next cost is the one at the current tier's index; at the last offered step there
            // is none. With five costs and three descriptions, Max is 3 and tier 3 has no next
            // step.
            s.Next = s.Tier < s.Max ? costs[s.Tier] : null;
            return s;
        }

        private static bool Affordable(UpgradeCost c)
        {
            // No next step means nothing to buy.
            if (c == null) return false;
            // Level, free points and treasury coins must all reach the cost, and every item must
            // be in the vault in the needed amount.
            if (GuildClient.Level < c.Level || GuildClient.PointsFree < c.Points || GuildClient.Coins < c.Coins) return false;
            foreach (KeyValuePair<string, int> it in c.Items)
                if (VaultHas(it.Key) < it.Value) return false;
            return true;
        }

        private static void ListUpgrades(ref string empty)
        {
            GuildInfo g = GuildClient.MyGuild;
            foreach (UpgradeDef u in Progress.Upgrades)
            {
                UpgradeState s = StateOf(u, g);
                // Upgrades with no offered steps are left out of the list.
                if (s.Max == 0) continue;
                string sub = Loc.T("up_tier", s.Tier, s.Max) + "  ·  " + EffectText(u.Id, s.Tier);
                // The right column shows max, the points needed, or a short note that items are
                // needed.
                string right = s.Next == null ? Loc.T("up_max") :
                               s.Next.Points > 0 ? Loc.T("up_points_short", s.Next.Points) : Loc.T("up_items_short");
                bool ok = s.Next != null && Affordable(s.Next);
                // Affordable upgrades are drawn as hot rows in yellow; maxed ones are green.
                AddRow("u:" + u.Id, u, IconOf(UpgradeIcons.ContainsKey(u.Id) ? UpgradeIcons[u.Id] : ""),
                       Loc.T("up_" + u.Id), sub, right, s.Next == null ? Good : (ok ? Yellow : Grey), false, ok);
            }
            if (_rows.Count == 0) empty = Loc.T("loading");
        }

        // One line per cost, green when you meet it.
        private static string Check(bool ok, string text)
        {
            // Met costs are green and unmet ones red, each as a bullet line.
            return (ok ? "<color=#8FE07A>• " : "<color=#FF7766>• ") + text + "</color>";
        }

        private static void DetailUpgrade()
        {
            GuildInfo g = GuildClient.MyGuild;
            var u = _sel as UpgradeDef;
            // Without a selected upgrade the card sums up level, points, banner and buildings,
            // with a taller body.
            if (u == null || g == null)
            {
                // Nothing selected: the guild's level, points, banner and buildings.
                string sum = Loc.T("banner_summary", GuildClient.Level,
                                   GuildClient.XpNeed > 0 ? GuildClient.XpInto + " / " + GuildClient.XpNeed : Loc.T("max_level"),
                                   GuildClient.PointsFree, GuildClient.PointsTotal);
                sum += "\n" + (g != null && g.HasBanner
                    ? Loc.T("ov_banner", Mathf.RoundToInt(g.BannerPos.x), Mathf.RoundToInt(g.BannerPos.z), Mathf.RoundToInt(g.Half * 2f))
                    : Loc.T("ov_no_banner"));
                sum += "\n\n" + BuildingsSummary(g);
                sum += "\n\n" + Loc.T("banner_help");
                Card(Banner.Icon, Loc.T("banner_title"), "", sum);
                _cBody.rectTransform.sizeDelta = new Vector2(DetW - 24f, 390f);
                return;
            }
            UpgradeState s = StateOf(u, g);
            string txt = Loc.T("upd_" + u.Id) + "\n\n" + Loc.T("up_now", EffectText(u.Id, s.Tier));
            if (s.Next != null) txt += "\n" + Loc.T("up_next", EffectText(u.Id, s.Tier + 1));
            Card(IconOf(UpgradeIcons.ContainsKey(u.Id) ? UpgradeIcons[u.Id] : ""),
                 Loc.T("up_" + u.Id), Loc.T("up_tier", s.Tier, s.Max), txt);
            _cBody.rectTransform.sizeDelta = new Vector2(DetW - 24f, 200f);

            Show(_gUpgrade);
            // At the last step the cost area only says it is maxed, and the button is disabled.
            if (s.Next == null)
            {
                _uCost.text = "<color=#8FE07A>" + Loc.T("up_maxed") + "</color>";
                SetBtn(_uBuy, Loc.T("up_max"), false);
                return;
            }
            UpgradeCost c = s.Next;
            var lines = new List<string>();
            // The heading is its own color and says what the sums below mean,
            // so the money is not mistaken for part of them.
            lines.Add("<color=#FFD27A>" + Loc.T("up_cost") + "</color>");
            if (c.Level > 0) lines.Add(Check(GuildClient.Level >= c.Level, Loc.T("cost_level", c.Level, GuildClient.Level)));
            if (c.Points > 0) lines.Add(Check(GuildClient.PointsFree >= c.Points, Loc.T("cost_points", c.Points, GuildClient.PointsFree)));
            if (c.Coins > 0) lines.Add(Check(GuildClient.Coins >= c.Coins, Loc.T("cost_coins", c.Coins, GuildClient.Coins)));
            foreach (KeyValuePair<string, int> it in c.Items)
            {
                ItemDrop drop = ItemRecord.PrefabDrop(it.Key);
                string nm = drop != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : it.Key;
                lines.Add(Check(VaultHas(it.Key) >= it.Value, Loc.T("cost_item", nm, it.Value, VaultHas(it.Key))));
            }
            // The vault note is added when coins or items are part of the cost.
            if (c.Items.Count > 0 || c.Coins > 0)
                lines.Add("<color=#9A9A9A>" + Loc.T("cost_from_vault") + "</color>");
            _uCost.text = string.Join("\n", lines.ToArray());

            bool afford = Affordable(c);
            bool owner = GuildClient.ICan(Perm.Banner);
            // Where the server asks for it, upgrades are only bought at the banner
            // itself, with the window opened from it.
            Player lp = Player.m_localPlayer;
            // Where the rule applies, the window must have come from the banner and the player
            // must be within banner range of it.
            bool here = !GuildClient.UpgradeOnlyInTerritory
                        || (FromBanner && lp != null && g.HasBanner && Vector3.Distance(lp.transform.position, g.BannerPos) <= Territory.BannerRange);
            // The first failing rule names the button: no banner, no permission, not at the
            // banner, too expensive; otherwise buy, or wait while a request runs.
            string label = !g.HasBanner ? Loc.T("btn_need_banner")
                         : !owner ? Loc.T("btn_no_perm_banner")
                         : !here ? Loc.T("btn_use_banner")
                         : !afford ? Loc.T("btn_cant_afford")
                         : (GuildClient.Busy ? Loc.T("btn_wait") : Loc.T("btn_buy_upgrade", s.Tier + 1));
            SetBtn(_uBuy, label, g.HasBanner && owner && here && afford);
        }

        // Each building and how far along it is (3 / 5).
        internal static string BuildingsSummary(GuildInfo g)
        {
            if (g == null) return "";
            var sb = new System.Text.StringBuilder();
            sb.Append("<color=#FFD27A>").Append(Loc.T("buildings_title")).Append("</color>");
            foreach (BuildingDef b in Buildings.Defs)
            {
                // A building that exists is counted in green, then shown against its limit, such
                // as 3 / 5.
                int have = g.Count(b.Id), max = g.Limit(b.Id);
                sb.Append("\n").Append(Loc.T("b_" + b.Id)).Append(": ")
                  .Append(have > 0 ? "<color=#8FE07A>" : "").Append(have).Append(have > 0 ? "</color>" : "")
                  .Append(" / ").Append(max);
            }
            return sb.ToString();
        }

        private static void OnBuyUpgrade()
        {
            var u = _sel as UpgradeDef;
            if (u == null) return;
            // Buying sends only the upgrade id; the result comes back through Report.
            Report(GuildClient.BuyUpgrade(u.Id));
        }

        // ------------------------------------------------------------ achievements

        // The pictures are looked up by string so that renaming a prefab in a patch
        // cannot break the building — it only makes the picture disappear.
        private static readonly Dictionary<string, string> AchievementIcons = new Dictionary<string, string>
        {
            {"slayer", "SwordIron"}, {"bossslayer", "TrophyEikthyr"}, {"archer", "ArrowWood"},
            {"artisan", "Hammer"}, {"armorer", "ArmorBronzeChest"}, {"weaponsmith", "SwordBronze"},
            {"cook", "CookedMeat"}, {"lumberjack", "AxeBronze"}, {"miner", "PickaxeAntler"},
            {"farmer", "Cultivator"}, {"collector", "Raspberry"}, {"fisher", "FishingRod"},
            {"builder", "Stone"}, {"wanderer", "CapeDeerHide"}, {"sailor", "Tar"},
            {"tamer", "SaddleLox"}, {"gourmet", "Honey"}
        };

        /// <summary>
        /// Looked up with ContainsKey, so an upgrade id missing here gets an empty prefab name and
        /// therefore no picture.
        /// </summary>
        private static readonly Dictionary<string, string> UpgradeIcons = new Dictionary<string, string>
        {
            {"territory", "Stone"}, {"vault", "Coins"}, {"members", "TrophyGreydwarf"},
            {"regen", "MeadHealthMinor"}, {"comfort", "FineWood"}, {"monsterward", "TrophySkeleton"},
            {"resilience", "Iron"}, {"production", "Coal"}, {"growth", "Carrot"}, {"respawn", "SurtlingCore"}
        };

        private static int AchievementTiers()
        {
            int n = 0;
            // Every achieved tier counts once, so an achievement at tier 2 adds 2 toward the
            // three-per-achievement maximum.
            foreach (int v in GuildClient.Achieved.Values) n += v;
            return n;
        }

        private static string TierName(int tier)
        {
            // Earned tiers use their tier colour; tier 0 is plain.
            return tier > 0
                ? "<color=#" + Progress.TierColor(tier) + ">" + Loc.T("tier_" + tier) + "</color>"
                : Loc.T("tier_0");
        }

        private static double StatTotal(AchievementDef a)
        {
            double v;
            // Stats are keyed by the stat's enum name, and a missing one counts as 0.
            return GuildClient.Stats.TryGetValue(a.Stat.ToString(), out v) ? v : 0;
        }

        private static string Num(double v)
        {
            // Fractions are dropped and the thousands separator turned into a space when it is a
            // comma: 12345.7 shows as "12 345".
            return Math.Floor(v).ToString("#,0").Replace(",", " ");
        }

        private static void ListAchievements(ref string empty)
        {
            foreach (AchievementDef a in Progress.Achievements)
            {
                int tier;
                // An achievement not in the dictionary stays at tier 0.
                GuildClient.Achieved.TryGetValue(a.Id, out tier);
                double total = StatTotal(a);

                string sub = Loc.T("cat_" + a.Category) + "  ·  ";
                // Below the top tier the subtitle shows progress toward the next threshold: Tiers
                // holds the thresholds for tiers 1 to 3 at indexes 0 to 2, so at tier 1 the target
                // is Tiers[1].
                sub += tier >= 3 ? Num(total) : Num(total) + " / " + Num(a.Tiers[tier]);
                string right = tier > 0 ? Loc.T("tier_" + tier) : "";
                Color col = Grey;
                if (tier > 0) ColorUtility.TryParseHtmlString("#" + Progress.TierColor(tier), out col);

                AddRow("a:" + a.Id, a, IconOf(AchievementIcons.ContainsKey(a.Id) ? AchievementIcons[a.Id] : ""),
                       Loc.T("ach_" + a.Id), sub, right, col, false, false);
            }
        }

        private static void DetailAchievement()
        {
            var a = _sel as AchievementDef;
            if (a == null)
            {
                // With nothing selected, the card shows the earned tiers out of three per
                // achievement and the experience each tier gives.
                Card(Banner.Icon, Loc.T("ach_title"), Loc.T("ach_count", AchievementTiers(), Progress.Achievements.Length * 3),
                     Loc.T("ach_help", GuildClient.AchievementXp[0], GuildClient.AchievementXp[1], GuildClient.AchievementXp[2]));
                return;
            }
            int tier;
            GuildClient.Achieved.TryGetValue(a.Id, out tier);
            double total = StatTotal(a);

            string txt = Loc.T("achd_" + a.Id) + "\n\n" + Loc.T("ach_progress", Num(total)) + "\n";
            // One line per tier, ticked when reached, with its threshold and the experience it
            // gives.
            for (int i = 1; i <= 3; i++)
            {
                bool have = tier >= i;
                txt += "\n" + (have ? "<color=#8FE07A>•</color> " : "<color=#9A9A9A>•</color> ")
                     + TierName(i) + " — " + Num(a.Tiers[i - 1])
                     + "  <color=#9A9A9A>(+" + GuildClient.AchievementXp[i - 1] + " " + Loc.T("xp") + ")</color>";
            }
            Card(IconOf(AchievementIcons.ContainsKey(a.Id) ? AchievementIcons[a.Id] : ""),
                 Loc.T("ach_" + a.Id), Loc.T("cat_" + a.Category) + "  ·  " + TierName(tier), txt);
            // The achievement card gets a taller body for the three tier lines.
            _cBody.rectTransform.sizeDelta = new Vector2(DetW - 24f, 390f);
        }
    }
}
