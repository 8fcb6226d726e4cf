using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using AGSAdminStub;
using ESRI.PS.A4IConfigUtil.AGSAdmin;
using ESRI.PS.A4IConfigUtil.AGSAdmin.JsonObjects;
using Xunit;

namespace ESRI.PS.A4IConfigUtil.Tests
{
    /// <summary>
    /// Runs each job of the handler against the stand-in admin server, started anew for each test.
    /// </summary>
    public class AGSAdminRestServiceHandlerTests : IDisposable
    {
        private const string Admin = "siteadmin", AdminPassword = "s&cret$1";
        private readonly string _soeName = ConfigurationManager.AppSettings["SOEName"];
        private readonly string _url;
        private readonly AdminServer _server;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public AGSAdminRestServiceHandlerTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            _url = "http://localhost:" + port + "/arcgis/admin";
            _server = new AdminServer(_url + "/", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.json"));
            _server.Start();
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            _server.Stop();
            Directory.Delete(_dir, true);
        }

        private AGSAdminRestServiceHandler Connect()
        {
            return new AGSAdminRestServiceHandler(Admin, AdminPassword, _url);
        }

        private string DeploySOE(AGSAdminRestServiceHandler handler)
        {
            string soe = Path.Combine(_dir, _soeName + ".soe");
            File.WriteAllBytes(soe, new byte[] { 0x50, 0x4b, 0x03, 0x04, 0x0d, 0x0a, 0x00, 0xff });
            var upload = handler.UploadFile(soe);
            Assert.Equal("success", upload.Status);
            return upload.Item.itemID;
        }

        [Fact]
        public void LoginTellsAdministratorsFromOthersAndRefusesAWrongPassword()
        {
            Assert.True(Connect().IsAdminCredential());
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(this, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.False(new AGSAdminRestServiceHandler("publisher", "publish", _url).IsAdminCredential());

            var ex = Assert.Throws<ArgumentException>(() => new AGSAdminRestServiceHandler(Admin, "wrong", _url));
            Assert.Contains("Invalid username or password", ex.Message);
        }

        [Fact]
        public void SOEIsUploadedRegisteredAndUpdated()
        {
            var handler = Connect();
            Assert.False(handler.IsSOERegistered(_soeName));

            string itemID = DeploySOE(handler);
            Assert.DoesNotContain("error", handler.RegisterExtension(itemID));
            Assert.True(handler.IsSOERegistered(_soeName));

            Assert.Contains("success", handler.UpdateExtension(itemID));
            Assert.Contains("error", handler.RegisterExtension(itemID));
        }

        [Fact]
        public void OutputDirectoryIsRegistered()
        {
            var handler = Connect();
            Assert.Contains("\"physicalPath\":\"c:\\\\arcgisserver\\\\directories\\\\arcgisoutput\"", handler.AGSoutputDirectory());
            Assert.Contains("error", handler.GetA4iOutputDirectory());

            Assert.Contains("success", handler.RegisterDirectory("arcgisforinspire", @"D:\a4i output", "OUTPUT", "Output of the SOE", null));
            string directory = handler.GetA4iOutputDirectory();
            Assert.Contains("\"physicalPath\":\"D:\\\\a4i output\"", directory);
            Assert.Contains("\"virtualPath\":\"/rest/directories/arcgisforinspire\"", directory);
        }

        [Fact]
        public void GetServicesListsRootAndFolderServices()
        {
            var services = Connect().GetServices().Select(s => s.ToString()).ToList();
            Assert.Equal(new[] { "SampleWorldCities.MapServer", "Inspire/ProtectedSites.MapServer" }, services);
        }

        [Fact]
        public void ServicesAreStoppedStartedAndRestarted()
        {
            var handler = Connect();
            var service = handler.GetServices().First(s => s.serviceName == "ProtectedSites");

            Assert.True(handler.StopService(service));
            Assert.Equal("STOPPED", _server.Service("Inspire", "ProtectedSites.MapServer")["configuredState"]);
            string message;
            Assert.True(handler.StartService(service, out message));
            Assert.Null(message);
            Assert.Equal("STARTED", _server.Service("Inspire", "ProtectedSites.MapServer")["configuredState"]);
            Assert.Equal("Stop: {\"status\":\"success\"} Start: {\"status\":\"success\"}", handler.RestartService(service));

            var unknown = new JsonService { folderName = "Inspire", serviceName = "Missing", type = "MapServer" };
            Assert.False(handler.StartService(unknown, out message));
            Assert.Contains("Missing.MapServer", message);
        }

        [Fact]
        public void SetSOEPropertyAddsTheRegisteredSOEToAService()
        {
            var handler = Connect();
            var service = new JsonService { folderName = "Inspire", serviceName = "ProtectedSites", type = "MapServer" };
            Assert.Equal(@"c:\arcgisserver\directories\arcgissystem\ProtectedSites.msd", handler.GetServiceMsdFilePath(service));

            Assert.Throws<ApplicationException>(() => handler.SetSOEProperty(service, "ConfigDir", @"C:\a4i\config"));

            handler.RegisterExtension(DeploySOE(handler));
            Assert.EndsWith("success", handler.SetSOEProperty(service, "ConfigDir", @"C:\R&D\a4i+config"));

            var extensions = (IEnumerable)_server.Service("Inspire", "ProtectedSites.MapServer")["extensions"];
            var soe = new JsonExtension(extensions.Cast<Dictionary<string, object>>().Single(e => _soeName.Equals(e["typeName"])));
            Assert.True(soe.enabled);
            Assert.Equal(@"C:\R&D\a4i+config", soe.properties["ConfigDir"]);
            soe.enabled = true;
            Assert.True(soe.enabled);
        }

        [Fact]
        public void SiteIsCreatedAndEditable()
        {
            var handler = Connect();
            Assert.Contains("\"status\":\"Ready\"", handler.IsSiteCreated());
            Assert.True(handler.IsSiteEditable());
        }
    }
}
