/*
 * Adds a row of star icons under enemy health bars for creatures with three or more stars, since
 * the game only has icons for one and two. Init must run first: it resolves the reflection fields
 * that Postfix uses to read each HUD entry's character and star icons. After every UpdateHuds,
 * Postfix finds each bar's extra row with FindRow and keeps it if its name still matches the star
 * count. Otherwise it destroys the row and gets a new one from Build. Any exception sets a flag
 * that turns the feature off for the rest of the session.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Reflection;
using HarmonyLib; using UnityEngine;
using Object = UnityEngine.Object;

namespace MoreStars;

// Adds a row of stars to enemy health bars for creatures with 3 or more stars.

[HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
public static class Hud {
    /// <summary>
    /// The prefix plus the star count forms the row's name, so 4 stars gives "MoreStars_row_4".
    /// FindRow matches on the prefix alone, while Postfix compares the full name to notice a
    /// changed count.
    /// </summary>
    private const string RowPrefix = "MoreStars_row_";
    private static FieldInfo _fCharacter, _fLevel2, _fLevel3;
    /// <summary>
    /// _loggedLayout keeps the layout message to one log line. _failed is set after the first
    /// exception and is never cleared.
    /// </summary>
    private static bool _loggedLayout, _failed;

    /// <summary>
    /// Throws if the nested HudData type or any of its three fields cannot be found. Awake catches
    /// this and removes all patches.
    /// </summary>
    internal static void Init() {
        Type data = AccessTools.Inner(typeof(EnemyHud), "HudData");
        if (data == null) throw new InvalidOperationException("EnemyHud.HudData not found");
        _fCharacter = AccessTools.Field(data, "m_character");
        _fLevel2    = AccessTools.Field(data, "m_level2");
        _fLevel3    = AccessTools.Field(data, "m_level3");
        if (_fCharacter == null || _fLevel2 == null || _fLevel3 == null) throw new InvalidOperationException("EnemyHud.HudData fields not found");
    }

    // Runs after UpdateHuds has decided which icons are active.
    public static void Postfix(object ___m_huds) {
        // The dictionary's values are HudData instances, read only through the reflected fields.
        if (_failed || !(___m_huds is IDictionary huds)) return;
        try {
            foreach (object v in huds.Values) {
                if (v == null) continue;
                Character c = _fCharacter.GetValue(v) as Character;
                RectTransform level3 = _fLevel3.GetValue(v) as RectTransform;
                if (c == null || level3 == null) continue;

                // A level 5 creature has 4 stars.
                int stars = c.GetLevel() - 1; // level 1 has no star
                Transform parent = level3.parent;
                Transform row = FindRow(parent);

                // The game's own icons already cover one and two stars, so a row is only wanted
                // from three stars up.
                bool want = MoreStarsPlugin.ShowHudStars.Value && stars > 2;
                // A row whose name carries another count belongs to an older level, or the setting
                // has been switched off, so it is removed. Clearing row lets a new one be built in
                // the same pass.
                if (row != null && (!want || row.name != RowPrefix + stars)) { Object.Destroy(row.gameObject); row = null; }
                if (want && row == null) row = Build(level3, _fLevel2.GetValue(v) as RectTransform, stars);

                // The row is cloned from the 2-star object and inherits its active flag, so it is
                // switched on here.
                if (row != null && !row.gameObject.activeSelf) row.gameObject.SetActive(true);
            }
        } catch (Exception e) {
            _failed = true;
            MoreStarsPlugin.Log.LogError("Extra HUD stars disabled for this session after an error: " + e);
        }
    }

    /// <summary>
    /// Returns the first child whose name starts with the prefix, or null if the parent is null or
    /// has no such child.
    /// </summary>
    private static Transform FindRow(Transform parent) {
        if (parent == null) return null;
        for (int i = 0; i < parent.childCount; i++) { Transform t = parent.GetChild(i); if (t.name.StartsWith(RowPrefix)) return t; }
        return null;
    }

    /// <summary>
    /// Tries to clone the 2-star row and extend it. If that row holds fewer than two icons, it
    /// builds a new row from copies of the 1-star icon instead.
    /// </summary>
    private static Transform Build(RectTransform level3, RectTransform level2, int stars) {
        // Copy the 2-star row and add icons at the same spacing.
        GameObject copy = Object.Instantiate(level3.gameObject, level3.parent);
        copy.name = RowPrefix + stars;
        // Collects the cloned row's direct RectTransform children, which are its existing icons.
        var used = new List<RectTransform>();
        for (int i = 0; i < copy.transform.childCount; i++)
            if (copy.transform.GetChild(i) is RectTransform k) used.Add(k);

        // At least two icons are needed to measure the spacing between them.
        if (used.Count >= 2) {
            // Icons at (0,0) and (12,0) give a step of (12,0).
            Vector2 step = used[1].anchoredPosition - used[0].anchoredPosition;
            // An override replaces the measured step with a purely horizontal one.
            if (MoreStarsPlugin.HudStarSpacing.Value > 0f) step = new Vector2(MoreStarsPlugin.HudStarSpacing.Value, 0f);
            RectTransform last = used[used.Count - 1];
            // The existing icons stay where they are; new ones take indexes from used.Count up to
            // stars−1. With two icons and 4 stars, icons are added at used[0] + 2·step and used[0]
            // + 3·step.
            for (int j = used.Count; j < stars; j++) {
                // Clone the last one so its anchors, pivot and size are the row's own.
                RectTransform extra = Object.Instantiate(last.gameObject, copy.transform).GetComponent<RectTransform>();
                extra.anchoredPosition = used[0].anchoredPosition + step * j;
            }
            LogLayout("copied the 2-star row, step " + step);
            return copy.transform;
        }
        // The clone is unusable, so it is removed before falling back.
        Object.Destroy(copy);
        // Without a 1-star icon no row can be built; Postfix will try again on its next call.
        if (level2 == null) return null;

        // The 2-star row has fewer than two icons: build the row from the 1-star icon instead,
        // one icon per star, placed where the 1-star icon sits.
        string name = RowPrefix + stars;
        var go = new GameObject(name, typeof(RectTransform));
        var rt = go.GetComponent<RectTransform>();
        // Passing false keeps the local values that are set on the next lines.
        rt.SetParent(level2.parent, false);
        rt.anchorMin = level2.anchorMin; rt.anchorMax = level2.anchorMax; rt.pivot = level2.pivot;
        rt.anchoredPosition = level2.anchoredPosition;
        rt.sizeDelta = level2.sizeDelta;

        // By default the spacing is the icon's width, but never less than 8: a width of 20 gives
        // 20, a width of 5 gives 8.
        float spacing = MoreStarsPlugin.HudStarSpacing.Value > 0f ? MoreStarsPlugin.HudStarSpacing.Value : Mathf.Max(8f, level2.rect.width);
        for (int j = 0; j < stars; j++) {
            GameObject star = Object.Instantiate(level2.gameObject, go.transform);
            // The clone inherits the 1-star icon's active flag, which may be off.
            star.SetActive(true);
            RectTransform st = star.GetComponent<RectTransform>();
            // Centre anchors: stars run rightward from the row's centre at 0, spacing, 2·spacing.
            st.anchorMin = st.anchorMax = new Vector2(0.5f, 0.5f);
            st.anchoredPosition = new Vector2(spacing * j, 0f);
        }
        LogLayout("built from the 1-star icon, step " + spacing);
        return go.transform;
    }

    /// <summary>
    /// Only the first row built in a session is described in the log.
    /// </summary>
    private static void LogLayout(string how) { if (!_loggedLayout) { _loggedLayout = true; MoreStarsPlugin.Log.LogInfo("Extra HUD stars: " + how + "."); } }
}
