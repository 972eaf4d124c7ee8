/*
 * Marks a preference field with the name of the mod menu group that lists it.
 */
using System;

namespace SwarmKit.Marathon.Models
{
    /// <summary>Un groupe du menu des mods : il liste les préférences balisées de même.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class ModOptionGroup : Attribute
    {
        public string Name { get; }
        public ModOptionGroup(string name) => Name = name;
    }
}
