/*
 * Shapes a JSON document for System.Text.Json, with JsonPropertyName fixing each key: a top-level
 * object holding "proptypes", a dictionary of name/type pairs, and "domains", whose "GEOMETRY"
 * list holds free-form key/value maps.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace RevitSyncProp
{
    class PropertyType
    {
        [JsonPropertyName("name")]
        public string name { get; set; }

        [JsonPropertyName("type")]
        public string type { get; set; }
    }

    class Domains
    {
        [JsonPropertyName("GEOMETRY")]
        public List<Dictionary<string, object>> geometry { get; set; }
    }

    class DesitePropertyJsonExport
    {
        [JsonPropertyName("proptypes")]
        public Dictionary<string, PropertyType> proptypes { get; set; }

        [JsonPropertyName("domains")]
        public Domains domains { get; set; }
    }
}
