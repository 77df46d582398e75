// Stand-in for TextMesh Pro (TMPro): text components hold their text and settings; nothing is drawn.
using UnityEngine;

namespace TMPro;

public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

public class TMP_Text : Behaviour {
    [SerializeField] protected string m_text = "";
    /// <summary>
    /// Setting text only stores the string in this stub, unlike TextMesh Pro, which also marks the
    /// text mesh for regeneration.
    /// </summary>
    public virtual string text { get => m_text; set => m_text = value; }
    public Color color = Color.white;
    public float fontSize = 36f;
    public bool enableAutoSizing, richText = true;
    public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
    public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
    public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    public RectTransform rectTransform => transform as RectTransform;
}

public class TextMeshProUGUI : TMP_Text { }
