/*
 * Describes one state-change event for JSON output, with an edge type, a severity that defaults to
 * normal, a short summary and an open key-value Data map that starts empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PeakCompanion.Core
{
    public sealed class StateEdgeEvent
    {
        [JsonProperty("edgeType")] public string EdgeType = string.Empty;
        [JsonProperty("severity")] public string Severity = "normal";
        [JsonProperty("summary")] public string Summary = string.Empty;
        [JsonProperty("data")] public Dictionary<string, object> Data = new Dictionary<string, object>();
    }
}
