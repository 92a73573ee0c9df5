/*
 * Repositions parts of the inventory's player panel every frame in LateUpdate, after other UI code
 * has laid them out. It attaches itself to each InventoryGui from an Awake postfix. It lowers the
 * armor icon, lines QuickStackStore's sort buttons up under Weight, and moves CoinPocketUI beside
 * the trash button. Each move is worked out in the panel's local space from measured visual bounds
 * and is applied as a difference from the current position, so repeating it every frame does not
 * drift.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DalriFen
{
    /// <summary>Client-side bounds layout; owns no gameplay state.</summary>
    public sealed class InventoryStatsLayout : MonoBehaviour
    {
        private InventoryGui gui;
        private Type trashType;
        /// <summary>
        /// QuickStackStore members are optional; the steps that need them are skipped when they are
        /// missing.
        /// </summary>
        private FieldInfo trashRect;
        /// <summary>
        /// Static fields of ButtonRenderer; any entry may be null.
        /// </summary>
        private FieldInfo[] sortButtons;
        private RectTransform shieldIcon;
        private Vector2 shieldHome;

        internal static void Install(Harmony harmony)
        { harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Awake"), postfix: new HarmonyMethod(typeof(InventoryStatsLayout), nameof(Attach)) { priority = Priority.Last }); }
        /// <summary>
        /// The check prevents a second component if Awake runs again on the same GUI.
        /// </summary>
        private static void Attach(InventoryGui __instance)
        { if (__instance.GetComponent<InventoryStatsLayout>() == null) __instance.gameObject.AddComponent<InventoryStatsLayout>(); }

        private void Awake()
        {
            gui = GetComponent<InventoryGui>();
            trashType = AccessTools.TypeByName("QuickStackStore.TrashModule+TrashButton");
            if (trashType != null) trashRect = AccessTools.Field(trashType, "rectTransform");
            var renderer = AccessTools.TypeByName("QuickStackStore.ButtonRenderer");
            if (renderer != null) sortButtons = new[]
            {
                AccessTools.Field(renderer, "favoritingTogglingButton"),
                AccessTools.Field(renderer, "sortInventoryButton"),
                AccessTools.Field(renderer, "restockAreaButton"),
                AccessTools.Field(renderer, "quickStackAreaButton")
            };
        }

        private static bool Visible(RectTransform rect) { return rect != null && rect.gameObject.activeInHierarchy; }
        /// <summary>
        /// Takes the union of the corners of every enabled, non-transparent Graphic under root,
        /// converted into space's local coordinates, so invisible padding is ignored. Inactive
        /// children are skipped. If nothing is drawn, root's own rectangle is used.
        /// </summary>
        private static Bounds VisualBounds(RectTransform space, RectTransform root)
        {
            var corners = new Vector3[4]; Bounds result = default(Bounds); bool found = false;
            foreach (var graphic in root.GetComponentsInChildren<Graphic>(false))
            {
                if (!graphic.enabled || graphic.color.a <= 0.001f) continue;
                graphic.rectTransform.GetWorldCorners(corners);
                foreach (var corner in corners)
                {
                    Vector3 local = space.InverseTransformPoint(corner);
                    if (!found) { result = new Bounds(local, Vector3.zero); found = true; }
                    else result.Encapsulate(local);
                }
            }
            if (!found)
            {
                root.GetWorldCorners(corners);
                result = new Bounds(space.InverseTransformPoint(corners[0]), Vector3.zero);
                foreach (var corner in corners) result.Encapsulate(space.InverseTransformPoint(corner));
            }
            return result;
        }

        private void LateUpdate()
        {
            // Nothing moves while the player panel is hidden.
            if (gui == null || gui.m_player == null || !gui.m_player.gameObject.activeInHierarchy) return;
            var player = gui.m_player;
            AdjustShieldAndButtons(player);
            var coin = player.Find("CoinPocketUI") as RectTransform;
            if (!Visible(coin)) return;
            // Looks for the trash control in three places, in order: a direct child named Trash,
            // QuickStackStore's TrashButton rectTransform, then any active descendant named Trash
            // or TrashButton, ignoring case.
            var trash = player.Find("Trash") as RectTransform;
            if (!Visible(trash) && trashType != null && trashRect != null)
            {
                var button = gui.GetComponentInChildren(trashType, true);
                if (button != null) trash = trashRect.GetValue(button) as RectTransform;
            }
            if (!Visible(trash))
                foreach (var rect in gui.GetComponentsInChildren<RectTransform>(false))
                    if (rect.name.Equals("Trash", StringComparison.OrdinalIgnoreCase) ||
                        rect.name.Equals("TrashButton", StringComparison.OrdinalIgnoreCase)) { trash = rect; break; }
            if (!Visible(trash)) return;
            Bounds trashBounds = VisualBounds(player, trash), coinBounds = VisualBounds(player, coin);
            // Keep the badge's icon outside the trash icon rather than centering its label on it.
            Vector3 delta = new Vector3(trashBounds.max.x + 12f - coinBounds.min.x, trashBounds.center.y - coinBounds.center.y, 0f);
            // The delta is in local units, and TransformVector converts it to world space because
            // position is a world value.
            coin.position += player.TransformVector(delta);
        }
        /// <summary>Move content within PoV's fixed reserved band.</summary>
        private void AdjustShieldAndButtons(RectTransform space)
        {
            var armor = space.Find("Armor") as RectTransform;
            if (Visible(armor))
            {
                var icon = armor.Find("armor_icon") as RectTransform;
                if (icon != null)
                {
                    // The home position is recorded once for each icon instance, so the fixed
                    // 14-unit drop never accumulates across frames.
                    if (shieldIcon != icon) { shieldIcon = icon; shieldHome = icon.anchoredPosition; }
                    icon.anchoredPosition = shieldHome + new Vector2(0f, -14f);
                }
            }

            var weight = space.Find("Weight") as RectTransform;
            if (!Visible(weight) || sortButtons == null) return;
            Bounds weightBounds = VisualBounds(space, weight);
            // Buttons are placed left to right from Weight's left edge, each with its top 10 units
            // below Weight's bottom. For example, a 30-wide first button at x 0 puts the next one
            // at 40. Hidden buttons take up no space.
            float x = weightBounds.min.x;
            foreach (var field in sortButtons)
            {
                // GetValue(null) reads the static field.
                Component component = field == null ? null : field.GetValue(null) as Component;
                RectTransform button = component == null ? null : component.transform as RectTransform;
                if (!Visible(button)) continue;
                Bounds bounds = VisualBounds(space, button);
                Vector3 delta = new Vector3(x - bounds.min.x, weightBounds.min.y - 10f - bounds.max.y, 0f);
                button.position += space.TransformVector(delta);
                x += bounds.size.x + 10f;
            }
        }
    }
}
