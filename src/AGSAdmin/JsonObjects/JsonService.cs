using System;

namespace ESRI.PS.A4IConfigUtil.AGSAdmin.JsonObjects
{
    /// <summary>
    /// Represents a JSON Service object used when querying for all available services.
    /// </summary>
    public class JsonService
    {
        /// <summary>
        /// The name of the folder the service is registered in.
        /// </summary>
        public string folderName;

        /// <summary>
        /// The Description of the current service.
        /// </summary>
        public string description;

        /// <summary>
        /// The name of the service.
        /// </summary>
        public string serviceName;

        /// <summary>
        /// The type of the service.
        /// </summary>
        public string type;

        /// <summary>
        /// Formats the service name in the form {folder}/{service}.{servertpye}.
        /// </summary>
        /// <returns>The formated service name</returns>
        public override string ToString()
        {
            // "Geometry" with type "GeometryServer" gives "Geometry.GeometryServer", and
            // "Utilities/Geometry.GeometryServer" in folder "Utilities".
            string fullName = serviceName + "." +type;
            // Root services may report an empty, null or "/" folder; each gets no folder prefix.
            if (String.IsNullOrEmpty(folderName) || folderName == "/")
                return fullName;
            return folderName + "/" + fullName;
        }
    }
}
