// Stand-in for QuickStackStore: a plug-in whose trash button and sort buttons sit on the inventory
// screen. The host places them.
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace QuickStackStore
{
    [BepInPlugin("goldenrevolver.quick_stack_store", "QuickStackStore", "1.0.0")]
    public class QuickStackStorePlugin : BaseUnityPlugin { }

    public static class TrashModule { public class TrashButton : MonoBehaviour { public RectTransform rectTransform; } }

    public static class ButtonRenderer { public static Graphic favoritingTogglingButton, sortInventoryButton, restockAreaButton, quickStackAreaButton; }
}
