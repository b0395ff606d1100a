// Stand-in for RhinoCommon (the CAD host's API): the attributes of a document object (here: its user strings).
using System;
using System.Collections.Generic;

namespace Rhino.DocObjects
{
    public class ObjectAttributes
    {
        private readonly Dictionary<string, string> _userStrings = new Dictionary<string, string>(StringComparer.Ordinal);

        internal ObjectAttributes() { }

        /// <summary>An independent copy: changing it leaves these attributes as they are.</summary>
        public ObjectAttributes Duplicate()
        {
            var copy = new ObjectAttributes();
            foreach (var pair in _userStrings)
                copy._userStrings[pair.Key] = pair.Value;
            return copy;
        }

        /// <summary>Sets a user string; a null value removes the key. False for an empty key.</summary>
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            if (value == null)
                _userStrings.Remove(key);
            else
                _userStrings[key] = value;
            return true;
        }

        /// <summary>Removes a user string; false when the key was not there.</summary>
        public bool DeleteUserString(string key) => key != null && _userStrings.Remove(key);

        internal string GetUserString(string key) =>
            key != null && _userStrings.TryGetValue(key, out var value) ? value : null;

        internal IReadOnlyDictionary<string, string> UserStrings => _userStrings;

        internal int UserStringCount => _userStrings.Count;
    }
}
