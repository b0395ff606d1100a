/*
 * Converts a compact summary into a Newtonsoft JObject with snake_case keys. Scalar fields are
 * copied directly. The two change-sample lists and the installed-library list are turned into
 * arrays of objects by two helpers. A null list becomes an empty array, so every array key is
 * always present in the output.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CyreTra.Core.GrasshopperCapabilities
{
    public static class GrasshopperCapabilityCompactSummaryJson
    {
        public static JObject ToJObject(GrasshopperCapabilityCompactSummary summary)
        {
            if (summary == null)
            {
                throw new ArgumentNullException(nameof(summary));
            }

            // The creation time is written in the "yyyy-MM-ddTHH:mm:ssZ" pattern. Fractional
            // seconds are dropped, and the trailing Z is copied as text without converting the
            // value, so CreatedAtUtc must already hold UTC for the Z to be accurate. Fingerprint
            // strings are passed through unchanged.
            return new JObject
            {
                ["schema_version"] = summary.SchemaVersion,
                ["created_at_utc"] = summary.CreatedAtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["has_changes"] = summary.HasChanges,
                ["is_initial_snapshot"] = summary.IsInitialSnapshot,
                ["grasshopper_available"] = summary.GrasshopperAvailable,
                ["grasshopper_availability_changed"] = summary.GrasshopperAvailabilityChanged,
                ["previous_index_fingerprint"] = summary.PreviousIndexFingerprint,
                ["current_index_fingerprint"] = summary.CurrentIndexFingerprint,
                ["current_library_count"] = summary.CurrentLibraryCount,
                ["current_component_count"] = summary.CurrentComponentCount,
                ["current_user_object_count"] = summary.CurrentUserObjectCount,
                ["added_library_count"] = summary.AddedLibraryCount,
                ["removed_library_count"] = summary.RemovedLibraryCount,
                ["changed_library_count"] = summary.ChangedLibraryCount,
                ["added_component_count"] = summary.AddedComponentCount,
                ["removed_component_count"] = summary.RemovedComponentCount,
                ["changed_component_count"] = summary.ChangedComponentCount,
                ["max_items_per_change_kind"] = summary.MaxItemsPerChangeKind,
                ["libraries_truncated"] = summary.LibrariesTruncated,
                ["components_truncated"] = summary.ComponentsTruncated,
                ["libraries"] = ToJArray(summary.Libraries),
                ["components"] = ToJArray(summary.Components),
                ["installed_libraries"] = ToInstalledLibrariesJArray(summary.InstalledLibraries)
            };
        }

        /// <summary>
        /// Emits one object per installed library in the given order. The builder has already
        /// sorted the libraries and replaced their null fields.
        /// </summary>
        private static JArray ToInstalledLibrariesJArray(IEnumerable<GrasshopperCapabilityInstalledLibrary>? libraries)
        {
            JArray array = new JArray();
            if (libraries == null)
            {
                return array;
            }

            foreach (GrasshopperCapabilityInstalledLibrary library in libraries)
            {
                array.Add(new JObject
                {
                    ["name"] = library.Name,
                    ["source_kind"] = library.SourceKind,
                    ["version"] = library.Version,
                    ["component_count"] = library.ComponentCount,
                    ["user_object_count"] = library.UserObjectCount
                });
            }

            return array;
        }

        /// <summary>
        /// Library and component samples share this one item shape. Each item is written with the
        /// same seven keys, whichever of them its builder filled.
        /// </summary>
        private static JArray ToJArray(IEnumerable<GrasshopperCapabilitySummaryItem>? items)
        {
            JArray array = new JArray();
            if (items == null)
            {
                return array;
            }

            foreach (GrasshopperCapabilitySummaryItem item in items)
            {
                array.Add(new JObject
                {
                    ["change_kind"] = item.ChangeKind,
                    ["name"] = item.Name,
                    ["library_name"] = item.LibraryName,
                    ["category"] = item.Category,
                    ["subcategory"] = item.Subcategory,
                    ["source_kind"] = item.SourceKind,
                    ["is_user_object"] = item.IsUserObject
                });
            }

            return array;
        }
    }

}
