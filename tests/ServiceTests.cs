using System.Xml.Linq;
using Xunit;

namespace Tests
{
    [Collection("UPS")]
    public class ServiceTests
    {
        public const string NewUps = "Silicon Labs CP210x USB to UART Bridge (COM3)";

        [Fact]
        public void S1_StartWritesTheDefaultTimersAndAsksTheNewUpsForItsVersionThenPolls()
        {
            Rig.SaveTimers(null, null);
            using (var device = new Device("COM3", NewUps))
            using (new ServiceRun())
            {
                Assert.True(device.WaitFor("pritador1v\r\npritador1c\r\npritador1c\r\n"));
                XElement user = XDocument.Load(Rig.ValuesFile).Root.Element("user");
                Assert.Equal("5", user.Attribute("WindowsTimer").Value);
                Assert.Equal("30", user.Attribute("FETTimer").Value);
            }
        }
    }
}
