// Stand-in for RhinoCommon (the CAD host's API): the document's table of key/value strings, saved with the document.
using System;
using System.Collections.Generic;

namespace Rhino.DocObjects.Tables
{
    public class StringTable
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

        internal StringTable() { }

        /// <summary>The value stored under <paramref name="key"/>, or null.</summary>
        public string GetValue(string key)
        {
            if (key == null) return null;
            lock (_values) return _values.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// Stores <paramref name="value"/> under <paramref name="key"/> (a null value removes the key);
        /// returns the previous value, or null when there was none.
        /// </summary>
        public string SetString(string key, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (_values)
            {
                _values.TryGetValue(key, out var previous);
                if (value == null)
                    _values.Remove(key);
                else
                    _values[key] = value;
                return previous;
            }
        }

        internal IReadOnlyList<KeyValuePair<string, string>> Snapshot()
        {
            lock (_values) return new List<KeyValuePair<string, string>>(_values);
        }

        internal int Count
        {
            get { lock (_values) return _values.Count; }
        }
    }
}
