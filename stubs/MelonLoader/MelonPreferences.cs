/*
 * Stand-in for MelonLoader's preferences: categories of typed entries, read from
 * UserData/MelonPreferences.cfg (TOML, one table per category) when an entry is created and written
 * back by Save, which leaves out an entry marked dont_save_default while it holds its default.
 */
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new();
        private static TomlDocument _document;

        /// <summary>
        /// Here the file sits under the process's working directory, unlike MelonLoader, which
        /// keeps UserData in the game's folder.
        /// </summary>
        private static string FilePath => Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

        internal static TomlDocument Document => _document ??=
            File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            MelonPreferences_Category category = GetCategory(identifier);
            if (category != null) return category;
            category = new MelonPreferences_Category(identifier, display_name);
            Categories.Add(category);
            return category;
        }

        public static MelonPreferences_Category GetCategory(string identifier) =>
            Categories.FirstOrDefault(c => c.Identifier == identifier);

        public static MelonPreferences_Entry<T> GetEntry<T>(string category, string identifier) =>
            GetCategory(category)?.Entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(e => e.Identifier == identifier);

        public static void Save()
        {
            foreach (MelonPreferences_Category category in Categories)
            {
                TomlTable table = Document.ContainsKey(category.Identifier)
                    ? Document.GetSubTable(category.Identifier)
                    : new TomlTable();
                foreach (MelonPreferences_Entry entry in category.Entries)
                {
                    table.Entries.Remove(entry.Identifier);
                    if (!(entry.DontSaveDefault && entry.HoldsDefault)) table.PutValue(entry.Identifier, entry.Serialize());
                }
                table.ForceNoInline = true;
                Document.PutValue(category.Identifier, table);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, Document.SerializedValue);
        }
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; }
        public string DisplayName { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new();

        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier;
            DisplayName = displayName;
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false, bool dont_save_default = false)
        {
            var entry = new MelonPreferences_Entry<T>
            {
                Identifier = identifier, DisplayName = display_name ?? identifier, Description = description,
                IsHidden = is_hidden, DontSaveDefault = dont_save_default, DefaultValue = default_value, Value = default_value,
            };
            TomlDocument document = MelonPreferences.Document;
            if (document.ContainsKey(Identifier) && document.GetSubTable(Identifier) is { } table
                && table.ContainsKey(identifier))
                entry.Value = TomletMain.To<T>(table.GetValue(identifier));
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public bool IsHidden { get; internal set; }
        public bool DontSaveDefault { get; internal set; }
        internal abstract bool HoldsDefault { get; }
        internal abstract TomlValue Serialize();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }
        internal override bool HoldsDefault => EqualityComparer<T>.Default.Equals(Value, DefaultValue);
        internal override TomlValue Serialize() => TomletMain.ValueFrom(Value);
    }
}
