/*
 * The icons the picker offers: every Resources/Icons/<n>_<name>.png compiled into this assembly,
 * grouped by the number n. The list is read once from the assembly's WPF resource set
 * (<AssemblyName>.g.resources), whose keys are the lower-cased resource paths, for example
 * "resources/icons/1_like.png". Icons are named as GlobalImage loads them: "Icons/1_like.png".
 * A category is named by the first icon of its group, which is also the image of its button.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;

namespace SmartSearch.Plugin.Common.Controls.IconPicker
{
    public static class IconCatalog
    {
        private const string KeyPrefix = "resources/icons/";
        private static readonly Regex s_iconKey = new Regex(@"^resources/icons/(\d+)_[^/]+\.png$");

        /// <summary>One entry per group, in the order of the group number.</summary>
        public static IReadOnlyList<string> Categories { get; }

        /// <summary>The icons of each category, in name order; keyed by the entries of Categories.</summary>
        public static IReadOnlyDictionary<string, IEnumerable<string>> Groups { get; }

        static IconCatalog()
        {
            var icons = new List<(int group, string path)>();
            var assembly = typeof(IconCatalog).Assembly;
            var stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".g.resources");
            if (stream != null)
            {
                using (var reader = new ResourceReader(stream))
                {
                    foreach (DictionaryEntry entry in reader)
                    {
                        var match = s_iconKey.Match((string)entry.Key);
                        if (match.Success)
                        {
                            icons.Add((int.Parse(match.Groups[1].Value), "Icons/" + ((string)entry.Key).Substring(KeyPrefix.Length)));
                        }
                    }
                }
            }

            var groups = icons
                .GroupBy(x => x.group)
                .OrderBy(g => g.Key)
                .Select(g => g.Select(x => x.path).OrderBy(p => p, StringComparer.Ordinal).ToList())
                .ToList();
            Categories = groups.Select(g => g[0]).ToList();
            Groups = groups.ToDictionary(g => g[0], g => (IEnumerable<string>)g);
        }

        /// <summary>The category holding the icon, or null for an icon not in the catalog.</summary>
        public static string FindCategory(string iconPath)
        {
            if (string.IsNullOrEmpty(iconPath))
            {
                return null;
            }
            return Groups.FirstOrDefault(g => g.Value.Contains(iconPath, StringComparer.OrdinalIgnoreCase)).Key;
        }
    }
}
