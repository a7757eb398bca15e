// Stand-in for the Unity engine (TextMeshPro): text components that hold their text and settings; SetText formats {0}.
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Bold = 1 }
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, MidlineLeft = 4097, MidlineRight = 4100 }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_SpriteGlyph : UnityEngine.TextCore.Glyph { }

    public class TMP_SpriteAsset : ScriptableObject
    {
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; set; } = new List<TMP_SpriteGlyph>();
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string content = "";
        public virtual string text { get => content; set => content = value ?? ""; }
        public void SetText(string format, float arg0)
        {
            text = Regex.Replace(format ?? "", @"\{0(?::(\d+))?\}", m =>
                m.Groups[1].Success ? arg0.ToString("F" + m.Groups[1].Value, CultureInfo.InvariantCulture) : arg0.ToString(CultureInfo.InvariantCulture));
        }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
