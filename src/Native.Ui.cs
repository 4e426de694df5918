/*
 * Adds two pages, online and lobby, to the game's list menu, and draws win counts and ping beside
 * the round counter. NativeSteamMenu builds its pages lazily in EnsurePages, the first time
 * OpenOnline or ShowLobby runs. It clones the layout of the main menu page and one of its buttons,
 * then strips the game behaviours from those clones. Button listeners call into the plugin, and
 * Refresh copies the plugin's status text and lobby state onto the labels and buttons. MatchHud
 * creates its labels under the round counter once per counter instance, places them right of each
 * player row on every Refresh, and rewrites text only when a value changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoundsP2P.Plugin
{
    internal sealed class NativeSteamMenu : IDisposable
    {
        private readonly Plugin _plugin;
        /// <summary>
        /// The main menu page the clones were built from. EnsurePages compares it with the current
        /// one to tell when the pages must be rebuilt.
        /// </summary>
        private ListMenuPage _sourcePage;
        private ListMenuPage _onlinePage;
        private ListMenuPage _lobbyPage;
        private Button _createButton;
        private Button _inviteButton;
        private TextMeshProUGUI _onlineStatus;
        private TextMeshProUGUI _lobbyStatus;

        internal NativeSteamMenu(Plugin plugin)
        {
            _plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
        }

        internal void OpenOnline()
        {
            EnsurePages();
            // Passing true lets FindObjectOfType also find inactive objects. The null-conditional
            // call does nothing when no SkipIntro exists.
            UnityEngine.Object.FindObjectOfType<SkipIntro>(true)?.Skip();
            MainMenuHandler.instance.Open();
            ListMenu.instance.Unfocus = false;
            // Shows the lobby page while the plugin reports a lobby, and the online page
            // otherwise.
            Open(_plugin.HasSteamLobby ? _lobbyPage : _onlinePage);
            // Runs after opening so the status text and button states match the plugin's current
            // state.
            Refresh();
        }

        internal void ShowLobby()
        {
            EnsurePages();
            MainMenuHandler.instance.Open();
            ListMenu.instance.Unfocus = false;
            Open(_lobbyPage);
            Refresh();
        }

        internal void Refresh()
        {
            // Before EnsurePages has built both pages there is nothing to update, so calling
            // Refresh early does nothing.
            if (_onlinePage == null || _lobbyPage == null)
                return;
            string status = _plugin.SteamStatus ?? string.Empty;
            // Text is assigned only when it differs, so repeated calls with the same status leave
            // the label untouched.
            if (_onlineStatus != null && _onlineStatus.text != status)
                _onlineStatus.text = status;
            if (_lobbyStatus != null && _lobbyStatus.text != status)
                _lobbyStatus.text = status;
            if (_createButton != null)
                _createButton.interactable = !_plugin.HasSteamLobby;
            if (_inviteButton != null)
                _inviteButton.interactable = _plugin.CanInviteSteamFriend;
        }

        /// <summary>
        /// Invokes the create button's listeners only when the online page is on top of the menu
        /// stack and the button is active, enabled and interactable. Returns whether the click
        /// happened.
        /// </summary>
        internal bool TryClickCreateLobbyForSmoke()
        {
            if (_onlinePage == null || !IsTop(_onlinePage) ||
                _createButton == null || !_createButton.isActiveAndEnabled || !_createButton.interactable)
                return false;
            _createButton.onClick.Invoke();
            return true;
        }

        private void EnsurePages()
        {
            MainMenuHandler main = MainMenuHandler.instance;
            // Throws when the menu singletons are not available yet, so callers get an exception
            // instead of a half-built page.
            if (main == null || main.MainMenu == null || ListMenu.instance == null)
                throw new InvalidOperationException("Главное меню ещё загружается.");
            // Pages are reused while both exist and were built from the current main menu page.
            // Otherwise the old ones are closed and destroyed, then rebuilt.
            if (_onlinePage != null && _lobbyPage != null && _sourcePage == main.MainMenu)
                return;
            DestroyPages();
            _sourcePage = main.MainMenu;
            Button template = FindButtonTemplate(_sourcePage);
            if (template == null)
                throw new InvalidOperationException("Не удалось подготовить меню онлайн-игры.");
            try
            {
                _onlinePage = CreatePage("RoundsP2P.Online", _sourcePage, out Transform onlineGrid);
                _onlineStatus = CreateStatus(template, onlineGrid, "OnlineStatus");
                // Creates the lobby, then switches straight to the lobby page.
                _createButton = CreateButton(template, onlineGrid, "Создать лобби", () =>
                {
                    _plugin.CreateSteamLobby();
                    ShowLobby();
                });
                CreateButton(template, onlineGrid, "Назад", () => ListMenu.instance.CloseTopPage());
                FinishPage(_onlinePage, _createButton);

                _lobbyPage = CreatePage("RoundsP2P.Lobby", _sourcePage, out Transform lobbyGrid);
                _lobbyStatus = CreateStatus(template, lobbyGrid, "LobbyStatus");
                _inviteButton = CreateButton(template, lobbyGrid, "Пригласить друга", _plugin.InviteSteamFriend);
                // Leaves the lobby and pops this menu's pages. OpenOnline then picks the page from
                // HasSteamLobby as it stands after leaving.
                CreateButton(template, lobbyGrid, "Покинуть лобби", () =>
                {
                    _plugin.LeaveSteamLobby();
                    CloseOwnedTopPages();
                    OpenOnline();
                });
                FinishPage(_lobbyPage, _inviteButton);
            }
            catch
            {
                // A partly built pair of pages is torn down so the next EnsurePages starts over,
                // and the original exception is rethrown.
                DestroyPages();
                throw;
            }
        }

        /// <summary>
        /// Picks the first button that has a ListMenuButton and TMP text and is not a privilege,
        /// quit or options button. If every match is one of those, it returns the first match. It
        /// returns null when nothing matches.
        /// </summary>
        private static Button FindButtonTemplate(ListMenuPage page)
        {
            Button fallback = null;
            Button[] buttons = page.GetComponentsInChildren<Button>(true);
            foreach (Button candidate in buttons)
            {
                if (candidate.GetComponent<ListMenuButton>() == null ||
                    candidate.GetComponentInChildren<TextMeshProUGUI>(true) == null)
                    continue;
                fallback ??= candidate;
                if (candidate.GetComponent<CheckUserPrivilegeButton>() == null &&
                    candidate.GetComponent<QuitButton>() == null &&
                    candidate.GetComponent<OptionsButton>() == null)
                    return candidate;
            }
            return fallback;
        }

        private static ListMenuPage CreatePage(string name, ListMenuPage source, out Transform grid)
        {
            if (source.transform.childCount == 0)
                throw new InvalidOperationException("Штатная страница меню не содержит список кнопок.");
            var go = new GameObject(name, typeof(RectTransform));
            // The page stays inactive while it is assembled; FinishPage activates it.
            go.SetActive(false);
            go.transform.SetParent(source.transform.parent, false);
            CopyTransform(source.transform, go.transform);
            // The source page's first child is cloned as the button list. The check above ensures
            // that child exists.
            GameObject gridObject = UnityEngine.Object.Instantiate(source.transform.GetChild(0).gameObject, go.transform, false);
            gridObject.name = "Grid";
            grid = gridObject.transform;
            // DestroyImmediate is required here because Destroy is deferred to the end of the
            // frame, so childCount would never drop and the loop would not end.
            while (grid.childCount > 0)
                UnityEngine.Object.DestroyImmediate(grid.GetChild(0).gameObject);
            // With preserveMenuStyle false, every game behaviour on the grid is removed, including
            // ListMenuButton and UILocalizedString.
            StripGameActions(gridObject, false);
            VerticalLayoutGroup layout = gridObject.GetComponent<VerticalLayoutGroup>();
            // Any other layout group is removed first, so the new vertical group is the only one
            // arranging the children.
            if (layout == null)
            {
                foreach (LayoutGroup sourceLayout in gridObject.GetComponents<LayoutGroup>())
                    UnityEngine.Object.DestroyImmediate(sourceLayout);
                layout = gridObject.AddComponent<VerticalLayoutGroup>();
                layout.spacing = 12f;
                layout.childAlignment = TextAnchor.UpperLeft;
            }
            // Rows take their heights from the LayoutElement values set in CreateButton and
            // CreateStatus, and their widths are stretched to the grid.
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            var page = go.AddComponent<ListMenuPage>();
            // Copying barHeight lets ListMenu.UpdateBar treat the page the way it treats the
            // source page.
            page.barHeight = source.barHeight;
            return page;
        }

        /// <summary>
        /// For RectTransforms it also copies anchors, pivot, size and anchored position, so the new
        /// page covers the same area as the source.
        /// </summary>
        private static void CopyTransform(Transform source, Transform target)
        {
            target.localPosition = source.localPosition;
            target.localRotation = source.localRotation;
            target.localScale = source.localScale;
            if (source is RectTransform sourceRect && target is RectTransform targetRect)
            {
                targetRect.anchorMin = sourceRect.anchorMin;
                targetRect.anchorMax = sourceRect.anchorMax;
                targetRect.pivot = sourceRect.pivot;
                targetRect.sizeDelta = sourceRect.sizeDelta;
                targetRect.anchoredPosition3D = sourceRect.anchoredPosition3D;
            }
        }

        private static Button CreateButton(Button template, Transform parent, string label, UnityAction action)
        {
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            go.name = "RoundsP2P." + label;
            // preserveMenuStyle true keeps ListMenuButton and UILocalizedString, so the clone
            // keeps the menu's look and highlighting.
            StripGameActions(go, true);
            var button = go.GetComponent<Button>();
            // A fresh event discards the listeners Instantiate copied from the template, leaving
            // only the given action.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(action);
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            // Nested buttons inside the clone also lose their copied click listeners.
            foreach (Button clone in go.GetComponentsInChildren<Button>(true))
            {
                if (clone != button)
                    clone.onClick = new Button.ButtonClickedEvent();
            }
            SetLabel(go, label);
            LayoutElement layout = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            layout.minHeight = 80f;
            // Preferred height is 80 or the template's height, whichever is larger. A 100-tall
            // template gives 100; a 60-tall one gives 80.
            layout.preferredHeight = Math.Max(80f, template.GetComponent<RectTransform>().rect.height);
            layout.flexibleHeight = 0f;
            go.SetActive(true);
            return button;
        }

        /// <summary>
        /// Builds a text-only row from the button template. Removing Button and ListMenuButton
        /// keeps it from being clicked or selected.
        /// </summary>
        private static TextMeshProUGUI CreateStatus(Button template, Transform parent, string name)
        {
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            go.name = "RoundsP2P." + name;
            StripGameActions(go, true);
            foreach (Button button in go.GetComponentsInChildren<Button>(true))
                UnityEngine.Object.DestroyImmediate(button);
            foreach (ListMenuButton button in go.GetComponentsInChildren<ListMenuButton>(true))
                UnityEngine.Object.DestroyImmediate(button);
            SetLabel(go, string.Empty);
            TextMeshProUGUI label = go.GetComponentInChildren<TextMeshProUGUI>(true);
            // Bold is cleared and the font is capped at 30: a size of 48 becomes 30, while 24
            // stays 24.
            label.fontStyle &= ~FontStyles.Bold;
            label.fontSize = Math.Min(label.fontSize, 30f);
            label.enableWordWrapping = true;
            label.raycastTarget = false;
            // Disabling raycast targets on every graphic keeps the status row from catching
            // pointer events meant for the buttons.
            foreach (Graphic graphic in go.GetComponentsInChildren<Graphic>(true))
                graphic.raycastTarget = false;
            LayoutElement layout = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            layout.minHeight = 100f;
            layout.preferredHeight = 120f;
            layout.flexibleHeight = 0f;
            go.SetActive(true);
            return label;
        }

        private static void SetLabel(GameObject root, string label)
        {
            // Each localized string gets the new text and reference. Its private m_onStringUpdated
            // event is replaced with an empty one, dropping listeners carried over from the
            // template.
            foreach (UILocalizedString localized in root.GetComponentsInChildren<UILocalizedString>(true))
            {
                localized.Text.text = label;
                localized.ResetReference(label);
                AccessTools.Field(typeof(UILocalizedString), "m_onStringUpdated")
                    .SetValue(localized, new UnityEngine.Events.UnityEvent());
            }
            // Also sets the first TMP text found, which covers labels with no UILocalizedString.
            root.GetComponentInChildren<TextMeshProUGUI>(true).text = label;
        }

        private static void StripGameActions(GameObject root, bool preserveMenuStyle)
        {
            // Because && binds tighter than ||, null behaviours from missing scripts are always
            // skipped, and the two menu-style types are skipped only when preserveMenuStyle is
            // set. Every EventTrigger and every behaviour from the game's assembly is destroyed.
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null || preserveMenuStyle && (behaviour is ListMenuButton || behaviour is UILocalizedString))
                    continue;
                if (behaviour is EventTrigger || behaviour.GetType().Assembly == typeof(MainMenuHandler).Assembly)
                    UnityEngine.Object.DestroyImmediate(behaviour);
            }
        }

        private static void FinishPage(ListMenuPage page, Button first)
        {
            // The private firstSelected and firstActiveChild fields are set by reflection to the
            // first button and its grid. The page is then activated and closed with Hide.
            AccessTools.Field(typeof(ListMenuPage), "firstSelected").SetValue(page, first.GetComponent<ListMenuButton>());
            AccessTools.Field(typeof(ListMenuPage), "firstActiveChild").SetValue(page, first.transform.parent);
            page.gameObject.SetActive(true);
            page.Hide();
        }

        private static void Open(ListMenuPage page)
        {
            // A page not yet on top is pushed with Open; one already on top is only shown again.
            // The bar is updated in both cases.
            if (!IsTop(page))
                page.Open();
            else
                page.Show();
            ListMenu.instance.UpdateBar(page);
        }

        private static bool IsTop(ListMenuPage page)
        {
            // Reads ListMenu's private m_menuStack. An empty stack counts as no page on top.
            var stack = (Stack<ListMenuPage>)AccessTools.Field(typeof(ListMenu), "m_menuStack")
                .GetValue(ListMenu.instance);
            return stack.Count > 0 && stack.Peek() == page;
        }

        private void CloseOwnedTopPages()
        {
            // Pops while either owned page is on top and stops at the first foreign page. A stack
            // of main, online, lobby loses lobby and online and keeps main.
            while ((_lobbyPage != null && IsTop(_lobbyPage)) ||
                   (_onlinePage != null && IsTop(_onlinePage)))
                ListMenu.instance.CloseTopPage();
        }

        private void DestroyPages()
        {
            // Owned pages are popped from the stack before their objects are destroyed. The step
            // is skipped when ListMenu no longer exists.
            if (ListMenu.instance != null)
                CloseOwnedTopPages();
            if (_onlinePage != null) UnityEngine.Object.Destroy(_onlinePage.gameObject);
            if (_lobbyPage != null) UnityEngine.Object.Destroy(_lobbyPage.gameObject);
            _sourcePage = _onlinePage = _lobbyPage = null;
            _createButton = _inviteButton = null;
            _onlineStatus = _lobbyStatus = null;
        }

        /// <summary>
        /// Returns an indented text tree of the main menu page and any owned pages. Each line holds
        /// an object name and its component type names.
        /// </summary>
        internal string DumpHierarchy()
        {
            var builder = new System.Text.StringBuilder();
            MainMenuHandler main = MainMenuHandler.instance;
            if (main == null || main.MainMenu == null)
                return "Main menu not available.";
            AppendHierarchy(builder, main.MainMenu.transform, 0);
            if (_onlinePage != null) AppendHierarchy(builder, _onlinePage.transform, 0);
            if (_lobbyPage != null) AppendHierarchy(builder, _lobbyPage.transform, 0);
            return builder.ToString();
        }

        private static void AppendHierarchy(System.Text.StringBuilder output, Transform transform, int depth)
        {
            // Indents two spaces per depth level, for example "  Grid [RectTransform,
            // VerticalLayoutGroup]" at depth 1. Null components from missing scripts are skipped.
            output.Append(' ', depth * 2).Append(transform.name).Append(" [");
            bool first = true;
            foreach (Component component in transform.GetComponents<Component>())
            {
                if (component == null)
                    continue;
                if (!first) output.Append(", ");
                output.Append(component.GetType().Name);
                first = false;
            }
            output.AppendLine("]");
            for (int index = 0; index < transform.childCount; index++)
                AppendHierarchy(output, transform.GetChild(index), depth + 1);
        }

        public void Dispose()
        {
            DestroyPages();
        }
    }

    internal sealed class MatchHud : IDisposable
    {
        private RoundCounter _counter;
        private RectTransform _root;
        private TextMeshProUGUI _team0;
        private TextMeshProUGUI _team1;
        private TextMeshProUGUI _ping;
        /// <summary>
        /// -1 marks "nothing shown yet", so the first Refresh writes any count that is not -1.
        /// </summary>
        private int _shownTeam0 = -1;
        private int _shownTeam1 = -1;
        /// <summary>
        /// Null matches the "Ping —" text the ping label starts with.
        /// </summary>
        private int? _shownPing;

        internal void Refresh(RoundCounter counter, int team0Wins, int team1Wins, int? peerPingMs)
        {
            Transform row0 = counter.p1Parent;
            Transform row1 = counter.p2Parent;
            // The overlay is hidden, not destroyed, while the counter is inactive or a row is
            // missing.
            if (!counter.isActiveAndEnabled || row0 == null || row1 == null)
            {
                Hide();
                return;
            }

            // Rebuilds when the counter instance changes or the root has been destroyed. Dispose
            // also resets the cached values, so every label is rewritten.
            if (_counter != counter || _root == null)
            {
                Dispose();
                // Prefers the counter's own RectTransform, then its canvas. With neither, nothing
                // is created and this call draws nothing.
                RectTransform parent = counter.transform as RectTransform
                    ?? counter.GetComponentInParent<Canvas>()?.transform as RectTransform;
                if (parent == null)
                    return;
                _root = new GameObject("RoundsP2P.MatchHud", typeof(RectTransform), typeof(LayoutElement)).transform as RectTransform;
                // ignoreLayout keeps a layout group on the parent from moving or resizing the
                // root.
                _root.GetComponent<LayoutElement>().ignoreLayout = true;
                _root.SetParent(parent, false);
                // Zero-size anchors at the parent's pivot make the root's origin the point that
                // all label coordinates are measured from.
                _root.anchorMin = _root.anchorMax = parent.pivot;
                _root.anchoredPosition = Vector2.zero;
                _root.sizeDelta = Vector2.zero;
                _team0 = CreateLabel(_root, "Team0MatchWins");
                _team1 = CreateLabel(_root, "Team1MatchWins");
                _ping = CreateLabel(_root, "PeerPing");
                _ping.text = "Ping —";
                _counter = counter;
            }

            Vector2 p1 = GetRowEnd(row0, _root, counter.p1Platform, out float h1);
            Vector2 p2 = GetRowEnd(row1, _root, counter.p2Platform, out float h2);
            // Size is the taller row height clamped to 16–48. With rows 30 and 60, size is 48,
            // labels start 16.8 past the rightmost row end and are 120 wide, and ping sits 134.4
            // further right with font 39.36.
            float size = Mathf.Clamp(Mathf.Max(h1, h2), 16f, 48f);
            float x = Mathf.Max(p1.x, p2.x) + size * 0.35f;
            Place(_team0, x, p1.y, size * 2.5f, size);
            Place(_team1, x, p2.y, size * 2.5f, size);
            Place(_ping, x + size * 2.8f, (p1.y + p2.y) * 0.5f, size * 6f, size * 0.82f);
            // Team colours are reapplied on every call from the skin bank's winText for teams 0
            // and 1.
            _team0.color = PlayerSkinBank.GetPlayerSkinColors(0).winText;
            _team1.color = PlayerSkinBank.GetPlayerSkinColors(1).winText;

            if (_shownTeam0 != team0Wins)
            {
                _team0.text = team0Wins.ToString(CultureInfo.InvariantCulture);
                _shownTeam0 = team0Wins;
            }
            if (_shownTeam1 != team1Wins)
            {
                _team1.text = team1Wins.ToString(CultureInfo.InvariantCulture);
                _shownTeam1 = team1Wins;
            }
            // Nullable comparison, so a change between null and a value also rewrites the text.
            if (_shownPing != peerPingMs)
            {
                _ping.text = peerPingMs.HasValue
                    ? "Ping " + peerPingMs.Value.ToString(CultureInfo.InvariantCulture) + " ms"
                    : "Ping —";
                _shownPing = peerPingMs;
            }
            if (!_root.gameObject.activeSelf)
                _root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Labels are anchored at the root's centre with a left pivot, so the x passed to Place is
        /// their left edge.
        /// </summary>
        private static TextMeshProUGUI CreateLabel(RectTransform root, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
            label.transform.SetParent(root, false);
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            label.rectTransform.pivot = new Vector2(0f, 0.5f);
            label.alignment = TextAlignmentOptions.Left;
            label.font = TMP_Settings.defaultFontAsset;
            label.enableWordWrapping = false;
            label.raycastTarget = false;
            return label;
        }

        private static void Place(TextMeshProUGUI label, float x, float y, float width, float size)
        {
            label.rectTransform.anchoredPosition = new Vector2(x, y);
            // Height is 1.25 times the font size, leaving room for one line.
            label.rectTransform.sizeDelta = new Vector2(width, size * 1.25f);
            label.fontSize = size;
        }

        /// <summary>
        /// Returns, in root space, the right end of a row and the vertical centre of its rightmost
        /// active child. The row's right-centre point is the fallback. height receives the tallest
        /// active child's height in root space.
        /// </summary>
        private static Vector2 GetRowEnd(Transform row, RectTransform root, Image platform, out float height)
        {
            float right = float.NegativeInfinity;
            Vector2 anchor = row is RectTransform stats
                ? new Vector2(stats.rect.xMax, stats.rect.center.y)
                : Vector2.zero;
            Vector3 start = root.InverseTransformPoint(row.TransformPoint(anchor));
            float y = start.y;
            height = 0f;
            Matrix4x4 toRoot = root.worldToLocalMatrix * row.localToWorldMatrix;
            foreach (Transform child in row)
            {
                if (child is not RectTransform rect || !rect.gameObject.activeSelf)
                    continue;
                // The child's own scale is left out by using Vector3.one in TRS. Only its position
                // and rotation, plus the row-to-root transform, are applied.
                Matrix4x4 matrix = toRoot * Matrix4x4.TRS(rect.localPosition, rect.localRotation, Vector3.one);
                Rect bounds = rect.rect;
                Vector3 min = matrix.MultiplyPoint3x4(new Vector3(bounds.xMin, bounds.yMin));
                Vector3 max = matrix.MultiplyPoint3x4(new Vector3(bounds.xMax, bounds.yMax));
                if (max.x > right)
                {
                    right = max.x;
                    y = (min.y + max.y) * 0.5f;
                }
                height = Mathf.Max(height, Mathf.Abs(max.y - min.y));
            }
            // With no active child, x falls back to the row's right edge, and y stays at the row's
            // vertical centre.
            if (float.IsNegativeInfinity(right))
                right = start.x;
            // An active platform image can push the end point further right, but it never changes
            // y.
            if (platform != null && platform.isActiveAndEnabled)
            {
                RectTransform rect = platform.rectTransform;
                right = Mathf.Max(right, root.InverseTransformPoint(rect.TransformPoint(new Vector2(rect.rect.xMax, rect.rect.center.y))).x);
            }
            return new Vector2(right, y);
        }

        internal void Hide()
        {
            // Hide only deactivates the root. The next Refresh with valid rows activates it again.
            if (_root != null && _root.gameObject.activeSelf)
                _root.gameObject.SetActive(false);
        }

        public void Dispose()
        {
            // Clearing the cached values lets the next Refresh build new labels and write every
            // value again.
            if (_root != null)
            {
                Hide();
                UnityEngine.Object.Destroy(_root.gameObject);
            }
            _root = null;
            _counter = null;
            _team0 = _team1 = _ping = null;
            _shownTeam0 = _shownTeam1 = -1;
            _shownPing = null;
        }
    }
}
