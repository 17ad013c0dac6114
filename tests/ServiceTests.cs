/*
 * Tests the UPS service against simulated serial devices, checking what it writes to the device,
 * the messages it sends to the app, the files it saves and the shutdowns it logs. Each test saves
 * timers through Rig, opens a Device under a port and caption, then starts the service either as a
 * separate run (ServiceRun) or in process (InProcessService), whose Service can be called
 * directly. The using blocks dispose in reverse order, so the service ends before its device does.
 * Rig's messages, timers, lock file and /tmp/shutdown.log persist between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using ServiceThreads;
using UpsDevice;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit never runs test classes of the same collection in parallel, so classes sharing the
    /// "UPS" collection cannot contend for ports or files.
    /// </summary>
    [Collection("UPS")]
    public class ServiceTests
    {
        /// <summary>
        /// The caption decides how the service talks to the device: with this one it asks for a
        /// version (pritador1v) and then polls with pritador1c.
        /// </summary>
        public const string NewUps = "Silicon Labs CP210x USB to UART Bridge (COM3)";
        public const string OldUps = "USB Serial Port (COM4)";
        /// <summary>
        /// The service splits this reply into "5" and " Stack 13.50V Charging ON Output ON", and
        /// resends the whole line as the last reading.
        /// </summary>
        const string Reading = "5 Stack 13.50V Charging ON Output ON";

        [Fact]
        public void StartWritesTheDefaultTimersAndAsksTheNewUpsForItsVersionThenPolls()
        {
            // With no saved timers, starting the service must write the defaults checked below,
            // WindowsTimer 5 and FETTimer 30.
            Rig.SaveTimers(null, null);
            using (var device = new Device("COM3", NewUps))
            using (new ServiceRun())
            {
                // The exact sequence shows the version is asked once, before polling, and that
                // polling repeats.
                Assert.True(device.WaitFor("pritador1v\r\npritador1c\r\npritador1c\r\n"));
                XElement user = XDocument.Load(Rig.ValuesFile).Root.Element("user");
                Assert.Equal("5", user.Attribute("WindowsTimer").Value);
                Assert.Equal("30", user.Attribute("FETTimer").Value);
            }
        }

        [Fact]
        public void NewUpsPollSendsTheStateAndStackDataAndSavesTheVersion()
        {
            // The first value is the countdown before shutdown in seconds, and the second is the
            // value sent with the cut-off command, as the mains-loss test shows.
            Rig.SaveTimers("30", "20");
            string versionFile = PritadorUPSService.AppDataFolder + "\\version.txt";
            // Deleting it first makes the assertion prove this run wrote the file; only the
            // version and a following space are checked.
            File.Delete(versionFile);
            using (new Device("COM3", NewUps))
            using (new ServiceRun())
            {
                Assert.NotNull(Rig.WaitForMessage(m => m == "5"));
                Assert.NotNull(Rig.WaitForMessage(m => m == " Stack 13.50V Charging ON Output ON"));
                Assert.StartsWith(Ups.Version + " ", File.ReadAllText(versionFile));
            }
        }

        [Fact]
        public void NewUpsPollAsksAgainAfterATickThatFindsNoReply()
        {
            Rig.SaveTimers("30", "20");
            using (var device = new Device("COM3", NewUps, answers: false))
            {
                // The first command is pritador1v, so count 2 is the first poll, which gets no
                // reply.
                int asked = 0;
                // Answers every command but the first "pritador1c".
                device.Link.Received += command => { if (++asked != 2) device.Link.Write("5 Stack 13.50V\r\n"); };
                using (new ServiceRun())
                {
                    // Four commands mean a silent tick did not stop the polling.
                    Assert.True(device.WaitFor("pritador1v\r\npritador1c\r\npritador1c\r\npritador1c\r\n"));
                    // Clearing ensures the reading awaited next comes from a poll after the silent
                    // one.
                    Rig.ClearMessages();
                    Assert.NotNull(Rig.WaitForMessage(m => m == " Stack 13.50V"));
                }
            }
        }

        [Fact]
        public void OldUpsPollSendsTheMainsState()
        {
            Rig.SaveTimers("30", "20");
            using (var device = new Device("COM4", OldUps))
            using (new ServiceRun())
            {
                Assert.NotNull(Rig.WaitForMessage(m => m == "5"));
            }
        }

        [Fact]
        public void MainsLossCountsDownWithTheSavedTimersThenCutsOffTheUpsAndShutsWindowsDown()
        {
            Rig.SaveTimers("2", "20");
            DateTime start = DateTime.Now;
            // shutdown.log accumulates across tests, so the count before this run locates the line
            // this run appends.
            int shutdowns = Rig.ShutdownCalls();
            // The id of this idle process goes into the lock file, and the test expects that
            // process to have exited within five seconds once shutdown is under way.
            using (Process otherService = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            using (var device = new Device("COM3", NewUps))
            using (new ServiceRun())
            {
                File.WriteAllText("/tmp/Service1.lock", otherService.Id.ToString());
                Assert.NotNull(Rig.WaitForMessage(m => m == "5"));
                device.Ups.Mains = "6";
                Assert.NotNull(Rig.WaitForMessage(m => m == "6"));
                // With a 2 second countdown the cut-off arrives within 4 seconds, and it carries
                // the saved 20.
                Assert.True(device.WaitFor("pritador1p20", 4000));
                Assert.True(Rig.WaitUntil(() => Rig.ShutdownCalls() > shutdowns));
                // Shutdown runs with /s /t 1.
                Assert.Equal("/s /t 1", File.ReadAllLines("/tmp/shutdown.log")[shutdowns]);
                Assert.True(otherService.WaitForExit(5000));
                var log = Rig.EventLogSince(start);
                Assert.Contains(log, m => m.Contains("Power loss detected ShutDownFet: 20"));
                Assert.Contains(log, m => m.Contains("Graceful shutdown Initiated"));
            }
            // Removed after the run so later tests find no lock file.
            File.Delete("/tmp/Service1.lock");
        }

        [Fact]
        public void AppCommandsSetTheTimesAndPassTheUpsDateAndVersionThenResumeThePoll()
        {
            Rig.SaveTimers("30", "30");
            using (var device = new Device("COM3", NewUps))
            using (new ServiceRun())
            {
                Assert.True(device.WaitFor("pritador1c"));
                // The app command fields are cut-off value, countdown, letter; "s" answers with a
                // yyyy/MM/dd HH:mm:ss stamp.
                Rig.SendCommand("12 02 s");
                Assert.NotNull(Rig.WaitForMessage(m => Regex.IsMatch(m, @"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d$")));
                Rig.SendCommand("12 02 v");
                Assert.NotNull(Rig.WaitForMessage(m => m == Ups.Version));
                Rig.ClearMessages();
                // "c" resumes polling; the messages were cleared so "5" must come from after the
                // resume.
                Rig.SendCommand("12 02 c");
                Assert.NotNull(Rig.WaitForMessage(m => m == "5"));
                device.Ups.Mains = "6";
                // p12 comes from the command's first field, and the 4 second wait only suffices
                // because the command set the countdown to 02 instead of the saved 30.
                Assert.True(device.WaitFor("pritador1p12", 4000));
            }
        }

        [Fact]
        public void TheLastReadingIsSentAgainEverySecond()
        {
            Rig.SaveTimers("30", "20");
            using (new Device("COM3", NewUps))
            using (new ServiceRun())
            {
                Assert.NotNull(Rig.WaitForMessage(m => m == Reading));
                Rig.ClearMessages();
                // 2.6 seconds spans at least two one-second resends.
                Thread.Sleep(2600);
                Assert.True(Rig.Messages().Count(m => m == Reading) >= 2);
            }
        }

        [Fact]
        public void ComportCheckTellsTheAppOnlyWhenNoUpsIsAttached()
        {
            Rig.SaveTimers("30", "20");
            // Not in a using block, because it is disposed midway to act as an unplugged UPS.
            var device = new Device("COM4", OldUps);
            using (var run = new InProcessService())
            {
                Assert.NotNull(Rig.WaitForMessage(m => m == "5"));
                run.Service.comportCheck();
                device.Dispose();
                // While the device was present the earlier check sent nothing.
                Assert.DoesNotContain("UPS USB not connected", Rig.Messages());
                run.Service.comportCheck();
                Assert.NotNull(Rig.WaitForMessage(m => m == "UPS USB not connected"));
            }
        }

        [Fact]
        public void StopUnhooksThePipeHandlerSoLaterCommandsNoLongerReachTheService()
        {
            Rig.SaveTimers("30", "20");
            using (var device = new Device("COM3", NewUps))
            using (var run = new InProcessService())
            {
                Assert.True(device.WaitFor("pritador1c"));
                Rig.SendCommand("20 30 s");
                // Text with a space reaching the device shows the pipe still reached the service
                // before Stop.
                Assert.True(device.WaitFor(" "));
                run.Service.Stop();
                Rig.SendCommand("20 30 v");
                Thread.Sleep(1000);
                // Apart from the startup pritador1v, no "v" may reach the device, so the v command
                // after Stop was dropped.
                Assert.DoesNotContain("v", device.Got.Replace("pritador1v", ""));
            }
        }

        [Fact]
        public void UpsUsbNotConnectedGoesToTheAppWhenNoUpsIsFoundAndWhenTheUpsStopsAnswering()
        {
            Rig.SaveTimers("30", "20");
            using (new ServiceRun())
            {
                Assert.NotNull(Rig.WaitForMessage(m => m == "UPS USB not connected"));
                Rig.ClearMessages();
                // A second wait after clearing shows the message repeats while no UPS is found.
                Assert.NotNull(Rig.WaitForMessage(m => m == "UPS USB not connected"));
            }
            // Disposed at the end of the block's middle step to make the UPS stop answering.
            var device = new Device("COM3", NewUps);
            using (new ServiceRun())
            {
                Assert.NotNull(Rig.WaitForMessage(m => m == "5"));
                Assert.DoesNotContain("UPS USB not connected", Rig.Messages());
                device.Dispose();
                Assert.NotNull(Rig.WaitForMessage(m => m == "UPS USB not connected"));
            }
        }

        [Fact]
        public void MainsBackBeforeTheCountdownEndsStopsIt()
        {
            Rig.SaveTimers("4", "20");
            DateTime start = DateTime.Now;
            int shutdowns = Rig.ShutdownCalls();
            using (var device = new Device("COM4", OldUps))
            using (new ServiceRun())
            {
                Assert.NotNull(Rig.WaitForMessage(m => m == "5"));
                device.Ups.Mains = "6";
                Assert.NotNull(Rig.WaitForMessage(m => m == "6"));
                device.Ups.Mains = "5";
                // Four seconds matches the saved countdown, so a countdown still running would
                // have fired by now.
                Thread.Sleep(4000);
                Assert.Equal(shutdowns, Rig.ShutdownCalls());
                Assert.DoesNotContain("pritador1p", device.Got);
                Assert.Contains(Rig.EventLogSince(start), m => m.Contains("Power detected"));
            }
        }

        [Fact]
        public void PritadorCaptionOpensAnOldUpsWhoseReadingsAreTestedUpToTheFirstNul()
        {
            Rig.SaveTimers("30", "20");
            using (var device = new Device("COM5", "Pritador UPS (COM5)", answers: false))
            using (new ServiceRun())
            {
                // Gives the service time to open the port before raw data is written.
                Thread.Sleep(1000);
                // The reading is tested only up to the first NUL, leaving "5".
                device.Link.Write("5\0\0");
                Assert.NotNull(Rig.WaitForMessage(m => m == "5"));
                device.Link.Write("42");
                // A reading that is not a mains state arrives with a p before it.
                Assert.NotNull(Rig.WaitForMessage(m => m == "p42"));
            }
        }

        [Fact]
        public void ACommandShorterThanItsLayoutChangesOnlyTheFieldsBeforeIt()
        {
            Rig.SaveTimers("2", "20");
            int shutdowns = Rig.ShutdownCalls();
            using (var device = new Device("COM3", NewUps))
            using (new ServiceRun())
            {
                Assert.NotNull(Rig.WaitForMessage(m => m == "5"));
                // With only one field, only the cut-off value changes to 15 while the saved 2
                // second countdown stays.
                Rig.SendCommand("15 9");
                Thread.Sleep(500);
                device.Ups.Mains = "6";
                // p15 shows the new cut-off value, and arriving within 4 seconds shows the
                // countdown kept its saved 2.
                Assert.True(device.WaitFor("pritador1p15", 4000));
                Assert.True(Rig.WaitUntil(() => Rig.ShutdownCalls() > shutdowns));
            }
        }
    }
}
