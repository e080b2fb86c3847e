// Stand-in for the devices behind Unity's Input System: the host presses keys and moves and
// clicks the pointer here, between frames, and Keyboard.current / Mouse.current show it.
using UnityEngine;
using UnityEngine.InputSystem;

namespace StandIn
{
    internal static class Keys
    {
        internal static void Down(Key k) { if (k != Key.None) Keyboard.current[k].Set(true); }
        internal static void Up(Key k) { if (k != Key.None) Keyboard.current[k].Set(false); }
    }

    internal static class Devices
    {
        // A frame begins: what happened since the last one becomes this frame's input.
        internal static void BeginFrame()
        {
            Keyboard.current.BeginFrame();
            Mouse.current.BeginFrame();
        }
    }

    internal static class Pointer
    {
        // x and y in screen pixels from the top left, as IMGUI and the host count them.
        internal static void Move(float x, float y) => Mouse.current.Position = new Vector2(x, Screen.height - y);

        // b: 0 left, 1 right, 2 middle, 3 back, 4 forward.
        internal static void Button(int b, bool down) => Mouse.current.Button(b)?.Set(down);

        internal static void Scroll(float dy) => Mouse.current.ScrollPending += dy;
    }
}
