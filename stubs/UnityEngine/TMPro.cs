// Stand-in for TextMeshPro: the text and input field components and font assets the code reads.
// They hold their text and focus; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
    }

    public class TMP_FontAsset : TMP_Asset
    {
        // The Font the asset was made from, set by whoever makes the asset.
        public Font sourceFontFile { get; internal set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
    }

    internal class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        // Focus is given by the game's stand-in, as a click into the field would.
        internal bool Focused;

        public bool isFocused => Focused;
    }
}
