// Stand-in for RhinoCommon (the CAD host's API): a plug-in's saved settings (string entries kept in an XML file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Rhino
{
    public class PersistentSettings
    {
        private readonly Dictionary<string, string> _entries = new Dictionary<string, string>(StringComparer.Ordinal);

        internal PersistentSettings() { }

        /// <summary>The string saved under <paramref name="key"/>, or <paramref name="defaultValue"/>.</summary>
        public string GetString(string key, string defaultValue)
        {
            if (key == null) return defaultValue;
            lock (_entries) return _entries.TryGetValue(key, out var value) ? value : defaultValue;
        }

        internal void SetString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("A key is required.", nameof(key));
            lock (_entries)
            {
                if (value == null) _entries.Remove(key);
                else _entries[key] = value;
            }
        }

        /// <summary>Reads settings saved by <see cref="Save"/>; a missing file gives empty settings.</summary>
        internal static PersistentSettings Load(string file)
        {
            var settings = new PersistentSettings();
            if (!File.Exists(file))
                return settings;
            foreach (var entry in XDocument.Load(file).Descendants("entry"))
            {
                var key = (string)entry.Attribute("key");
                if (!string.IsNullOrEmpty(key))
                    settings._entries[key] = entry.Value;
            }
            return settings;
        }

        /// <summary>Writes the settings as <c>&lt;settings&gt;&lt;entry key="…"&gt;value&lt;/entry&gt;…&lt;/settings&gt;</c>.</summary>
        internal void Save(string file)
        {
            XDocument doc;
            lock (_entries)
                doc = new XDocument(new XElement("settings",
                    _entries.OrderBy(e => e.Key, StringComparer.Ordinal)
                        .Select(e => new XElement("entry", new XAttribute("key", e.Key), e.Value))));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            doc.Save(file);
        }
    }
}
