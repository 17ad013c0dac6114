using System.IO.Ports;
using System.Reflection;
using System.Windows.Forms;
using NamedPipeClientSideWinform;
using Xunit;

namespace Tests
{
    [Collection("UPS")]
    public class EngMenuFormTests
    {
        static T Field<T>(EngMenuForm form, string name)
        {
            return (T)typeof(EngMenuForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        [Fact]
        public void F1_OpenStopsTheServiceThenOpensTheNewUpsPortWithTheHiddenButtonsHidden()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var service = new ServiceRun())
            {
                Assert.True(device.WaitFor("pritador1v"));
                using (var form = new EngMenuForm())
                {
                    Assert.False(service.Running);
                    form.Show();
                    SerialPort port = Field<SerialPort>(form, "serialPort1");
                    Assert.True(port.IsOpen);
                    Assert.Equal("COM3", port.PortName);
                    Assert.Equal(9600, port.BaudRate);
                    Assert.Equal(Parity.None, port.Parity);
                    Assert.False(Field<Button>(form, "output_Off_btn").Visible);
                    Assert.False(Field<Button>(form, "button1").Visible);
                    Assert.True(Field<Button>(form, "selfTest_btn").Visible);
                }
            }
        }
    }
}
