// Stand-in for Unity's uGUI and event system: Canvas, GraphicRaycaster, Image, InputField and
// EventSystem hold what the code sets on them. Nothing is drawn; the selected object and the
// input fields' focus are set by the game's stand-in.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        private Canvas() { }

        internal override bool NeedsRectTransform => true;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    internal abstract class BaseInputModule : UIBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        // The most recently enabled event system, as Unity keeps it.
        public static EventSystem current { get; internal set; }

        public GameObject currentSelectedGameObject => _selected;

        private GameObject _selected;

        // The game's stand-in selects an object, as a click on it would.
        internal void SetSelectedGameObject(GameObject selected) => _selected = selected;

        private void OnEnable() { current = this; }
        private void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : UIBehaviour
    {
        internal override bool NeedsRectTransform => true;
    }

    public abstract class Graphic : UIBehaviour
    {
        internal override bool NeedsRectTransform => true;

        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
    }

    public class Selectable : UIBehaviour
    {
        internal override bool NeedsRectTransform => true;
    }

    public class InputField : Selectable
    {
        // Focus is given by the game's stand-in, as a click into the field would.
        internal bool Focused;

        public bool isFocused => Focused;
    }
}
