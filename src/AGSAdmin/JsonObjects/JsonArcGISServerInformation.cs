using System.Collections.Generic;
using System.Linq;

namespace ESRI.PS.A4IConfigUtil.AGSAdmin.JsonObjects
{
    /// <summary>
    /// Represents the JSON response from ArcGIS Server when querying for available services.
    /// </summary>
    public class JsonArcGISServerInformation
    {
        /// <summary>
        /// The name of the current folder.
        /// </summary>
        public string folderName;

        /// <summary>
        /// The description of the current folder.
        /// </summary>
        public string description;

        /// <summary>
        /// True if web encrypted.
        /// </summary>
        public bool webEncrypted;

        /// <summary>
        /// True if current folder is the default.
        /// </summary>
        public bool isDefault;

        /// <summary>
        /// The list of all available folders. Folders may have services registered.
        /// </summary>
        public IList<string> folders;

        /// <summary>
        /// The list of all services.
        /// </summary>
        public IList<JsonService> services;
    }
}
