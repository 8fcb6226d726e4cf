// Stand-in for the map server's admin REST API: answers the requests that
// AGSAdminRestServiceHandler sends, from a site file, with all state in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace AGSAdminStub
{
    public class AdminServer
    {
        private class Item
        {
            public string ItemName;
            public byte[] Data;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        private readonly string _basePath;
        private readonly string _siteFile;
        private readonly object[] _users;
        private readonly Dictionary<string, ArrayList> _folders = new Dictionary<string, ArrayList>();
        private readonly Dictionary<string, object> _directories = new Dictionary<string, object>();
        private readonly Dictionary<string, long> _tokens = new Dictionary<string, long>();
        private readonly Dictionary<string, Item> _items = new Dictionary<string, Item>();
        private readonly Dictionary<string, string> _extensions = new Dictionary<string, string>();
        private Thread _thread;

        public AdminServer(string prefix, string siteFile)
        {
            _listener.Prefixes.Add(prefix);
            _basePath = new Uri(prefix).AbsolutePath.TrimEnd('/');
            _siteFile = Path.GetFullPath(siteFile);

            var site = (Dictionary<string, object>)_serializer.DeserializeObject(File.ReadAllText(siteFile));
            _users = (object[])site["users"];
            foreach (var folder in (Dictionary<string, object>)site["folders"])
                _folders[folder.Key] = new ArrayList((object[])folder.Value);
            foreach (Dictionary<string, object> directory in (object[])site["directories"])
                _directories[(string)directory["name"]] = directory;
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            _thread.Join();
        }

        /// <summary>
        /// The configuration of a service as the server keeps it, or null.
        /// </summary>
        public Dictionary<string, object> Service(string folder, string nameAndType)
        {
            ArrayList services;
            if (!_folders.TryGetValue(folder, out services)) return null;
            return services.Cast<Dictionary<string, object>>()
                .FirstOrDefault(s => s["serviceName"] + "." + s["type"] == nameAndType);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                string answer;
                try
                {
                    answer = _serializer.Serialize(Answer(context.Request));
                }
                catch (Exception ex)
                {
                    answer = _serializer.Serialize(Error(ex.Message));
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                try
                {
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client has gone, or the listener has answered the request itself.
                }
            }
        }

        private static Dictionary<string, object> Error(string message)
        {
            return new Dictionary<string, object> { { "status", "error" }, { "messages", new[] { message } } };
        }

        private static Dictionary<string, object> Success()
        {
            return new Dictionary<string, object> { { "status", "success" } };
        }

        private object Answer(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath.Substring(_basePath.Length);
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            NameValueCollection form = request.ContentType != null && request.ContentType.StartsWith("multipart/form-data")
                ? new NameValueCollection()
                : HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));

            if (path == "/generateToken")
                return GenerateToken(form);

            long expires;
            string token = request.QueryString["token"] ?? "";
            if (!_tokens.TryGetValue(token, out expires) || expires < NowMilliseconds())
                return Error("Invalid token.");

            Match match;
            switch (path)
            {
                case "/security/users/getPrivilege":
                    var user = User(form["username"]);
                    if (user == null) return Error("User '" + form["username"] + "' does not exist.");
                    return new Dictionary<string, object> { { "privilege", user["privilege"] } };
                case "/uploads/upload":
                    return Upload(request.ContentType, body);
                case "/services/types/extensions/register":
                case "/services/types/extensions/update":
                    return RegisterExtension(form["id"], path.EndsWith("/update"));
                case "/services/types/extensions":
                    return new Dictionary<string, object> { { "extensions", _extensions.Keys.Select(name => new Dictionary<string, object> { { "name", name } }).ToArray() } };
                case "/system/configstore":
                    return new Dictionary<string, object> { { "type", "FILESYSTEM" }, { "connectionString", _siteFile }, { "status", "Ready" } };
                case "/mode":
                    return new Dictionary<string, object> { { "siteMode", "EDITABLE" } };
                case "/system/directories/register":
                    return RegisterDirectory(form);
            }

            if (Regex.IsMatch(path, "^/services/types/[^/]+/types$"))
            {
                var types = _extensions.Keys.Select(name => new Dictionary<string, object> {
                    { "Name", name },
                    { "Info", new Dictionary<string, object> { { "AllWebCapabilities", "" } } },
                    { "Properties", new Dictionary<string, object>() } });
                return new Dictionary<string, object> { { "ExtensionTypes", types.ToArray() } };
            }
            if ((match = Regex.Match(path, "^/system/directories/([^/]+)$")).Success)
            {
                object directory;
                if (!_directories.TryGetValue(match.Groups[1].Value, out directory))
                    return Error("Directory '" + match.Groups[1].Value + "' does not exist.");
                return directory;
            }
            if (Regex.IsMatch(path, "^/services/?$"))
                return Folder("/");
            if ((match = Regex.Match(path, "^/services/(?:([^/.]+)/)?([^/]+\\.[^/.]+)(?:/(edit|Start|Stop))?$")).Success)
                return ServiceRequest(match.Groups[1].Success ? match.Groups[1].Value : "/", match.Groups[2].Value, match.Groups[3].Value, form);
            if ((match = Regex.Match(path, "^/services/([^/.]+)$")).Success)
                return Folder(match.Groups[1].Value);

            return Error("Could not find resource or operation '" + path + "'.");
        }

        private static long NowMilliseconds()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private Dictionary<string, object> User(string username)
        {
            return _users.Cast<Dictionary<string, object>>().FirstOrDefault(u => (string)u["username"] == username);
        }

        private object GenerateToken(NameValueCollection form)
        {
            var user = User(form["username"]);
            if (user == null || (string)user["password"] != form["password"])
                return Error("Unable to generate token. Invalid username or password.");

            int minutes;
            if (!int.TryParse(form["expiration"], out minutes)) minutes = 60;
            string token = Guid.NewGuid().ToString("N");
            _tokens[token] = NowMilliseconds() + minutes * 60000L;
            return new Dictionary<string, object> { { "token", token }, { "expires", _tokens[token] } };
        }

        private object Upload(string contentType, byte[] body)
        {
            // Latin-1 maps each byte to one char, so the file's bytes come back unchanged.
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            string boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=") + "boundary=".Length);
            foreach (string part in latin1.GetString(body).Split(new[] { boundary }, StringSplitOptions.None))
            {
                int headerEnd = part.IndexOf("\r\n\r\n");
                if (headerEnd < 0) continue;
                Match file = Regex.Match(part.Substring(0, headerEnd), "name=\"itemFile\"; filename=\"([^\"]*)\"");
                if (!file.Success) continue;

                string content = part.Substring(headerEnd + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                string fileName = Encoding.UTF8.GetString(latin1.GetBytes(file.Groups[1].Value));
                var item = new Item
                {
                    ItemName = fileName.Substring(fileName.LastIndexOfAny(new[] { '/', '\\' }) + 1),
                    Data = latin1.GetBytes(content)
                };
                string itemID = "i" + Guid.NewGuid().ToString("N");
                _items[itemID] = item;
                return new Dictionary<string, object> {
                    { "status", "success" },
                    { "item", new Dictionary<string, object> {
                        { "itemID", itemID }, { "itemName", item.ItemName }, { "description", "" },
                        { "pathOnServer", Path.Combine(Path.GetTempPath(), itemID, item.ItemName) },
                        { "date", NowMilliseconds() }, { "committed", true } } } };
            }
            return Error("No itemFile part in the upload.");
        }

        private object RegisterExtension(string itemID, bool update)
        {
            Item item;
            if (itemID == null || !_items.TryGetValue(itemID, out item))
                return Error("Item '" + itemID + "' was not found.");

            string name = Path.GetFileNameWithoutExtension(item.ItemName);
            if (update != _extensions.ContainsKey(name))
                return Error(update ? "Extension '" + name + "' is not registered." : "Extension '" + name + "' is already registered.");

            _extensions[name] = itemID;
            return Success();
        }

        private object RegisterDirectory(NameValueCollection form)
        {
            string name = form["name"];
            if (string.IsNullOrEmpty(name) || _directories.ContainsKey(name))
                return Error("Directory '" + name + "' is already registered.");

            var directory = new Dictionary<string, object>();
            foreach (string key in new[] { "name", "physicalPath", "directoryType", "cleanupMode", "maxFileAge", "description", "virtualPath" })
                directory[key] = form[key];
            _directories[name] = directory;
            return Success();
        }

        private object Folder(string folder)
        {
            ArrayList services;
            if (!_folders.TryGetValue(folder, out services))
                return Error("Folder '" + folder + "' does not exist.");

            return new Dictionary<string, object> {
                { "folderName", folder }, { "description", "" }, { "webEncrypted", false }, { "isDefault", folder == "/" },
                { "folders", folder == "/" ? _folders.Keys.Where(f => f != "/").ToArray() : new string[0] },
                { "services", services.Cast<Dictionary<string, object>>().Select(s => new Dictionary<string, object> {
                    { "folderName", folder }, { "serviceName", s["serviceName"] }, { "type", s["type"] }, { "description", s["description"] } }).ToArray() } };
        }

        private object ServiceRequest(string folder, string nameAndType, string operation, NameValueCollection form)
        {
            var service = Service(folder, nameAndType);
            if (service == null)
                return Error("Service '" + nameAndType + "' does not exist in folder '" + folder + "'.");

            switch (operation)
            {
                case "edit":
                    var edited = (Dictionary<string, object>)_serializer.DeserializeObject(form["service"]);
                    service.Clear();
                    foreach (var entry in edited) service[entry.Key] = entry.Value;
                    // The server keeps extension flags as strings, whatever form the client sent.
                    foreach (Dictionary<string, object> extension in (IEnumerable)service["extensions"] ?? new object[0])
                        if (extension.ContainsKey("enabled"))
                            extension["enabled"] = extension["enabled"].ToString().ToLowerInvariant();
                    return Success();
                case "Start":
                case "Stop":
                    service["configuredState"] = operation == "Start" ? "STARTED" : "STOPPED";
                    return Success();
            }

            if (!service.ContainsKey("extensions")) service["extensions"] = new object[0];
            return service;
        }
    }
}
