/*
 * Drives EngMenuForm end to end against a Device on a serial link, reading the form's private
 * controls and timers by field name through reflection. Each test creates the Device first, opens
 * the form, then clicks buttons with PerformClick or types keys with xdotool, and checks what the
 * device got and what textBox1 shows. With answers: false no Ups replies, so the test writes the
 * replies itself on device.Link.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using NamedPipeClientSideWinform;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The "UPS" collection shares one Rig, which sets the working folder where ports are linked;
    /// with parallel runs disabled for the assembly, one test at a time holds COM3.
    /// </summary>
    [Collection("UPS")]
    public class EngMenuFormTests
    {
        /// <summary>
        /// A misspelt name makes GetField return null and the call fail with
        /// NullReferenceException; a wrong T fails the cast.
        /// </summary>
        static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        static Button Button(EngMenuForm form, string name)
        {
            return Field<Button>(form, name);
        }

        static string Text(EngMenuForm form)
        {
            return Field<TextBox>(form, "textBox1").Text;
        }

        // Runs the form's message loop, so that its timers tick, until the condition holds.
        static bool Pump(Func<bool> condition, int milliseconds)
        {
            // The deadline counts from the first check, and a condition that already holds returns
            // true at once without pumping.
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds)
                    return false;
                // DoEvents handles queued messages, including Windows Forms Timer ticks, which
                // fire only while this thread's message loop runs.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// The condition never holds, so this always pumps the full time and drops the false
        /// result: a wait during which timers still tick.
        /// </summary>
        static void Pump(int milliseconds)
        {
            Pump(() => false, milliseconds);
        }

        // Keys as the user types them, with xdotool, into the focused text box: the form sees
        // them first through KeyPreview.
        static void Keys(EngMenuForm form, string keys)
        {
            // Focus goes to the text box first, so once windowfocus --sync has focused the window
            // the keys reach that box.
            Field<TextBox>(form, "textBox1").Focus();
            Process xdotool = Process.Start(new ProcessStartInfo("xdotool", "windowfocus --sync " + form.Handle + " key " + keys) { UseShellExecute = false });
            // Pumping instead of WaitForExit keeps the form handling key messages while xdotool
            // runs; the extra 300 ms lets the last key be handled.
            Pump(() => xdotool.HasExited, 5000);
            Pump(300);
        }

        static EngMenuForm Open()
        {
            var form = new EngMenuForm();
            // Tests check the port right after Open, so the form has opened it by the end of Show
            // and this 300 ms of pumping.
            form.Show();
            Pump(300);
            return form;
        }

        [Fact]
        public void OpenStopsTheServiceThenOpensTheNewUpsPortWithTheHiddenButtonsHidden()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var service = new ServiceRun())
            {
                // The service's version query shows it is running with the port before the form
                // opens; the next lines check that the form stopped it.
                Assert.True(device.WaitFor("pritador1v"));
                using (var form = Open())
                {
                    Assert.False(service.Running);
                    SerialPort port = Field<SerialPort>(form, "serialPort1");
                    Assert.True(port.IsOpen);
                    Assert.Equal("COM3", port.PortName);
                    // Newer UPS settings: 9600 baud, no parity; the older one gets 19200 and odd
                    // parity further down.
                    Assert.Equal(9600, port.BaudRate);
                    Assert.Equal(Parity.None, port.Parity);
                    Assert.False(Button(form, "output_Off_btn").Visible);
                    Assert.False(Button(form, "eraseSelfTest_btn").Visible);
                    Assert.True(Button(form, "selfTest_btn").Visible);
                }
            }
        }

        [Fact]
        public void GetMenuShowsTheMenuAfterTheInvalidPrefix()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var form = Open())
            {
                // The asserts follow PerformClick at once, so the click handler has the reply
                // before it returns.
                Button(form, "get_data_btn").PerformClick();
                Assert.Contains("pritador1\r\n", device.Got);
                // The device answers "Invalid Cmd" before "Menu:", and the box starts at "Menu:",
                // so that prefix is dropped.
                Assert.StartsWith("Menu:\r\n", Text(form));
            }
        }

        [Fact]
        public void GetMenuAsksTwiceMoreAtMostWhenTheReplyIsNotTheMenu()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps, answers: false))
            using (var form = Open())
            {
                int asked = 0;
                // Each chunk received counts as one ask: replies 1 to 5 are "Busy", reply 6 the
                // menu. The first click asks 3 times and leaves the box empty; the second asks 4,
                // 5 and 6, and shows the menu.
                device.Link.Received += command => device.Link.Write(++asked < 6 ? "Busy\r\n" : "Invalid Cmd\r\nMenu:\r\n");
                Button(form, "get_data_btn").PerformClick();
                Assert.Equal(3, asked);
                Assert.Equal("", Text(form));
                Button(form, "get_data_btn").PerformClick();
                Assert.Equal(6, asked);
                Assert.Equal("Menu:\r\n", Text(form));
            }
        }

        [Fact]
        public void SelfTestResultsPollsUntilTheResult()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var form = Open())
            {
                Button(form, "selfTest_btn").PerformClick();
                // The button stays disabled while the self-test poll runs and comes back on with
                // the result.
                Assert.False(Button(form, "selfTest_btn").Enabled);
                Assert.True(Pump(() => Button(form, "selfTest_btn").Enabled, 12000));
                Assert.StartsWith("PASSED", Text(form));
                // The device answers started, then running until 3 s have passed, then PASSED, so
                // at least three commands come before the result.
                Assert.StartsWith("pritador1s\r\npritador1s\r\npritador1s\r\n", device.Got);
            }
        }

        [Fact]
        public void BalancingTestAppendsTheDotsUntilItsResult()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var form = Open())
            {
                Button(form, "balancing_btn").PerformClick();
                Assert.False(Button(form, "balancing_btn").Enabled);
                // Four dots a second apart plus one more second is about 5 s, within the 9 s
                // limit.
                Assert.True(Pump(() => Button(form, "balancing_btn").Enabled, 9000));
                // Compared with what the device sent, the box has one more line break after the
                // first line and one at the end.
                Assert.Equal("Balancing test started\r\n\r\n....\r\nPASSED balancing\r\n\r\n", Text(form));
            }
        }

        [Fact]
        public void GetCapsDataShowsTheCapsData()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var form = Open())
            {
                Button(form, "capsinfo_btn").PerformClick();
                Assert.Equal("pritador1i\r\n", device.Got);
                Assert.StartsWith("Cap1 ", Text(form));
            }
        }

        [Fact]
        public void ToggleChargingSendsItsCommand()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var form = Open())
            {
                Button(form, "charging_OFF_btn").PerformClick();
                Assert.True(device.WaitFor("pritador11\r\n"));
            }
        }

        [Fact]
        public void ClearStopsBothPollsAndEmptiesTheBox()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var form = Open())
            {
                Button(form, "balancing_btn").PerformClick();
                // Waits for the first reply, so Clear is pressed while the balancing poll is
                // running.
                Assert.True(Pump(() => Text(form) != "", 2000));
                Button(form, "clear_btn").PerformClick();
                Assert.Equal("", Text(form));
                Assert.False(Field<System.Windows.Forms.Timer>(form, "balancing_Timer").Enabled);
                Assert.False(Field<System.Windows.Forms.Timer>(form, "selfTest_Timer").Enabled);
            }
        }

        static void Unlock(EngMenuForm form)
        {
            // Three presses, each pumped, in this order; HiddenKeysOutOfOrderShowNothing checks
            // that another order shows nothing.
            Keys(form, "ctrl+shift+j");
            Keys(form, "v");
            Keys(form, "m");
        }

        [Fact]
        public void HiddenKeysShowToggleOutputAndEraseSelfTest()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var form = Open())
            {
                Unlock(form);
                Assert.True(Button(form, "output_Off_btn").Visible);
                Assert.True(Button(form, "eraseSelfTest_btn").Visible);
            }
        }

        [Fact]
        public void ToggleOutputSendsItsCommandAndHidesItself()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var form = Open())
            {
                Unlock(form);
                Button(form, "output_Off_btn").PerformClick();
                Assert.True(device.WaitFor("pritador1p1\r\n"));
                Assert.False(Button(form, "output_Off_btn").Visible);
            }
        }

        [Fact]
        public void EraseSelfTestShowsTheReplyAndHidesItself()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var form = Open())
            {
                Unlock(form);
                Button(form, "eraseSelfTest_btn").PerformClick();
                Assert.Equal("pritador1e\r\n", device.Got);
                Assert.Equal("Self-test result erased\r\n", Text(form));
                Assert.False(Button(form, "eraseSelfTest_btn").Visible);
            }
        }

        [Fact]
        public void CloseStopsBothPollsAndTellsTheUserToStartTheService()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var form = Open())
            {
                // Starting a self-test leaves selfTest_Timer running, so the last assert shows
                // that Close stops it.
                Button(form, "selfTest_btn").PerformClick();
                string told = null;
                // Answers the closing message box, which runs its own message loop.
                var answer = new System.Windows.Forms.Timer { Interval = 200 };
                // This timer ticks inside the box's modal loop; any open form other than the menu
                // is taken as the box, and its private msgbox_text holds the message.
                answer.Tick += (sender, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form);
                    if (box != null)
                    {
                        told = Field<string>(box, "msgbox_text");
                        box.Close();
                    }
                };
                answer.Start();
                // Close returns only once the box is closed, so the answering timer must already
                // run; told stays null if no box appears.
                form.Close();
                answer.Stop();
                Assert.Equal("Please Press the Start UPS Button to turn on the UPS service.", told);
                Assert.False(Field<System.Windows.Forms.Timer>(form, "selfTest_Timer").Enabled);
            }
        }

        [Fact]
        public void TestDataShowsTheUpsDateAndTime()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var form = Open())
            {
                // TestData sends one space; the device answers with its clock as yyyy/MM/dd
                // HH:mm:ss, and the whole box must match one such date and time.
                form.TestData();
                Assert.Equal(" ", device.Got);
                Assert.Matches(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d$", Text(form));
            }
        }

        [Fact]
        public void PritadorCaptionOpensTheOlderUpsWithItsSettingsAndNotice()
        {
            // A caption unlike ServiceTests.NewUps gives the older UPS settings; with answers:
            // false nothing replies.
            using (var device = new Device("COM5", "Pritador UPS (COM5)", answers: false))
            using (var form = Open())
            {
                SerialPort port = Field<SerialPort>(form, "serialPort1");
                Assert.True(port.IsOpen);
                Assert.Equal("COM5", port.PortName);
                Assert.Equal(19200, port.BaudRate);
                Assert.Equal(Parity.Odd, port.Parity);
                Assert.Equal("This is the older version of UPS. This feature is not available in this version.", Text(form));
            }
        }

        [Fact]
        public void GetCapsDataAsksAgainUntilAReplyBeginsCapAndTheThirdTimeAlsoTakesALineBreakFirst()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps, answers: false))
            using (var form = Open())
            {
                int asked = 0;
                // Busy on asks 1 and 2; the third reply begins with a line break before Cap1 and
                // is shown whole.
                device.Link.Received += command => device.Link.Write(++asked < 3 ? "Busy\r\n" : "\r\nCap1 2.25V\r\n");
                Button(form, "capsinfo_btn").PerformClick();
                Assert.Equal(3, asked);
                Assert.Equal("\r\nCap1 2.25V\r\n", Text(form));
            }
        }

        [Fact]
        public void SelfTestNotAvailableEndsThePollingAsAResultDoes()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var form = Open())
            {
                // Mains "6" makes the device answer the first self-test command with N/A.
                device.Ups.Mains = "6";
                Button(form, "selfTest_btn").PerformClick();
                // N/A ends the poll as PASSED does: the button comes back and the timer stops.
                Assert.True(Pump(() => Button(form, "selfTest_btn").Enabled, 7000));
                Assert.StartsWith("N/A", Text(form));
                Assert.False(Field<System.Windows.Forms.Timer>(form, "selfTest_Timer").Enabled);
            }
        }

        [Fact]
        public void BalancingStaysDisabledUntilAChunkHoldsALineBreakAndItsResult()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps, answers: false))
            using (var form = Open())
            {
                // "PASSED" has no line break and "." no result, so the button stays off after
                // each; ".\r\nFAILED" has both and ends the test.
                Button(form, "balancing_btn").PerformClick();
                device.Link.Write("PASSED");
                Pump(700);
                device.Link.Write(".");
                Pump(700);
                Assert.False(Button(form, "balancing_btn").Enabled);
                device.Link.Write(".\r\nFAILED");
                Assert.True(Pump(() => Button(form, "balancing_btn").Enabled, 2000));
                // Against the writes joined, "PASSED..\r\nFAILED", the box adds line breaks after
                // "PASSED" and at the end.
                Assert.Equal("PASSED\r\n..\r\nFAILED\r\n", Text(form));
            }
        }

        [Fact]
        public void HiddenKeysOutOfOrderShowNothing()
        {
            using (var device = new Device("COM3", ServiceTests.NewUps))
            using (var form = Open())
            {
                // ctrl+shift+j comes, but is followed by m then v instead of v then m, so nothing
                // is shown.
                Keys(form, "v m ctrl+shift+j m v");
                Assert.False(Button(form, "output_Off_btn").Visible);
                Assert.False(Button(form, "eraseSelfTest_btn").Visible);
            }
        }
    }
}
