// Stand-in for Valheim's Localization: the words of the chosen language, looked up for "$key" tokens in texts.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public class Localization {
    private static Localization m_instance;
    public static Localization instance { get { if (m_instance == null) Initialize(); return m_instance; } }
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static void Initialize() { if (m_instance == null) { m_instance = new Localization(); m_instance.SetupLanguage("English"); } }

    /// <summary>As the game: loads the language's words, dropping every word added before.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language) {
        m_language = language;
        m_translations.Clear();
        return true;
    }
    public void AddWord(string key, string text) { m_translations.Remove(key); m_translations.Add(key, text); }
    public string Localize(string text) => Regex.Replace(text ?? "", @"\$([\w\.]+)", m => Translate(m.Groups[1].Value));
    public string Translate(string word) => m_translations.TryGetValue(word, out string text) ? text : "[" + word + "]";
}
