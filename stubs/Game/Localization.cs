// Stand-in for the game's text table: loaded a short while after the world starts, from a file
// of "key TAB text" lines (line breaks written as \n or \r\n), and again when the game switches
// language.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager Instance;
    public string CurrentLanguage = "Francais";
    public bool m_generalLocalizationLoaded;
    public Dictionary<string, string> m_generalLocalization = new Dictionary<string, string>();
    float _loadAt;

    void Awake()
    {
        Instance = this;
        _loadAt = Time.unscaledTime + 2f;
    }

    void Update()
    {
        if (_loadAt <= 0f || Time.unscaledTime < _loadAt) return;
        _loadAt = 0f;
        Load(Path.Combine(Path.GetDirectoryName(typeof(LocalizationManager).Assembly.Location), "textes.txt"));
    }

    /// <summary>The game switches to the language and reads its table from the file.</summary>
    public void SetLanguage(string language, string file)
    {
        CurrentLanguage = language;
        _loadAt = 0f;
        Load(file);
    }

    void Load(string file)
    {
        var table = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines(file))
        {
            int tab = line.IndexOf('\t');
            if (tab > 0) table[line.Substring(0, tab)] = line.Substring(tab + 1).Replace("\\r", "\r").Replace("\\n", "\n");
        }
        m_generalLocalization = table;
        m_generalLocalizationLoaded = true;
    }
}
