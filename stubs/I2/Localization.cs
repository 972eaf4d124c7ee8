/*
 * Stand-in for I2 Localization as the game's Il2Cpp build exposes it (Il2CppI2.Loc): the loaded
 * language sources, each with its languages and its terms, one translation per language.
 */
namespace Il2CppI2.Loc
{
    public enum eTermType
    {
        Text,
    }

    public static class LocalizationManager
    {
        public static Il2CppSystem.Collections.Generic.List<LanguageSourceData> Sources { get; } = new();
    }

    public sealed class LanguageData
    {
        public string Name;
    }

    public sealed class TermData
    {
        public string Term;
        public string[] Languages;

        public void SetTranslation(int idx, string translation, string specialization = null) => Languages[idx] = translation;
    }

    public sealed class LanguageSourceData
    {
        private readonly Dictionary<string, TermData> _terms = new();

        public Il2CppSystem.Collections.Generic.List<LanguageData> mLanguages = new();

        public LanguageSourceData(params string[] languages)
        {
            foreach (string language in languages) mLanguages.Add(new LanguageData { Name = language });
        }

        public bool ContainsTerm(string term) => _terms.ContainsKey(term);

        public TermData GetTermData(string term) => _terms.GetValueOrDefault(term);

        /// <summary>
        /// Here an existing term is replaced by an empty one, unlike I2 Localization, which returns
        /// the term it already holds.
        /// </summary>
        public TermData AddTerm(string term, eTermType termType, bool saveSourceIfNeeded) =>
            _terms[term] = new TermData { Term = term, Languages = new string[mLanguages.Count] };
    }
}
