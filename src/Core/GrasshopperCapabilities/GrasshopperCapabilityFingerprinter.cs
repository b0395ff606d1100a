/*
 * Computes SHA-256 fingerprints at three levels. A component is hashed over its metadata fields. A
 * library is hashed over its own fields plus the fingerprints of components sharing its LibraryId.
 * The index is hashed over its version fields plus every library fingerprint. ApplyFingerprints
 * stores these in that order, so each level reuses the hashes just written below it. Fields are
 * joined with a separator and lists are sorted first, so the result depends on values and not on
 * list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CyreTra.Core.GrasshopperCapabilities
{
    public static class GrasshopperCapabilityFingerprinter
    {
        /// <summary>
        /// Changes the index in place and returns the string it stores in IndexFingerprint.
        /// Components go before libraries so library hashes fold in freshly computed component
        /// fingerprints rather than older stored ones.
        /// </summary>
        public static string ApplyFingerprints(GrasshopperCapabilityIndex index)
        {
            if (index == null)
            {
                throw new ArgumentNullException(nameof(index));
            }

            foreach (var component in index.Components ?? new List<GrasshopperCapabilityComponent>())
            {
                component.MetadataFingerprint = ComputeComponentFingerprint(component);
            }

            foreach (var library in index.Libraries ?? new List<GrasshopperCapabilityLibrary>())
            {
                library.Fingerprint = ComputeLibraryFingerprint(library, index.Components);
            }

            index.IndexFingerprint = ComputeIndexFingerprint(index);
            return index.IndexFingerprint;
        }

        /// <summary>
        /// Reuses each library's stored Fingerprint and computes one only when it is blank.
        /// CreatedAtUtc, the count fields and LoadErrors do not feed this hash.
        /// </summary>
        public static string ComputeIndexFingerprint(GrasshopperCapabilityIndex index)
        {
            if (index == null)
            {
                throw new ArgumentNullException(nameof(index));
            }

            var builder = new StringBuilder();
            Append(builder, index.SchemaVersion.ToString());
            Append(builder, index.GrasshopperAvailable ? "true" : "false");
            Append(builder, index.RhinoVersion);
            Append(builder, index.GrasshopperVersion);

            // Sorting by LibraryId ignoring case means reordering the library list leaves the hash
            // unchanged.
            foreach (var library in (index.Libraries ?? new List<GrasshopperCapabilityLibrary>())
                .OrderBy(l => l.LibraryId, StringComparer.OrdinalIgnoreCase))
            {
                Append(builder, string.IsNullOrWhiteSpace(library.Fingerprint)
                    ? ComputeLibraryFingerprint(library, index.Components)
                    : library.Fingerprint);
            }

            return Sha256(builder.ToString());
        }

        /// <summary>
        /// Components belong to the library when their LibraryId matches ignoring case.
        /// ComponentCount and UserObjectCount are hashed as stored, apart from the components
        /// actually matched.
        /// </summary>
        public static string ComputeLibraryFingerprint(
            GrasshopperCapabilityLibrary library,
            IEnumerable<GrasshopperCapabilityComponent> components)
        {
            if (library == null)
            {
                throw new ArgumentNullException(nameof(library));
            }

            var builder = new StringBuilder();
            Append(builder, library.LibraryId);
            Append(builder, library.Name);
            Append(builder, library.Version);
            Append(builder, library.AssemblyName);
            Append(builder, library.SourceKind);
            Append(builder, library.SourceLocation);
            Append(builder, library.IsCoreLibrary ? "true" : "false");
            // A null value hashes as an empty field, distinct from the True and False text.
            Append(builder, library.SdkCompliant?.ToString() ?? string.Empty);
            Append(builder, library.ComponentCount.ToString());
            Append(builder, library.UserObjectCount.ToString());

            // Sorting by StableOrderKey, then by Name, makes the hash independent of the order of
            // the component list.
            foreach (var component in (components ?? Array.Empty<GrasshopperCapabilityComponent>())
                .Where(c => string.Equals(c.LibraryId, library.LibraryId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(StableOrderKey, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
            {
                Append(builder, string.IsNullOrWhiteSpace(component.MetadataFingerprint)
                    ? ComputeComponentFingerprint(component)
                    : component.MetadataFingerprint);
            }

            return Sha256(builder.ToString());
        }

        /// <summary>
        /// A user object's ComponentGuid is left out, so a user object whose GUID changes while its
        /// other fields match keeps the same fingerprint.
        /// </summary>
        public static string ComputeComponentFingerprint(GrasshopperCapabilityComponent component)
        {
            if (component == null)
            {
                throw new ArgumentNullException(nameof(component));
            }

            var builder = new StringBuilder();
            if (!component.IsUserObject)
            {
                Append(builder, component.ComponentGuid);
            }

            Append(builder, component.LibraryId);
            Append(builder, component.LibraryName);
            Append(builder, component.SourceKind);
            Append(builder, component.SourceLocation);
            Append(builder, component.Name);
            Append(builder, component.Nickname);
            Append(builder, component.Category);
            Append(builder, component.Subcategory);
            Append(builder, component.Description);
            Append(builder, component.Kind);
            Append(builder, component.TypeName);
            Append(builder, component.Exposure);
            Append(builder, component.Obsolete ? "true" : "false");
            Append(builder, component.SdkCompliant ? "true" : "false");
            Append(builder, component.IsUserObject ? "true" : "false");

            return Sha256(builder.ToString());
        }

        /// <summary>
        /// Matches the user-object form of the differ's component key and uses the GUID, or empty,
        /// for other components; ties fall back to Name in the sort.
        /// </summary>
        private static string StableOrderKey(GrasshopperCapabilityComponent component)
        {
            return component.IsUserObject
                ? "user_object:" + component.Category + ":" + component.Subcategory + ":" + component.Name
                : component.ComponentGuid ?? string.Empty;
        }

        /// <summary>
        /// Each field is followed by U+001F, so ("ab","c") and ("a","bc") give different text; null
        /// and empty both become an empty field.
        /// </summary>
        private static void Append(StringBuilder builder, string value)
        {
            builder.Append(value ?? string.Empty);
            builder.Append('\u001F');
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns "sha256:" followed by 64 lowercase hex digits.
        /// </summary>
        private static string Sha256(string value)
        {
            using var sha256 = SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
            return "sha256:" + BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
