// Stand-in for the Configgy settings-menu library, written from the plug-in's calls: BuildAll puts the
// calling assembly's Configgable static fields in a menu that the host, playing the user, reads and edits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Configgy
{
    [AttributeUsage(AttributeTargets.Field)]
    public class Configgable : Attribute
    {
        public readonly string Path, DisplayName, Description;
        public readonly int OrderInMenu;

        public Configgable(string path = "", string displayName = null, int orderInMenu = 0, string description = null)
        {
            Path = path;
            DisplayName = displayName;
            OrderInMenu = orderInMenu;
            Description = description;
        }
    }

    public class ConfigBuilder
    {
        /// <summary>Every built menu by its name, as the settings menu lists them.</summary>
        public static readonly Dictionary<string, ConfigBuilder> Menus = new Dictionary<string, ConfigBuilder>();

        public readonly string GUID, MenuName;
        public readonly List<ConfigEntry> Entries = new List<ConfigEntry>();

        public ConfigBuilder(string guid, string menuName)
        {
            GUID = guid;
            MenuName = menuName;
        }

        // Kept out of line so that the calling assembly is the plug-in's.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildAll()
        {
            foreach (var type in Assembly.GetCallingAssembly().GetTypes())
                foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var attribute = field.GetCustomAttribute<Configgable>();
                    if (attribute != null)
                        Entries.Add(new ConfigEntry(field, attribute));
                }
            Menus[MenuName] = this;
        }
    }

    /// <summary>One setting in a menu, under its path; an edit is written to its field.</summary>
    public class ConfigEntry
    {
        public readonly FieldInfo Field;
        public readonly string Path, Name;

        public ConfigEntry(FieldInfo field, Configgable attribute)
        {
            Field = field;
            Path = attribute.Path;
            Name = attribute.DisplayName ?? field.Name;
        }

        /// <summary>Takes the field's type or text that parses as it; other text throws FormatException.</summary>
        public object Value
        {
            get { return Field.GetValue(null); }
            set { Field.SetValue(null, Convert.ChangeType(value, Field.FieldType, CultureInfo.InvariantCulture)); }
        }
    }
}
