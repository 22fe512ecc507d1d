using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Briledex.Core.Ui
{
/// <summary>
/// Project tabs in the game's own crafting window, listed after ‘Улучшения’.
    /// While one of them is open, the game's own recipe list and description are set aside and
    /// the tab's page is shown instead; pressing one of the game's own tabs closes it
    /// (<see cref="GameTabChosen"/>).
    /// </summary>
    internal static class CraftTabs
    {
        private static readonly List<Built> Tabs = new List<Built>();
        private static InventoryGui _gui;
        private static GameObject _gameList, _gameDetails;
        private static bool _gameHidden;
        /// <summary>
        /// Index of the open project tab, or -1 while the game's own page is shown; kept across
        /// rebuilds of the window.
        /// </summary>
        private static int _open = -1;

        internal static void Build(InventoryGui gui)
        {
            _gui = gui;
            // The old buttons belong to the window being replaced and are dropped on every build.
            Tabs.Clear();
            _gameHidden = false;
            if (MenuTabs.All.Count == 0) return;

            RectTransform crafting = gui.m_crafting;
            Transform list = crafting != null ? PaneHolding(crafting, gui.m_recipeListRoot) : null;
            // The child name is spelled as the game spells it.
            Transform details = crafting != null ? crafting.Find("Decription") : null;
            // If any part is missing, nothing is added and Tabs stays empty, so every later call
            // does nothing.
            if (gui.m_tabUpgrade == null || gui.m_tabCraft == null || list == null || details == null
                || gui.m_recipeElementPrefab == null)
            {
                Plugin.Log.LogWarning("The crafting window is not built the way it was on 24.09.2026 " +
                    "(tabs / RecipeList / Decription / recipe row) — our tabs are not added.");
                return;
            }
            _gameList = list.gameObject;
            _gameDetails = details.gameObject;

            var caption = new StringBuilder();
            Transform after = gui.m_tabUpgrade.transform;
            for (int i = 0; i < MenuTabs.All.Count; i++)
            {
                MenuTabs.Tab tab = MenuTabs.All[i];
                // Copied so each button's lambda keeps its own index rather than the loop's last
                // value.
                int index = i;
                MenuPage page = MenuPage.Build(gui, tab, list, details);
                Button button = GameLook.Copy(gui.m_tabUpgrade, after.parent, tab.Caption, () => Select(index));
                // Each button goes straight after the one before, so the project tabs keep their
                // order after the upgrade tab.
                button.transform.SetSiblingIndex(after.GetSiblingIndex() + 1);
                after = button.transform;
                Tabs.Add(new Built { Button = button, Page = page });
                caption.Append(i == 0 ? "" : ", ").Append('«').Append(tab.Caption).Append('»');
            }
            // A remembered tab that no longer exists falls back to the game's page.
            if (_open >= Tabs.Count) _open = -1;
            Paint();
            Plugin.Log.LogInfo("Tabs added to the crafting window: " + caption + ".");
        }

        /// <summary>
        /// After the game has redrawn its crafting panel: our tabs are put back after its own,
        /// and the pages shown as they were.
        /// </summary>
        internal static void CraftingUpdated()
        {
            // Nothing to redo when no tabs were added.
            if (Tabs.Count == 0) return;
            Place();
            Paint();
        }

        /// <summary>
        /// One of the game's own tabs was pressed: show its page, not ours.
        /// </summary>
        internal static void GameTabChosen()
        {
            if (_open < 0) return;
            _open = -1;
            Paint();
        }

        internal static void Refresh()
        {
            if (_open >= 0 && _open < Tabs.Count) Tabs[_open].Page.Refresh();
        }

        private static void Tick()
        {
            // Only the open page, and only while the window is up.
            if (_open < 0 || _open >= Tabs.Count || !InventoryGui.IsVisible()) return;
            // Only the open page ticks; closed pages and a hidden window cost nothing.
            Tabs[_open].Page.Tick();
        }

        private static void Select(int index)
        {
            // Pressing the open tab again does nothing, also since its button is not interactable.
            if (_open == index) return;
            _open = index;
            Paint();
        }

        private static void Paint()
        {
            if (Tabs.Count == 0) return;
            for (int i = 0; i < Tabs.Count; i++)
            {
                // The open tab's button is disabled to show it as the chosen one.
                Tabs[i].Button.interactable = i != _open;
                if (i != _open) Tabs[i].Page.Show(false);
            }
            // Closed pages are hidden first and the game's page shown or hidden before the open
            // page appears, so two pages never overlap.
            HideGame(_open >= 0);
            if (_open < 0) return;
            Tabs[_open].Page.Show(true);
            // The game's own tabs stay pressable, so either of them leads back to its page.
            _gui.m_tabCraft.interactable = true;
            _gui.m_tabUpgrade.interactable = true;
        }

        /// <summary>
        /// While a project tab is up, the game's own list and recipe panel are set aside — the
        /// window is the mod's pages then, and nothing of the game is open to be shown half-drawn.
        /// </summary>
        private static void HideGame(bool hide)
        {
            // Nothing is toggled when the state is already right or the game's parts were not
            // found.
            if (hide == _gameHidden || _gameList == null) return;
            _gameHidden = hide;
            _gameList.SetActive(!hide);
            _gameDetails.SetActive(!hide);
        }

        private static void Place()
        {
            var craftTab = (RectTransform)_gui.m_tabCraft.transform;
            var upgradeTab = (RectTransform)_gui.m_tabUpgrade.transform;
            Transform after = upgradeTab;
            foreach (Built tab in Tabs)
            {
                tab.Button.transform.SetSiblingIndex(after.GetSiblingIndex() + 1);
                after = tab.Button.transform;
            }
            // When a layout group arranges the tabs, the sibling order is enough and positions are
            // left to it.
            if (upgradeTab.parent.GetComponent<HorizontalOrVerticalLayoutGroup>() != null) return;
            if (!upgradeTab.gameObject.activeSelf && !craftTab.gameObject.activeSelf) return;

            // The gap between the game's two tabs is reused between ours; with overlapping or
            // touching tabs, 4 units.
            float pitch = Left(upgradeTab) - Right(craftTab);
            if (pitch <= 0) pitch = 4;
            // Our row starts after the upgrade tab, or after the craft tab when the upgrade tab is
            // hidden.
            RectTransform before = upgradeTab.gameObject.activeSelf ? upgradeTab : craftTab;
            foreach (Built tab in Tabs)
            {
                var button = (RectTransform)tab.Button.transform;
                var label = tab.Button.GetComponentInChildren<TMP_Text>(true);
                float width = upgradeTab.rect.width;
                // At least as wide as the upgrade tab, or the caption's width plus 24 units of
                // padding when that is larger.
                if (label != null) width = Mathf.Max(width, label.preferredWidth + 24f);
                button.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                float left = Right(before) + pitch;
                // The position is taken at the pivot, so the left edge is moved by pivot times
                // width to land at "left".
                button.anchoredPosition = new Vector2(left + button.pivot.x * width, before.anchoredPosition.y);
                before = button;
            }
        }

        private static float Left(RectTransform r) { return r.anchoredPosition.x - r.pivot.x * r.rect.width; }
        private static float Right(RectTransform r) { return r.anchoredPosition.x + (1 - r.pivot.x) * r.rect.width; }

        /// <summary>
        /// The direct child of the crafting window that holds the given part, or nothing.
        /// </summary>
        private static Transform PaneHolding(Transform window, Transform inside)
        {
            // Walks up from the part until the parent is the window; a part outside the window
            // gives null.
            for (Transform t = inside; t != null; t = t.parent)
                if (t.parent == window) return t;
            return null;
        }

        private sealed class Built
        {
            internal Button Button;
            internal MenuPage Page;
        }

        internal sealed class Driver : MonoBehaviour
        {
            private void Update() { Tick(); }
        }
    }
}
