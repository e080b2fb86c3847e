using UnityEngine;
using UnityEngine.UI;

namespace Briritor.LiveMap
{
    // Blocks mouse clicks while the map is up. It uses its own overlay Canvas with a raycaster,
    // and a transparent image over the map's rect catches the pointer presses.
    internal sealed class ClickBlocker
    {
        private GameObject _root;
        private RectTransform _rect;
        private readonly string _name;

        // The name is the blocker's object in the scene, so each window's blocker can be told apart.
        public ClickBlocker(string name = "BriritorMapClickBlocker") { _name = name; }

        public void Create(Transform parent)
        {
            // Calling Create again does nothing while a blocker already exists.
            if (_root != null) { return; }

            int ui = LayerMask.NameToLayer("UI");
            // Falls back to 5, Unity's built-in UI layer, when no layer is named "UI".
            if (ui < 0) { ui = 5; }

            _root = new GameObject(_name);
            _root.layer = ui;
            _root.transform.SetParent(parent, false);

            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts this overlay above overlay canvases with lower orders, so
            // it is drawn and hit first.
            canvas.sortingOrder = 30000;
            _root.AddComponent<GraphicRaycaster>();

            var blocker = new GameObject("Blocker") { layer = ui };
            blocker.transform.SetParent(_root.transform, false);
            var image = blocker.AddComponent<Image>();
            // Fully transparent but still a raycast target, so it catches presses without showing.
            image.color = new Color(0, 0, 0, 0);
            image.raycastTarget = true;
            _rect = image.rectTransform;
            // With anchors and pivot at the bottom left, anchoredPosition is the blocker's
            // bottom-left corner measured from the screen's bottom-left corner.
            _rect.anchorMin = Vector2.zero;
            _rect.anchorMax = Vector2.zero;
            _rect.pivot = Vector2.zero;

            _root.SetActive(false);
        }

        // screenRect: the map's own rect in ordinary screen pixels, origin at the top left.
        public void Show(Rect screenRect)
        {
            if (_root == null) { return; }
            if (!_root.activeSelf) { _root.SetActive(true); }

            float scale = 1f;
            var canvas = _root.GetComponent<Canvas>();
            if (canvas != null && canvas.scaleFactor > 0f) { scale = canvas.scaleFactor; }

            // Screen rects start at the top left and this canvas starts at the bottom left, so y
            // is flipped, then divided by the canvas scale. For example, with a 1080-pixel screen
            // and a rect at y 100 that is 300 high, yMax is 400 and y becomes 680.
            _rect.anchoredPosition = new Vector2(screenRect.x, Screen.height - screenRect.yMax) / scale;
            _rect.sizeDelta = new Vector2(screenRect.width, screenRect.height) / scale;
        }

        public void Hide()
        {
            if (_root != null && _root.activeSelf) { _root.SetActive(false); }
        }

        public void Destroy()
        {
            if (_root != null) { Object.Destroy(_root); }
            _root = null;
        }
    }
}
