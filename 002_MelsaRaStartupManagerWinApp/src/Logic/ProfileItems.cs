/*
 * Builds the ordered list of detail fields shown for a startup entry. Each field carries its enum
 * key, the enum member's name and a localized label from resources. Separator entries split the
 * fields into groups and have no name or label. Lookups by name or key search this list.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Resources;
using System.Security.Principal;
using System.Text;
using System.Windows.Documents;

namespace MelsaRa.StartupManager.WinApp.Logic
{
    public class ProfileItems : List<ProfileItem>
    {
        public static bool IsSeparator(ProfileItemKey? element) => element == ProfileItemKey.Separator;
        public static bool IsSeparator(string element) => element == Separator;
        /// <summary>
        /// Name matching ignores case, so "publisher" finds the Publisher field.
        /// </summary>
        public ProfileItemKey? GetKeyByName(string name)
        {
            // The "-" text is mapped to the separator's name, which is null. Compare treats two
            // nulls as equal, so the first separator item matches and its key is returned.
            if (IsSeparator(name)) name = GetName(ProfileItemKey.Separator);
            return Find(x => string.Compare(x.Name, name, true) == 0)?.Key;
        }
        public string GetName(ProfileItemKey key) => Find(x => x.Key == key).Name;
        public string GetLabel(ProfileItemKey key) => Find(x => x.Key == key).Label;

        public static string Separator = "-";
        /// <summary>
        /// Insertion order is display order: name first, then version and type, then platform
        /// through sizes, then registry, location, arguments and status, with each group split by a
        /// separator.
        /// </summary>
        public ProfileItems(ResourceManager resourceManager)
        {
            Add(new(resourceManager, ProfileItemKey.Name));
            Add(new(resourceManager, ProfileItemKey.Separator));
            Add(new(resourceManager, ProfileItemKey.VersionText));
            Add(new(resourceManager, ProfileItemKey.ComponentTypeText));
            Add(new(resourceManager, ProfileItemKey.Separator));
            Add(new(resourceManager, ProfileItemKey.PlatformText));
            Add(new(resourceManager, ProfileItemKey.Publisher));
            Add(new(resourceManager, ProfileItemKey.InstalledDate));
            Add(new(resourceManager, ProfileItemKey.FileSizeApp));
            Add(new(resourceManager, ProfileItemKey.FileSizeData));
            Add(new(resourceManager, ProfileItemKey.Separator));
            Add(new(resourceManager, ProfileItemKey.RegistryKeyPath));
            Add(new(resourceManager, ProfileItemKey.RegistryValue));
            Add(new(resourceManager, ProfileItemKey.InstalledLocation));
            Add(new(resourceManager, ProfileItemKey.ArgumentsLine));
            Add(new(resourceManager, ProfileItemKey.StatusText));
        }
    }

    public class ProfileItem
    {
        public ProfileItem(ResourceManager resourceManager, ProfileItemKey key)
        {
            Key = key;
            // Separators skip naming and keep a null Name and Label. A field such as Publisher
            // takes its label from the resource "Details_Publisher".
            if (Key != ProfileItemKey.Separator)
            {
                Name = Enum.GetName(typeof(ProfileItemKey), key);
                Label = resourceManager.GetString("Details_" + Name);
            }
        }
        public ProfileItemKey? Key { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
    }
}
