using System.IO;
using System.Xml;
using Xunit;

namespace SelsaVel.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ConfigFileKeepsSettings()
        {
            string lFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            clsConfig lConfig = new clsConfig(lFile, "Service", Path.GetTempPath());
            XmlDocument lDoc = new XmlDocument();
            lDoc.Load(lFile);
            Assert.Equal("FENRANOR_LUEFTERSTEUERUNG", lDoc.SelectSingleNode("AppSettings").Attributes["ApplicationID"].Value);

            lConfig.SetSetting("Rs232", "Port", "COM3");
            lConfig = new clsConfig(lFile, "SERVICE", Path.GetTempPath());
            Assert.Equal("COM3", lConfig.GetSetting("rs232", "PORT"));
            Assert.Null(lConfig.GetSetting("RS232", "Baud"));
            lConfig.DeleteSetting("RS232", "Port");
            Assert.Null(lConfig.GetSetting("RS232", "Port"));
            File.Delete(lFile);
        }

        [Fact]
        public void BoolSettingReadsOnlyTrue()
        {
            clsDefault.SetRegSetting("Test", "Flag", "true");
            Assert.False(clsDefault.GetRegSetting("Test", "Flag", true));
            clsDefault.SetRegSetting("Test", "Flag", true);
            Assert.True(clsDefault.GetRegSetting("Test", "Flag", false));
            Assert.True(clsDefault.GetRegSetting("Test", "Missing", true));
        }
    }
}
