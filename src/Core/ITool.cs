/*
 * Contract for a tool that takes JSON parameters and synchronously returns JSON.
 */
using Newtonsoft.Json.Linq;

namespace CyreTra.Core
{
    public interface ITool
    {
        JObject Execute(JObject parameters);
    }
}
