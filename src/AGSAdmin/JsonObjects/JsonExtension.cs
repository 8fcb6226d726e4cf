using System;
using System.Collections.Generic;

namespace ESRI.PS.A4IConfigUtil.AGSAdmin.JsonObjects
{
    /// <summary>
    /// Represents the JSON object of one extension of the service configuration.
    /// </summary>
    public class JsonExtension
    {
        /// <summary>
        /// Views a JSON extension object through its dictionary. Every setter writes straight into
        /// it, so changes reach whoever else holds that dictionary.
        /// </summary>
        private readonly Dictionary<string, object> _dic;

        /// <summary>
        /// Returns a new JsonExtension request to build up the JSON object.
        /// </summary>
        public JsonExtension()
        {
            _dic = new Dictionary<string, object>();
        }

        /// <summary>
        /// Creates a new instance of the JsonExtension class using the given dictionary as the underlying data structure.
        /// </summary>
        /// <param name="ext">The dictionary holding the JSON data.</param>
        public JsonExtension(Dictionary<string, object> ext)
        {
            // Keeps the reference and does not copy, which lets SetSOEProperty edit a service
            // config in place.
            _dic = ext;
        }

        /// <summary>
        /// The name of the extension.
        /// </summary>
        public string typeName
        {
            get
            {
                // Each getter returns null both when the key is missing and when the value has
                // another type.
                if (!_dic.ContainsKey("typeName")) return null;
                return _dic["typeName"] as string;
            }
            set
            {
                _dic["typeName"] = value;
            }
        }

        /// <summary>
        /// A comma separated list of ArcGIS specific operations (like QUERY).
        /// </summary>
        public string capabilities
        {
            get
            {
                if (!_dic.ContainsKey("capabilities")) return null;
                return _dic["capabilities"] as string;
            }
            set
            {
                _dic["capabilities"] = value;
            }
        }

        /// <summary>
        /// All SOE properties defined in the data connection of the SOE on the server.
        /// </summary>
        public Dictionary<string, object> properties
        {
            get
            {
                if (!_dic.ContainsKey("properties")) return null;
                return _dic["properties"] as Dictionary<string, object>;
            }
            set
            {
                _dic["properties"] = value;
            }
        }

        /// <summary>
        /// True if enabled.
        /// </summary>
        public bool enabled
        {
            get
            {
                bool enable = false;
                if (_dic.ContainsKey("enabled"))
                {
                    // Parses the string form, so both true and "true" read as true. A missing key
                    // or unparsable value such as "yes" reads false.
                    Boolean.TryParse(Convert.ToString(_dic["enabled"]), out enable);
                }
                return enable;
            }
            set
            {
                _dic["enabled"] = value;
            }
        }

        /// <summary>
        /// Returns the underlying dictionary.
        /// </summary>
        /// <returns>The dictionary holding the JSON data</returns>
        public Dictionary<string, object> ToDictionary()
        {
            return _dic;
        }
    }
}
