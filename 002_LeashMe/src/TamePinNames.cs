using System.Collections.Generic;

namespace LeashMe;

/// English and German plural display names for the group pins, keyed by the creature's name token.
internal static class TamePinNames
{
    /// <summary>
    /// Each value holds the English name at index 0 and the German name at index 1; keys are the
    /// game's creature name tokens, so young forms carry their own entries.
    /// </summary>
    private static readonly Dictionary<string, string[]> Plurals = new Dictionary<string, string[]>
    {
        ["$enemy_boar"] = new[] { "Boars", "Wildschweine" },
        ["$enemy_boarpiggy"] = new[] { "Piggies", "Ferkel" },
        ["$enemy_wolf"] = new[] { "Wolves", "Wölfe" },
        ["$enemy_wolfcub"] = new[] { "Wolf Cubs", "Wolfsjunge" },
        ["$enemy_lox"] = new[] { "Lox", "Loxe" },
        ["$enemy_loxcalf"] = new[] { "Lox Calves", "Lox-Kälber" },
        ["$enemy_hen"] = new[] { "Hens", "Hennen" },
        ["$enemy_chicken"] = new[] { "Chickens", "Hühner" },
        ["$enemy_asksvin"] = new[] { "Asksvin", "Asksvine" },
        ["$enemy_asksvin_hatchling"] = new[] { "Asksvin Hatchlings", "Asksvin-Schlüpflinge" },
        ["$enemy_moose"] = new[] { "Moose", "Elche" },
        ["$enemy_moosecalf"] = new[] { "Moose Calves", "Elchkälber" },
    };

    /// <summary>
    /// The count with the token's plural in the language (German takes the second name, any other
    /// language the first); a token without a plural takes the localised name.
    /// </summary>
    public static string GroupLabel(int count, string token, string language, string localizedName)
    {
        string name = Plurals.TryGetValue(token, out string[] names) ? names[language == "German" ? 1 : 0] : localizedName;
        return count + " " + name;
    }
}
