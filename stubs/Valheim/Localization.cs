// Stand-in for the game (Valheim): the words of the selected language. The game's own tables hold the
// creature names only (English and German); mods add theirs with AddWord.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_token = new Regex(@"\$([A-Za-z_][A-Za-z0-9_]*)");

    private static readonly Dictionary<string, string[]> s_gameWords = new Dictionary<string, string[]>
    {
        // English, German
        ["enemy_boar"] = new[] { "Boar", "Wildschwein" },
        ["enemy_boarpiggy"] = new[] { "Piggy", "Ferkel" },
        ["enemy_wolf"] = new[] { "Wolf", "Wolf" },
        ["enemy_wolfcub"] = new[] { "Wolf cub", "Wolfsjunges" },
        ["enemy_lox"] = new[] { "Lox", "Lox" },
        ["enemy_loxcalf"] = new[] { "Lox calf", "Loxkalb" },
        ["enemy_hen"] = new[] { "Hen", "Henne" },
        ["enemy_chicken"] = new[] { "Chicken", "Küken" },
        ["enemy_asksvin"] = new[] { "Asksvin", "Asksvin" },
        ["enemy_asksvin_hatchling"] = new[] { "Asksvin hatchling", "Asksvin-Jungtier" },
        ["enemy_moose"] = new[] { "Moose", "Elch" },
        ["enemy_moosecalf"] = new[] { "Moose calf", "Elchkalb" },
    };

    private static readonly string[] s_languages = { "English", "German" };

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
                s_instance.SetupLanguage("English");
            }
            return s_instance;
        }
    }

    // (Re)loads the game's own words of the language; false for a language the game lacks.
    public bool SetupLanguage(string language)
    {
        int column = System.Array.IndexOf(s_languages, language);
        if (column < 0)
        {
            return false;
        }
        m_language = language;
        m_words.Clear();
        foreach (KeyValuePair<string, string[]> word in s_gameWords)
        {
            m_words[word.Key] = word.Value[column];
        }
        return true;
    }

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string word)
    {
        m_words[key.TrimStart('$')] = word;
    }

    // Replaces every known $token; unknown tokens stay as written.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        return s_token.Replace(text, match => m_words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }

    // Localizes the text, then puts the localized words in for $1, $2, ...
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = words.Length - 1; i >= 0; i--)
        {
            result = result.Replace("$" + (i + 1), Localize(words[i]));
        }
        return result;
    }
}
