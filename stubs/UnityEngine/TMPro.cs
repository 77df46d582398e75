// Stand-in for TextMesh Pro (TMPro): text components hold their text and settings; nothing is drawn.
using UnityEngine;

namespace TMPro;

public class TMP_Text : Behaviour {
    public string text = "";
    public Color color = Color.white;
    public RectTransform rectTransform => transform as RectTransform;
}

public class TextMeshProUGUI : TMP_Text { }
