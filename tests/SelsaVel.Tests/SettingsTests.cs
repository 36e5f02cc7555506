/*
 * Tests clsConfig's XML settings file and clsDefault's bool settings. One test creates a new file
 * and reopens it, showing that section, key and service names match without regard to case. It
 * also shows that values and deletions persist. Another test shows that a file with the wrong root
 * or broken XML stays untouched and gives null. A timer closes the message boxes this triggers.
 */
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace SelsaVel.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ConfigFileKeepsSettings()
        {
            // A random name that does not exist yet, so the constructor has to create the file.
            string lFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            clsConfig lConfig = new clsConfig(lFile, "Service", Path.GetTempPath());
            XmlDocument lDoc = new XmlDocument();
            lDoc.Load(lFile);
            Assert.Equal("FENRANOR_LUEFTERSTEUERUNG", lDoc.SelectSingleNode("AppSettings").Attributes["ApplicationID"].Value);

            lConfig.SetSetting("Rs232", "Port", "COM3");
            // Reopening with "SERVICE" after creating the file with "Service" still finds the
            // value.
            lConfig = new clsConfig(lFile, "SERVICE", Path.GetTempPath());
            Assert.Equal("COM3", lConfig.GetSetting("rs232", "PORT"));
            // A key that was never set reads as null.
            Assert.Null(lConfig.GetSetting("RS232", "Baud"));
            lConfig.DeleteSetting("RS232", "Port");
            Assert.Null(new clsConfig(lFile, "SERVICE", Path.GetTempPath()).GetSetting("RS232", "Port"));
            File.Delete(lFile);
        }

        [Fact]
        public void BadConfigFileIsLeftAlone()
        {
            // clsConfig reports a bad file in a message box; close each one as the user would. A box
            // that closes while it is looked at is left to the next tick.
            using (new System.Threading.Timer(delegate
                {
                    try
                    {
                        // BeginInvoke runs Close on each form's own thread, because the timer
                        // callback runs on a pool thread.
                        foreach (Form lForm in Application.OpenForms) lForm.BeginInvoke(new MethodInvoker(lForm.Close));
                    }
                    catch (System.InvalidOperationException) { }
                }, null, 200, 200))
                foreach (string lText in new string[] { "<Settings />", "<AppSettings><SERVICE>" })
                {
                    string lFile = Path.GetTempFileName();
                    File.WriteAllText(lFile, lText);
                    clsConfig lConfig = new clsConfig(lFile, "Service", Path.GetTempPath());
                    lConfig.SetSetting("RS232", "Port", "COM3");
                    Assert.Null(lConfig.GetSetting("RS232", "Port"));
                    Assert.Equal(lText, File.ReadAllText(lFile));
                    File.Delete(lFile);
                }
        }

        [Fact]
        public void BoolSettingReadsOnlyTrue()
        {
            clsDefault.SetRegSetting("Test", "Flag", "true");
            // The string "true" reads as false even though the default is true.
            Assert.False(clsDefault.GetRegSetting("Test", "Flag", true));
            clsDefault.SetRegSetting("Test", "Flag", true);
            Assert.True(clsDefault.GetRegSetting("Test", "Flag", false));
            // A missing key returns the given default.
            Assert.True(clsDefault.GetRegSetting("Test", "Missing", true));
        }
    }
}
