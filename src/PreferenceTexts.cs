/*
 * Adds translation terms for a preference category to the first localization source, so the mod
 * menu can show the category, its groups and its entries in any language. The French language gets
 * the French text and every other language gets the English text. Register stops as soon as the
 * category name term exists, so a category is registered once per source. Add writes one
 * translation for each loaded language.
 */
using MelonLoader;

/// <summary>
/// Textes des préférences fournis par le mod : catégorie, groupes et préférences sont
/// traduits à la volée. Le texte français est posé par terme.
/// </summary>
internal static class PreferenceTexts
{
    public static void Register(MelonPreferences_Category category, string english,
        System.Collections.Generic.IReadOnlyDictionary<string, (string Name, string EnglishName, string EnglishDescription)> entries,
        System.Collections.Generic.IReadOnlyDictionary<string, string> groups = null)
    {
        try
        {
            Il2CppI2.Loc.LanguageSourceData source;
            {
                var sources = Il2CppI2.Loc.LocalizationManager.Sources;
                // Nothing is registered while no source is loaded.
                if (sources == null || sources.Count == 0) return;
                source = sources[0];
            }

            string modId = "Mods/" + category.Identifier;
            // The category name term is added last, so its presence means an earlier call
            // finished.
            if (source.ContainsTerm(modId + "/Name")) return;

            foreach ((string label, string translation) in groups ?? new System.Collections.Generic.Dictionary<string, string>())
                Add(modId + "/Group/" + label, label, translation, source);

            foreach (MelonPreferences_Entry entry in category.Entries)
                if (entries.TryGetValue(entry.Identifier, out var texts))
                {
                    Add(modId + "/" + entry.Identifier + "/Name", texts.Name, texts.EnglishName, source);
                    // The entry's own description serves as the French text, and a null
                    // description becomes an empty translation.
                    Add(modId + "/" + entry.Identifier + "/Description", entry.Description ?? "", texts.EnglishDescription, source);
                }

            Add(modId + "/Name", category.DisplayName ?? category.Identifier, english, source);
        }
        catch (System.Exception exception)
        {
            MelonLogger.Warning($"Traductions de '{category.Identifier}' : {exception.Message}");
        }
    }

    private static void Add(string term, string french, string other,
        Il2CppI2.Loc.LanguageSourceData source)
    {
        if (source.ContainsTerm(term)) return;
        Il2CppI2.Loc.TermData data = source.AddTerm(term, Il2CppI2.Loc.eTermType.Text, true);
        Il2CppSystem.Collections.Generic.List<Il2CppI2.Loc.LanguageData> languages = source.mLanguages;
        for (int i = 0; i < languages.Count; i++)
            data.SetTranslation(i, languages[i].Name == "French" ? french : other, null);
    }
}
