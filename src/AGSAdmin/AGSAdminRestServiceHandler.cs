using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

using ESRI.PS.A4IConfigUtil.AGSAdmin.JsonObjects;

using ESRI.PS.A4IConfigUtil.Properties;
using log4net;

namespace ESRI.PS.A4IConfigUtil.AGSAdmin
{
    /// <summary>
    /// Wraps the ArcGIS Server admin REST API. Each public call renews an expired token first, and
    /// every request carries the token in the query string.
    /// </summary>
    public class AGSAdminRestServiceHandler
    {
        /// <summary>
        /// Public fields because JavaScriptSerializer fills this from the generateToken JSON
        /// response.
        /// </summary>
        internal class SecurityToken
        {
            public bool IsExpired()
            {
                // Expires is milliseconds since the Unix epoch in UTC, so Expires = 1000 means
                // 1970-01-01 00:00:01 UTC.
                DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                dt = dt.AddMilliseconds(Expires);
                return dt < DateTime.UtcNow;
            }
            public string Token = "";
            public long Expires = long.MinValue;
        }

        /// <summary>
        /// Field names must match the upload response JSON keys, because JavaScriptSerializer binds
        /// by name.
        /// </summary>
        public class UploadResponse
        {
            public string Status;
            public UploadResponseItem Item;
        }

        public class UploadResponseItem
        {
            public string itemID;
            public string itemName;
            public string description;
            public string pathOnServer;
            public long date;
            public bool committed;
        }


        private readonly ILog _logger = LogManager.GetLogger(typeof(AGSAdminRestServiceHandler));
        /// <summary>
        /// Set by GetSecurityToken, which the constructor calls; the request helpers dereference it
        /// without a null check.
        /// </summary>
        private SecurityToken _token = null;
        private string _url;
        private string _user;
        private SecureString _password;
        private string _soeName;
        private JavaScriptSerializer _serializer = new JavaScriptSerializer();

        /// <summary>
        /// Helper class for REST Admin API of AGS 10.1 or later
        /// </summary>
        public AGSAdminRestServiceHandler(string user, string password, string url = "http://localhost:6080/arcgis/admin")
        {
            // This and the certificate callback below are process-wide and are added again on
            // every construction. The callback then applies to every HTTPS request in the process.
            log4net.Config.XmlConfigurator.Configure();

            // Add the certificate hanlder allowing valid certificates only.
            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

            // URLEncode the password because of a problem in the AGS REST Authentication
            // using char's like & and $ in a REST request seems to be a problem
            password = HttpUtility.UrlEncode(password);
            // Both values go unencoded into the generateToken form body, so they are encoded once
            // here. IsAdminCredential decodes _user again before HttpAdminRestRequest encodes it,
            // which avoids double encoding.
            user = HttpUtility.UrlEncode(user);

            _user = user;

            // The encoded password is kept only in this read-only SecureString and is turned back
            // into a string only while building the token request.
            _password = new SecureString();
            foreach (var c in password)
            {
                _password.AppendChar(c);
            }
            _password.MakeReadOnly();

            _url = url.TrimEnd('/');

            // The SOEName app setting is required; if it is missing, the indexer returns null and
            // ToString throws.
            _soeName = ConfigurationManager.AppSettings["SOEName"].ToString();

            // Connects at once, so authentication and network failures surface as exceptions from
            // the constructor.
            ConnectToAGS();
        }

        /// <summary>
        /// Connect to the AGS instance
        /// </summary>
        /// <returns>true if connection is successfully established</returns>
        public bool ConnectToAGS()
        {
            // Failures inside GetSecurityToken propagate as exceptions. False is returned only
            // when the server issues a token that is already expired.
            GetSecurityToken();

            if ((_token != null) && (!_token.IsExpired()))
                return true;

            return false;
        }

        /// <summary>
        /// Determines whether the specified user is an ArcGIS Server admin i.e. user has Administer privileges.
        /// </summary>
        /// <returns></returns>
        public bool IsAdminCredential()
        {
            // Call to get security token was added to connect as other function calls don't exist for users
            if (_token == null || _token.IsExpired())
            {
                ConnectToAGS();
            }

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("f", "pjson");
            // Decoded because HttpAdminRestRequest URL-encodes every value; the stored _user is
            // already encoded.
            nvc.Add("username", HttpUtility.UrlDecode(_user));
            string response = HttpAdminRestRequest("/security/users/getPrivilege", nvc);

            Dictionary<string, object> privilegeDic = _serializer.Deserialize<Dictionary<string, object>>(response);
            // The response must contain "privilege"; an error response without it throws
            // KeyNotFoundException.
            string privilege = privilegeDic["privilege"] as string;

            // Case-sensitive; any other privilege, including PUBLISH or ACCESS, yields false.
            return privilege == "ADMINISTER";
        }

        /// <summary>
        /// Uploads a given file to the ArcGIS server to the item repository.
        /// </summary>
        /// <param name="fileFullPath">The full path of the file to upload.</param>
        /// <returns>An response json object where ItemID is the id under which the file was stored.</returns>
        public UploadResponse UploadFile(string fileFullPath)
        {
            if ((_token == null) || (_token.IsExpired()))
            {
                ConnectToAGS();
            }

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("f", "pjson");
            nvc.Add("description", "");

            // HttpUploadFile returns null when reading the server response fails.
            string response = HttpUploadFile("/uploads/upload", fileFullPath, "application/octet-stream", nvc);
            return _serializer.Deserialize<UploadResponse>(response);
        }

        /// <summary>
        /// Registers an extension defined under the item id.
        /// </summary>
        /// <param name="itemId">The item id. The item needs to be available in the repository.</param>
        /// <returns>Json response</returns>
        public string RegisterExtension(string itemId)
        {
            if ((_token == null) || (_token.IsExpired()))
            {
                ConnectToAGS();
            }

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("f", "pjson");
            nvc.Add("id", itemId);
            string response = HttpAdminRestRequest("/services/types/extensions/register", nvc);
            return response;
        }

        /// <summary>
        /// Updates an existing extension defined under the item id.
        /// </summary>
        /// <param name="itemId">The item id. The item needs to be available in the repository.</param>
        /// <returns>Json response</returns>
        public string UpdateExtension(string itemId)
        {
            if ((_token == null) || (_token.IsExpired()))
            {
                ConnectToAGS();
            }

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("f", "pjson");
            nvc.Add("id", itemId);
            string response = HttpAdminRestRequest("/services/types/extensions/update", nvc);
            return response;
        }

        /// <summary>
        /// Checks if the site is created.
        /// Can be used to determine of a site is editable or not.
        /// This request times out if the site is not editable.
        /// In this case the <see cref="IsAdminCredential"/> can be used.
        /// </summary>
        /// <returns></returns>
        public string IsSiteCreated()
        {
            if ((_token == null) || (_token.IsExpired()))
            {
                ConnectToAGS();
            }

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("f", "pjson");

            //Get configuration store info
            string response = HttpAdminRestRequest("/system/configstore", nvc);
            return response;
        }

        /// <summary>
        /// Gets the arcgisoutput directory registered on the server.
        /// </summary>
        /// <returns>Json response</returns>
        public string AGSoutputDirectory()
        {
            if ((_token == null) || (_token.IsExpired()))
            {
                ConnectToAGS();
            }

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("f", "pjson");

            string response = HttpAdminRestRequest("/system/directories/arcgisoutput", nvc);
            return response;
        }

        /// <summary>
        /// Gets the arcgisforinspire directory registered on the server.
        /// </summary>
        /// <returns>Json response</returns>
        public string GetA4iOutputDirectory()
        {
            if ((_token == null) || (_token.IsExpired()))
            {
                ConnectToAGS();
            }

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("f", "pjson");

            string response = HttpAdminRestRequest("/system/directories/arcgisforinspire", nvc);
            return response;
        }

        /// <summary>
        /// Checks if the site is editable by requesting the site mode.
        /// There is no other method to check if a site is editable currently.
        /// </summary>
        /// <returns></returns>
        public bool IsSiteEditable()
        {
            if ((_token == null) || (_token.IsExpired()))
            {
                ConnectToAGS();
            }

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("f", "pjson");

            //Check if the mode request works
            //no other currently know method to check if a site is editable
            HttpAdminRestRequest("/mode", nvc);

            // Only checks that the request completes without an exception; the response body is
            // ignored.
            return true;
        }

        /// <summary>
        /// Registers a given directory to allow output access to the server.
        /// </summary>
        /// <param name="dirName">The directory identifier in ArcGIS Server.</param>
        /// <param name="dirPath">The physical path to access on the server.</param>
        /// <param name="dirType">The type of the directory. OUTPUT to write results, ARCGISOUTPUT to write results but register in ArcGIS Server</param>
        /// <param name="dirDesc">A describtion of this directory.</param>
        /// <param name="virtPath">The Server specific path in the data repository.</param>
        /// <returns>Json response</returns>
        public string RegisterDirectory(string dirName, string dirPath, string dirType, string dirDesc, string virtPath)
        {
            if ((_token == null) || (_token.IsExpired()))
            {
                ConnectToAGS();
            }

            if (String.IsNullOrWhiteSpace(virtPath))
            {
                // Default derived from the name, e.g. dirName "a4i" gives "/rest/directories/a4i".
                virtPath = "/rest/directories/" + dirName;
            }

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("f", "pjson");
            nvc.Add("name", dirName);
            nvc.Add("physicalPath", dirPath);
            nvc.Add("directoryType", dirType);
            nvc.Add("cleanupMode", "NONE");
            nvc.Add("maxFileAge", "0");
            nvc.Add("description", dirDesc);
            nvc.Add("virtualPath", virtPath);

            string response = HttpAdminRestRequest("/system/directories/register", nvc);
            return response;
        }

        /// <summary>
        /// Gets the available services.
        /// </summary>
        /// <returns>The available services.</returns>
        /// <exception cref="Exception">If something goes wrong.</exception>
        public IEnumerable<JsonService> GetServices()
        {
            if (_token == null || _token.IsExpired())
            {
                ConnectToAGS();
            }

            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("f", "pjson");

            string response = HttpAdminRestRequest("/services", nvc);

            string message;
            // Only the root listing is checked for errors; folder listings below are not.
            if (JsonResponseIsError(response, out message))
                throw new Exception(message);

            JsonArcGISServerInformation information = _serializer.Deserialize<JsonArcGISServerInformation>(response);

            // Add all services to a list. Later add the services found in the folders.
            IList<JsonService> serviceList = information.services;

            // Gather services of all folders
            foreach (string folder in information.folders)
            {
                // The same parameter collection is reused for every folder. Folder services are
                // appended to the root service list itself.
                response = HttpAdminRestRequest("/services/" + folder, nvc);
                var folderInformation = _serializer.Deserialize<JsonArcGISServerInformation>(response);
                foreach (JsonService service in folderInformation.services)
                {
                    serviceList.Add(service);
                }
            }

            return serviceList;

        }

        /// <summary>
        /// Starts the given service.
        /// </summary>
        /// <param name="service">The service to start.</param>
        /// <param name="detailedMessage">If an error occured this parameter holds the error message.</param>
        /// <returns>False if an error occured. Otherwise true.</returns>
        public bool StartService(JsonService service, out string detailedMessage)
        {
            if (_token == null || _token.IsExpired())
            {
                ConnectToAGS();
            }

            // Relies on HttpAdminRestRequest to renew the token if it expired after the check
            // above.
            string response = ChangeServiceState(service, "Start");

            Dictionary<string, object> responseDic = _serializer.Deserialize<Dictionary<string, object>>(response);

            // The response must contain "status", otherwise the indexer throws.
            string status = responseDic["status"] as string;
            if ("error".Equals(status, StringComparison.InvariantCultureIgnoreCase))
            {
                detailedMessage = response;
                return false;
            }

            // A warning counts as failure here, unlike in StopService.
            if ("warning".Equals(status, StringComparison.InvariantCultureIgnoreCase))
            {
                detailedMessage = response;
                return false;
            }

            detailedMessage = null;
            return true;
        }

        /// <summary>
        /// Stops the given service.
        /// </summary>
        /// <param name="service">The service to stop.</param>
        /// <returns>False if an error occured. Otherwise true.</returns>
        public bool StopService(JsonService service)
        {
            if (_token == null || _token.IsExpired())
            {
                ConnectToAGS();
            }

            var response = ChangeServiceState(service, "Stop");
            // Success means the text "error" appears nowhere in the response, case-insensitively.
            // A "warning" status therefore counts as success.
            return !response.ToLower().Contains("error");
        }

        /// <summary>
        /// Restarts the given service.
        /// </summary>
        /// <param name="service">The service to start.</param>
        /// <returns>The responses of the stop and start requests.</returns>
        public string RestartService(JsonService service)
        {
            if (_token == null || _token.IsExpired())
            {
                ConnectToAGS();
            }

            // C# evaluates operands left to right, so Stop is always sent before Start. Start is
            // sent even if Stop failed.
            return "Stop: " + ChangeServiceState(service, "Stop") +
                   " Start: " + ChangeServiceState(service, "Start");
        }

        /// <summary>
        /// Gets the path of the MSD for the given service.
        /// </summary>
        /// <param name="selectedService">Service for witch to fetch the MSD path.</param>
        /// <returns></returns>
        public string GetServiceMsdFilePath(JsonService selectedService)
        {
            // No token check here; HttpAdminRestRequest renews an expired token.
            var response = GetServiceConfiguration(selectedService);
            // A missing "properties" key throws; a value that is not a dictionary gives null.
            var properties = response["properties"] as Dictionary<string, object>;
            return properties != null ? properties["filePath"] as string : null;
        }

        /// <summary>
        /// Sets the given property of the given SOE for the given service.
        /// </summary>
        /// <param name="service">The service for which to write the SOE property.</param>
        /// <param name="propertyName">The name of the SOE property.</param>
        /// <param name="propertyValue">The value of the SOE property.</param>
        /// <returns>The error message.</returns>
        /// <exception cref="ApplicationException">If the SOE is not found on the server.</exception>
        public string SetSOEProperty(JsonService service, string propertyName, string propertyValue)
        {
            if (_token == null || _token.IsExpired())
            {
                ConnectToAGS();
            }

            Dictionary<string, object> config = GetServiceConfiguration(service);
            // The returned extension wraps a dictionary that lives inside config, so edits to it
            // change config directly.
            JsonExtension extension = GetA4IExtension(config);

            //no extensions configured for this service.
            if (extension == null) return Resources.Error_SOENotFound;

            //set enable true to be able edit SOE properties
            extension.enabled = true;
            // Writes through to config; properties must be non-null. An existing key is
            // overwritten, a new one added.
            extension.properties[propertyName] = propertyValue;

            // Posts the whole configuration back, including the possibly newly added extension.
            string response = EditService(service, config);

            var responseDic = _serializer.Deserialize<Dictionary<string, object>>(response);
            string status = responseDic.ContainsKey("status") ? responseDic["status"] as string : null;

            // Without a status the raw server response is returned as the message.
            if (status == null)
            {
                return response;
            }

            return Resources.Message_SetSOEPropertyStatus + status;
        }


        /// <summary>
        /// Fetches the a4i extension from the given config hash.
        /// If the extension is not found the extension is fetched from the server.
        /// </summary>
        /// <param name="config">Fetched from <see cref="GetServiceConfiguration"/></param>
        /// <returns></returns>
        private JsonExtension GetA4IExtension(Dictionary<string, object> config)
        {
            // extract extensions
            var extensions = config["extensions"] as ArrayList;

            //if no extensions are configured for this server
            if (extensions == null) return null;

            //else cast to generic list of extension dictionaries and choose the a4i extension
            var allExtensions = from Dictionary<string, object> extension in extensions select extension;
            // string.Equals(object) is ordinal and case-sensitive, and it is false for a
            // non-string typeName. A missing "typeName" key throws.
            var a4IExtension =
                allExtensions.FirstOrDefault(extension => _soeName.Equals(extension["typeName"]));

            JsonExtension jsonExtension;

            //if the a4i extension is configured
            if (a4IExtension != null)
            {
                // Wraps the existing dictionary by reference rather than copying it.
                jsonExtension = new JsonExtension(a4IExtension);
            }
            else //if extension is not configured, request it and add it to the configuration
            {
                // Known only to the server's extension type list, not to this service's config.
                jsonExtension = GetDefaultJsonExtension(_soeName);

                if (jsonExtension == null)
                {
                    // no SOE found. throw exception.
                    throw new ApplicationException(Resources.Error_SOENotFound);
                }

                // Adds the same dictionary jsonExtension wraps, so later edits through
                // jsonExtension appear in config.
                extensions.Add(jsonExtension.ToDictionary());
            }

            return jsonExtension;
        }

        /// <summary>
        /// Gets the default json extension.
        /// </summary>
        /// <param name="soeName">The name of the SOE extension.</param>
        /// <returns></returns>
        private JsonExtension GetDefaultJsonExtension(string soeName)
        {
            JsonExtension extension = null;

            var nvc = new NameValueCollection { { "f", "pjson" } };

            const string serverType = "MapServer";
            // Only MapServer extension types are searched.
            string response = HttpAdminRestRequest("/services/types/" + serverType + "/types", nvc);

            var extensions = _serializer.Deserialize<Dictionary<string, object>>(response);

            // The type list uses "Name", "Info" and "Properties" keys, unlike the service config's
            // "typeName". A missing "ExtensionTypes" key throws.
            var extensionDictionaries = (ArrayList)extensions["ExtensionTypes"];
            foreach (Dictionary<string, object> dict in extensionDictionaries)
            {
                if (soeName.Equals(dict["Name"]))
                {
                    // "enabled" is not set here, so it reads false until SetSOEProperty sets it.
                    extension = new JsonExtension {
                                                      typeName = dict["Name"].ToString(),
                                                      capabilities = ((Dictionary<string, object>)dict["Info"])["AllWebCapabilities"].ToString(),
                                                      properties = (Dictionary<string, object>)dict["Properties"]};
                    break;
                }
            }

            return extension;
        }

        /// <summary>
        /// Fetches the service configuration.
        /// </summary>
        /// <param name="service">The JsonService to fetch.</param>
        /// <returns>The service configuration</returns>
        private Dictionary<string, object> GetServiceConfiguration(JsonService service)
        {
            NameValueCollection nvc = new NameValueCollection { { "f", "pjson" } };

            // JsonService.ToString supplies the path, e.g.
            // "/services/Utilities/Geometry.GeometryServer".
            var response = HttpAdminRestRequest("/services/" + service, nvc);
            return _serializer.Deserialize<Dictionary<string, object>>(response);
        }

        /// <summary>
        /// Edits the given service.
        /// </summary>
        /// <param name="service">The service to edit.</param>
        /// <param name="newConfiguration">The configuration hash representing the service</param>
        /// <returns>The status response</returns>
        private string EditService(JsonService service, Dictionary<string, object> newConfiguration)
        {
            // The whole configuration goes as one JSON string in the "service" field, which
            // HttpAdminRestRequest then URL-encodes.
            NameValueCollection nvc = new NameValueCollection
                                          {
                                              {"service", _serializer.Serialize(newConfiguration)},
                                              {"f", "pjson"}
                                          };

            return HttpAdminRestRequest("/services/" + service + "/edit", nvc);
        }

        /// <summary>
        /// Changes the state of the given service.
        /// </summary>
        /// <param name="service">The service to change.</param>
        /// <param name="newState">The new state.</param>
        /// <returns></returns>
        private string ChangeServiceState(JsonService service, string newState)
        {
            NameValueCollection nvc = new NameValueCollection
                                          {
                                              { "f", "pjson" }
                                          };

            // newState is used as a path segment, so it must be an exact operation name such as
            // "Start" or "Stop".
            return HttpAdminRestRequest("/services/" + service + "/" + newState, nvc);
        }

        /// <summary>
        /// Sends a REST request to the AGS Admin API with the given parameters using the POST method.
        /// </summary>
        /// <param name="urlSuffix">the url to send</param>
        /// <param name="nvc">the parameters of the request</param>
        /// <returns>the result of the call</returns>
        private string HttpAdminRestRequest(string urlSuffix, NameValueCollection nvc)
        {
            //renew token if it has expired
            if (_token.IsExpired())
            {
                // Runs even for callers that skip their own check. _token must already be
                // non-null.
                GetSecurityToken();
            }

            var uri = CreateUriWithToken(urlSuffix);

            // Logs the URL without the token query; the full response below is still logged.
            _logger.Info("HttpAdminRestRequest uri: " + _url + urlSuffix);

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";

            // concat all parameters
            string parameters = "";
            foreach (string key in nvc.Keys)
            {
                // Values are encoded but keys are not. {f=pjson, id=a b} becomes "f=pjson&id=a+b&"
                // before the trailing '&' is trimmed.
                parameters += string.Format("{0}={1}&", key, HttpUtility.UrlEncode(nvc[key]));
            }

            // encode the parameters and send the request
            var encoding = new UTF8Encoding();
            var content = encoding.GetBytes(parameters.TrimEnd('&'));
            httpWebRequest.ContentLength = content.Length;
            using (var requestStream = httpWebRequest.GetRequestStream())
            {
                requestStream.Write(content, 0, content.Length);
            }

            // HTTP error statuses throw WebException here; nothing below runs for them.
            var response = httpWebRequest.GetResponse();
            string responseString;
            using (var dataStream = response.GetResponseStream())
            {
                var responseSR = new StreamReader(dataStream);
                responseString = responseSR.ReadToEnd();
            }
            response.Close();

            _logger.Info("HttpAdminRestRequest response: " + responseString);

            return responseString;

        }

        /// <summary>
        /// Does a multipart HTTP POST.
        /// </summary>
        /// <param name="urlSuffix">the url to POST to</param>
        /// <param name="file">the local file that should be uploaded</param>
        /// <param name="contentType">the content type of the file.</param>
        /// <param name="nvc">the parameters that should be submitted together with the file</param>
        /// <returns></returns>
        private string HttpUploadFile(string urlSuffix, string file, string contentType, NameValueCollection nvc)
        {
            //renew token if it has expired
            if (_token.IsExpired())
            {
                GetSecurityToken();
            }

            var uri = CreateUriWithToken(urlSuffix);

            _logger.Info(string.Format("Uploading {0} to {1}", file, _url + urlSuffix));
            // The boundary changes with the clock on each call and must not occur inside the
            // uploaded bytes.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            // Each boundary starts with CRLF. That CRLF ends the previous part's body, and before
            // the first part it forms an empty preamble.
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
            httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            httpWebRequest.Method = "POST";
            httpWebRequest.KeepAlive = true;

            //add plain vars
            var rs = httpWebRequest.GetRequestStream();
            // Values are written raw in UTF-8, not URL-encoded.
            string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
            foreach (string key in nvc.Keys)
            {
                rs.Write(boundarybytes, 0, boundarybytes.Length);
                string formitem = string.Format(formdataTemplate, key, nvc[key]);
                byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                rs.Write(formitembytes, 0, formitembytes.Length);
            }

            // add file
            rs.Write(boundarybytes, 0, boundarybytes.Length);
            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
            // The server expects the file part under the name "itemFile". The full local path is
            // sent as filename.
            string header = string.Format(headerTemplate, "itemFile", file, contentType);
            byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
            rs.Write(headerbytes, 0, headerbytes.Length);

            FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[4096];

            int bytesRead;
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                rs.Write(buffer, 0, bytesRead);
            }
            fileStream.Close();

            // end boundary
            byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            // The closing boundary has a trailing "--"; without it the multipart body is
            // incomplete.
            rs.Write(trailer, 0, trailer.Length);
            rs.Close();

            WebResponse wresp = null;
            try
            {
                // The catch covers only reading the response. Failures while opening the file or
                // writing the request propagate to the caller.
                wresp = httpWebRequest.GetResponse();
                Stream responseStream = wresp.GetResponseStream();
                StreamReader responseReader = new StreamReader(responseStream);

                string response = responseReader.ReadToEnd();

                _logger.Info(string.Format("File uploaded, server response is: {0}", response));

                return response;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the caller sees null.
                _logger.Error("Error uploading file:" + ex.Message);
                if (wresp != null)
                {
                    wresp.Close();
                    wresp = null;
                }
            }
            finally
            {
                if (wresp != null) wresp.Close();
                httpWebRequest = null;
            }

            return null;
        }

        /// <summary>
        /// Accepts valid ssl certificates only.
        /// A self-signed certificate must be trusted on this machine.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            // If the certificate is a valid, signed certificate, return true.
            if (policyErrors == SslPolicyErrors.None)
                return true;

            // Just for flexibility, we check for the error type here to be able to implement special logic later
            if (policyErrors == SslPolicyErrors.RemoteCertificateNotAvailable)
                return false;

            // Reached for name mismatches and chain errors; any policy error rejects the
            // certificate.
            return false;
        }

        /// <summary>
        /// Creates a Uri from the base url, url suffix and the token.
        /// </summary>
        /// <param name="urlSuffix">the url suffix to use</param>
        /// <returns>a proper uri</returns>
        private Uri CreateUriWithToken(string urlSuffix)
        {
            var ub = new UriBuilder(_url + urlSuffix);

            string param = "token=" + _token.Token;

            // UriBuilder.Query returns a leading '?'. A length of 1 means the query is only that
            // '?', so nothing needs joining.
            if (ub.Query != null && ub.Query.Length > 1)
            {
                // The leading '?' is stripped because setting Query adds one; "/x?a=1" becomes
                // "a=1&token=T".
                ub.Query = ub.Query.Substring(1) + "&" + param;
            }
            else
            {
                ub.Query = param;
            }
            return ub.Uri;
        }

        /// <summary>
        /// Generates a security token for the admin api.
        /// </summary>
        private void GetSecurityToken()
        {
            var request = WebRequest.Create(_url + "/generateToken");
            request.Method = "POST";

            // The password exists unmanaged only between this call and ZeroFreeBSTR in the finally
            // block, even if formatting throws.
            IntPtr passwordPtr = Marshal.SecureStringToBSTR(_password);
            byte[] content;
            try
            {
                // The query string totally depends on the request you want to send
                var queryString = string.Format(@"username={0}&password={1}&client=requestip&expiration=30&f=json", _user,
                    Marshal.PtrToStringBSTR(passwordPtr));

                // encode the parameters and send the request
                content = Encoding.UTF8.GetBytes(queryString);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(passwordPtr);
            }

            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = content.Length;

            // Now read the response and create the security token.
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(content, 0, content.Length);
            }

            // A failed HTTP status throws WebException before _token is touched, so the previous
            // token remains.
            var response = request.GetResponse();
            string jsonResponse;
            using (var dataStream = response.GetResponseStream())
            {
                var responseReader = new StreamReader(dataStream);
                jsonResponse = responseReader.ReadToEnd();
            }
            response.Close();


            string message;
            // The server error message is rethrown as ArgumentException; _token is replaced only
            // after a successful response.
            if (JsonResponseIsError(jsonResponse, out message))
                throw new ArgumentException(message);

            //Convert the response to security token.
            _token = _serializer.Deserialize<SecurityToken>(jsonResponse);
        }

        /// <summary>
        /// Checks if the given response is an error message.
        /// </summary>
        /// <param name="jsonResponse">The json message to check.</param>
        /// <param name="message">The extracted message. Empty if no message is available.</param>
        /// <returns></returns>
        private static bool JsonResponseIsError(string jsonResponse, out string message)
        {
            // Stays empty when no error is found.
            message = "";

            //no error response
            if (!jsonResponse.Contains("error"))
                return false;

            // Reached whenever "error" appears anywhere in the text, case-sensitively, not only
            // for true error objects.
            var serializer = new JavaScriptSerializer();

            // The top-level JSON must be an object, otherwise the cast throws.
            var dic = (Dictionary<string, object>)serializer.DeserializeObject(jsonResponse);

            //see if error response has a message
            if (dic.ContainsKey("messages"))
            {
                // If "messages" is not an object array, the cast gives null and message stays
                // empty. Only the first message is kept.
                var messages = dic["messages"] as Object[];
                if (messages != null && (messages.Length > 0))
                    message = messages[0].ToString();
            }
            else //if not return whole error response
            {
                message = jsonResponse;
            }
            return true;
        }

        /// <summary>
        /// Determines whether the given soe is currently registered or not.
        /// </summary>
        /// <param name="soeName">SOE extension type to check.</param>
        /// <remarks>Should work based upon REST function https://{SERVER-URL}:{PORT}/arcgis/admin/services/types/extensions/{SOE EXTENSION TYPE}/info</remarks>
        /// <returns></returns>
        public bool IsSOERegistered(string soeName)
        {
            const string urlSuffix = "/services/types/extensions";
            var nvc = new NameValueCollection {{"f", "pjson"}};

            // No token check before this call; HttpAdminRestRequest renews an expired token.
            string response = HttpAdminRestRequest(urlSuffix, nvc);
            var extensions = _serializer.Deserialize<Dictionary<string, object>>(response);

            if (extensions == null || extensions.Count == 0)
                return false;
            
            var registered = extensions.ContainsKey("extensions") ? extensions["extensions"] as ArrayList : null;
            // Matches the "name" key with an ordinal, case-sensitive comparison. A missing or
            // non-list "extensions" entry yields false.
            return registered != null && registered.Cast<Dictionary<string, object>>().Any(extension => soeName.Equals(extension["name"]));
        }
    }
}
