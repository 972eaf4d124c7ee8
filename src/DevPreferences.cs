/*
 * Creates hidden developer preferences that go back to their release value on every launch,
 * whatever was saved before.
 */
using MelonLoader;

/// <summary>
/// Préférence réservée au mode local : ses fonctions ne servent qu'aux développeurs, en
/// solo, et n'ont aucun sens pour un joueur. La préférence est cachée du menu et reprend
/// à chaque lancement sa valeur de publication.
/// </summary>
internal static class DevPreferences
{
    public static MelonPreferences_Entry<T> CreateDevEntry<T>(this MelonPreferences_Category category, string identifier, T value, string description = null)
        => CreateDevEntry(category, identifier, value, value, description);

    public static MelonPreferences_Entry<T> CreateDevEntry<T>(this MelonPreferences_Category category, string identifier,
        T value, T release, string description = null)
    {
        // The release value is also the default, so dont_save_default keeps it out of the saved
        // file.
        MelonPreferences_Entry<T> entry = category.CreateEntry(identifier, release,
            description: description, is_hidden: true, dont_save_default: true);
        // Overwrites any value that was loaded from disk.
        entry.Value = release;
        return entry;
    }
}
