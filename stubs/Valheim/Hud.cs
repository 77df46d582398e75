// Stand-in for Valheim's enemy health bars (EnemyHud): a bar is a copy of the base HUD with a name label
// and the 1- and 2-star rows, shown for a character and updated each frame; and for the player's HUD (Hud)
// with its mount panel, filled while the player rides a creature's saddle (Sadle); and the message HUD (MessageHud).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour {
    public class HudData {
        public Character m_character;
        public GameObject m_gui;
        public RectTransform m_level2, m_level3;
        public TextMeshProUGUI m_name;
        public float m_hoverTimer;
    }
    public static EnemyHud instance;
    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake() {
        instance = this;
        m_hudRoot = new GameObject("huds", typeof(RectTransform));
        m_hudRoot.transform.SetParent(transform, false);
        m_baseHud = BuildBaseHud();
        m_baseHud.transform.SetParent(transform, false);
        m_baseHud.SetActive(false);
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    // The base HUD: a name label, a 1-star row with one icon (level_2) and a 2-star row with two (level_3).
    private static GameObject BuildBaseHud() {
        var hud = new GameObject("BaseHud", typeof(RectTransform));
        var label = new GameObject("Name", typeof(RectTransform));
        label.transform.SetParent(hud.transform, false);
        label.AddComponent<TextMeshProUGUI>();
        for (int stars = 1; stars <= 2; stars++) {
            var row = new GameObject("level_" + (stars + 1), typeof(RectTransform));
            row.transform.SetParent(hud.transform, false);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, 20f);
            for (int i = 0; i < stars; i++) {
                var star = new GameObject("star", typeof(RectTransform));
                star.transform.SetParent(row.transform, false);
                var rt = (RectTransform)star.transform;
                rt.sizeDelta = new Vector2(10f, 10f);
                rt.anchoredPosition = new Vector2(12f * i, 0f);
            }
            row.SetActive(false);
        }
        return hud;
    }

    private void Update() => UpdateHuds(Player.m_localPlayer, null, Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount) {
        if (m_huds.TryGetValue(c, out HudData existing)) { existing.m_hoverTimer = 0f; return; }
        var data = new HudData { m_character = c };
        data.m_gui = Instantiate(m_baseHud, m_hudRoot.transform);
        data.m_gui.SetActive(true);
        data.m_level2 = data.m_gui.transform.Find("level_2") as RectTransform;
        data.m_level3 = data.m_gui.transform.Find("level_3") as RectTransform;
        data.m_name = data.m_gui.transform.Find("Name").GetComponent<TextMeshProUGUI>();
        data.m_name.text = c.GetHoverName();
        m_huds.Add(c, data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, Sadle sadle, float dt) {
        foreach (KeyValuePair<Character, HudData> kv in new List<KeyValuePair<Character, HudData>>(m_huds)) {
            HudData hud = kv.Value;
            if (hud.m_character == null) { Destroy(hud.m_gui); m_huds.Remove(kv.Key); continue; }
            int level = hud.m_character.GetLevel();
            hud.m_level2.gameObject.SetActive(level == 2);
            hud.m_level3.gameObject.SetActive(level == 3);
        }
    }
}

/// <summary>The player's HUD: here its mount panel, showing the ridden creature's health each frame.</summary>
public class Hud : MonoBehaviour {
    public static Hud instance;
    public GameObject m_mountPanel;
    public TextMeshProUGUI m_mountHealthText;

    private void Awake() {
        instance = this;
        m_mountPanel = new GameObject("MountPanel", typeof(RectTransform));
        m_mountPanel.transform.SetParent(transform, false);
        var label = new GameObject("HealthText", typeof(RectTransform));
        label.transform.SetParent(m_mountPanel.transform, false);
        m_mountHealthText = label.AddComponent<TextMeshProUGUI>();
        m_mountPanel.SetActive(false);
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() { if (Player.m_localPlayer != null) UpdateMount(Player.m_localPlayer, Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMount(Player player, float dt) {
        Sadle sadle = player.GetDoodadController() as Sadle;
        if (sadle == null) { m_mountPanel.SetActive(false); return; }
        m_mountPanel.SetActive(true);
        m_mountHealthText.text = Mathf.CeilToInt(sadle.GetCharacter().GetHealth()).ToString();
    }
}

/// <summary>Something the player controls (a ship's helm, a saddle).</summary>
public interface IDoodadController { }

/// <summary>A saddle the player rides a creature with.</summary>
public class Sadle : MonoBehaviour, IDoodadController {
    public Character m_character;
    private void Awake() => m_character = GetComponentInParent<Character>();
    public Character GetCharacter() => m_character;
}

/// <summary>The player's messages: the centre text shows the latest, top-left ones queue up.</summary>
public class MessageHud : MonoBehaviour {
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public TextMeshProUGUI m_messageCenterText;
    public readonly List<string> m_msgQeue = new List<string>();

    private void Awake() {
        instance = this;
        var center = new GameObject("CenterText", typeof(RectTransform));
        center.transform.SetParent(transform, false);
        m_messageCenterText = center.AddComponent<TextMeshProUGUI>();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showOnlyIfNotHidden = false) {
        if (type == MessageType.Center) m_messageCenterText.text = text;
        else m_msgQeue.Add(amount > 0 ? text + " x" + amount : text);
    }
}
