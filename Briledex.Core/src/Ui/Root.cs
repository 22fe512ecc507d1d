using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Briledex.Core.Ui
{
    internal static class Root
    {
        static GameObject _root;
        public static Transform Canvas { get { return _root != null ? _root.transform : null; } }

        public static Transform Build(Component near)
        {
            // Building again replaces the old root, so there is only ever one. Unity destroys the
            // old one at the end of the frame.
            if (_root != null) Object.Destroy(_root);

            _root = new GameObject("BriledexRoot");
            _root.layer = LayerMask.NameToLayer("UI");
            Canvas canvas = _root.AddComponent<Canvas>();
            // Drawn over everything, whatever camera is looking.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Placed above overlay canvases with a lower sorting order.
            canvas.sortingOrder = 1000;

            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            CopyScaling(near, scaler);

            // Without a raycaster nothing on this canvas can be clicked.
            _root.AddComponent<GraphicRaycaster>();

            // No EventSystem means no button ever answers, and a shelf
            // that lists but never responds reads as a shelf that does
            // not work — so it is worth being told.
            if (EventSystem.current == null)
                Plugin.Log.LogWarning("No EventSystem in the scene — buttons will not answer.");

            return _root.transform;
        }

        static void CopyScaling(Component near, CanvasScaler ours)
        {
            // The game's own canvases, so a panel shaped here comes out the
            // size everything else in this interface does. Failing that,
            // 1920x1080.
            CanvasScaler theirs = near != null ? near.GetComponentInParent<CanvasScaler>() : null;
            if (theirs != null)
            {
                ours.uiScaleMode = theirs.uiScaleMode;
                ours.referenceResolution = theirs.referenceResolution;
                ours.screenMatchMode = theirs.screenMatchMode;
                ours.matchWidthOrHeight = theirs.matchWidthOrHeight;
                ours.referencePixelsPerUnit = theirs.referencePixelsPerUnit;
            }
            else
            {
                ours.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                ours.referenceResolution = new Vector2(1920, 1080);
                ours.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                // Scaling follows screen height alone.
                ours.matchWidthOrHeight = 1f;
                Plugin.Log.LogWarning("No CanvasScaler on the game's interface — using 1920x1080.");
            }
        }
    }
}
