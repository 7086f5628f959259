/*
 * Builds a lookup of UI strings from the current culture's string resources, then overlays strings
 * from a NotificationRegistry, whose values win on duplicate keys. Lookups read either this merged
 * map or the embedded resource manager directly. Formatted results turn each "||" into a line
 * break, while NullableGet returns values unformatted.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using NLog;

namespace GalneTia {
    class StringResourceResolver {
        private static readonly Logger _logger = LogManager.GetLogger(typeof(StringResourceResolver).FullName);

        private Dictionary<string, string> _resourceMap = new Dictionary<string, string>();

        public StringResourceResolver(NotificationRegistry registry) {
            var resourceSet = Properties.Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentCulture, true, true);
            var localizedCollection = resourceSet
                .Cast<System.Collections.DictionaryEntry>()
                .Where(x => x.Value is string)
                .ToDictionary(x => x.Key.ToString(), x => x.Value.ToString());
            ApplyResources(localizedCollection);

            if (registry != null) {
                ApplyResources(registry.GetUiResources());
            }
        }

        /// <summary>
        /// The new entries come before the existing ones, and each key keeps its first value, so a
        /// later call overrides earlier keys. For example, a registry value for key X replaces the
        /// resource value for X.
        /// </summary>
        private void ApplyResources(Dictionary<string, string> newResourceMap) {
            _resourceMap = newResourceMap
                .Concat(_resourceMap)
                .GroupBy(x => x.Key)
                .ToDictionary(group => group.Key, group => group.First().Value);
        }

        /// <summary>
        /// For example, "a||b" becomes "a\r\nb".
        /// </summary>
        private string FormatResource(string rawResource) => rawResource.Replace("||", "\r\n");

        public string Get(string name, bool embedded) {
            string rawResource = null;
            if (embedded) {
                rawResource = Properties.Resources.ResourceManager.GetString(name);
            }
            else {
                // The dictionary indexer throws KeyNotFoundException when the name is absent,
                // whereas NullableGet returns null.
                rawResource = _resourceMap[name];
            }
            _logger.Debug("Non-formatted {0} (resource name, value) = ({1}, {2})", embedded ? "embedded" : "non-embedded", name, rawResource);
            return FormatResource(rawResource);
        }

        public string NullableGet(string name) {
            if (_resourceMap.TryGetValue(name, out string rawResource )) {
                return rawResource;
            }
            return null;
        }

        public string this[string name] => Get(name, false);
    }
}
