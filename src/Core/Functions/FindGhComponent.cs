using System;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// DEPRECATED — now a thin wrapper over the exact-lookup path of
    /// <see cref="SearchGhComponents"/>. Kept for backward compatibility only.
    /// Callers should use <c>search_gh_components</c> with a <c>guid</c>.
    /// </summary>
    [MelratiaAgentTool("find_gh_component", "[DEPRECATED — use search_gh_components, passing 'guid' for an exact lookup.] Check whether a Grasshopper component is installed, by GUID (preferred) or name. Returns availability, category, deprecation flag, and a ready-to-use placement_code for create_gh_node.", TimeoutMs = 20000)]
    public class FindGhComponent : ITool
    {
        /// <summary>
        /// The merged search tool does the actual lookup; this class only reshapes its answer.
        /// </summary>
        private readonly SearchGhComponents merged;

        // No-arg preserves the historic call sites; the internal ctor lets the merged
        // search behaviour be injected.
        public FindGhComponent() : this(new SearchGhComponents()) { }

        internal FindGhComponent(SearchGhComponents merged)
        {
            // A null search tool is rejected at construction so Execute never has to check it.
            this.merged = merged ?? throw new ArgumentNullException(nameof(merged));
        }

        public JObject Execute(JObject parameters)
        {
            try
            {
                string name = parameters?["name"]?.ToString();
                string guidText = parameters?["guid"]?.ToString();

                // Empty strings count as absent, so both given empty is rejected.
                if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(guidText))
                    throw new ArgumentException("At least one of 'name' or 'guid' is required.");

                // Delegate to the merged search tool's exact-lookup seam and flatten the
                // result back to the old find_gh_component shape so existing callers don't break.
                Guid? guid = null;
                // An unparseable guid is silently dropped, leaving the lookup to go by name; if
                // name is also empty, only a null guid and empty name reach the lookup.
                if (!string.IsNullOrEmpty(guidText) && Guid.TryParse(guidText, out Guid parsed))
                {
                    guid = parsed;
                }

                JObject lookup = merged.ExecuteExactLookup(guid, name);

                return Flatten(lookup);
            }
            catch (Exception e)
            {
                Logger.Error($"find_gh_component failed: {e}");
                return ErrorClassifier.Classify(e, "find_gh_component", parameters);
            }
        }

        /// <summary>
        /// Converts the merged search tool's exact-lookup response into the historic
        /// <c>find_gh_component</c> shape: available flat on the root, single component object
        /// merged up. Adds a deprecation notice.
        /// </summary>
        private static JObject Flatten(JObject lookup)
        {
            var result = new JObject
            {
                ["status"] = lookup["status"],
                ["deprecated"] = true,
                ["hint"] = "find_gh_component is deprecated; use search_gh_components (pass 'guid' for an exact lookup).",
                ["timestamp"] = lookup["timestamp"],
            };

            // Anything other than a JSON boolean true, including a missing field, counts as
            // unavailable.
            bool available = lookup["available"]?.Type == Newtonsoft.Json.Linq.JTokenType.Boolean
                && (bool)lookup["available"];

            result["available"] = available;

            // Unavailable results carry only the message, with no component fields.
            if (!available)
            {
                result["message"] = lookup["message"];
                return result;
            }

            // Assumes an available lookup has a non-empty components array; only the first entry
            // is used, and a missing or empty array throws into the caller's catch.
            var components = (JArray)lookup["components"];
            var c = (JObject)components[0];

            result["name"] = c["name"];
            result["nickname"] = c["nickname"];
            // Field names are mapped to the old shape: component_guid becomes guid and subcategory
            // becomes sub_category.
            result["guid"] = c["component_guid"];
            result["category"] = c["category"];
            result["sub_category"] = c["subcategory"];
            result["exposure"] = c["exposure"];
            result["is_deprecated"] = c["is_deprecated"];
            result["placement_code"] = c["placement_code"];

            return result;
        }
    }
}
