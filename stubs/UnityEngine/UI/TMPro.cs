// Stands in for TextMeshPro (TMPro): the UI text component and its font asset. Nothing is drawn;
// the text of an active one under an active canvas is part of the screen text (see StubScreen).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, Bottom = 1026
    }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
