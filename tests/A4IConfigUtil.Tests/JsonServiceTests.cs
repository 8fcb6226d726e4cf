using ESRI.PS.A4IConfigUtil.AGSAdmin.JsonObjects;
using Xunit;

namespace ESRI.PS.A4IConfigUtil.Tests
{
    public class JsonServiceTests
    {
        [Theory]
        [InlineData("Inspire", "Inspire/ProtectedSites.MapServer")]
        [InlineData("/", "ProtectedSites.MapServer")]
        [InlineData("", "ProtectedSites.MapServer")]
        public void ToStringGivesTheServicePathBelowItsFolder(string folder, string expected)
        {
            var service = new JsonService { folderName = folder, serviceName = "ProtectedSites", type = "MapServer" };
            Assert.Equal(expected, service.ToString());
        }
    }
}
