// Stand-in for Unity's IMGUI events: Event, EventType and KeyCode. Events come from the host's
// input (StandIn.GuiInput) and from the frame's Layout and Repaint passes (StandIn.GuiLoop). The
// mouse position is kept on screen and read in the coordinates of whatever window, group or
// scroll view the code is drawing in.
using StandIn;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyDown = 4,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }

    // The keys the IMGUI code and its text field read, with Unity's values.
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Return = 13,
        Delete = 127,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Home = 278,
        End = 279,
    }

    public sealed class Event
    {
        private EventType _type;
        private readonly EventType _raw;
        // Where the mouse is, on screen (GUI space: top left is 0, 0).
        internal Vector2 screenMouse;
        internal char character;

        internal Event(EventType type, Vector2 screenMouse)
        {
            _type = _raw = type;
            this.screenMouse = screenMouse;
        }

        public static Event current { get; internal set; }

        public EventType type => _type;

        // What the event was before any control used it.
        public EventType rawType => _raw;

        public Vector2 mousePosition
        {
            get => new Vector2(screenMouse.x - GuiLoop.Origin.x, screenMouse.y - GuiLoop.Origin.y);
            set => screenMouse = new Vector2(value.x + GuiLoop.Origin.x, value.y + GuiLoop.Origin.y);
        }

        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }

        // Marks the event as taken: later code sees EventType.Used. Layout and Repaint go to
        // everyone and can't be used.
        public void Use()
        {
            if (_type == EventType.Repaint || _type == EventType.Layout) return;
            _type = EventType.Used;
        }

        public override string ToString() => "Event:" + _type + " at " + screenMouse;
    }
}
