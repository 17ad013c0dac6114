/*
 * Runs as a Windows service that polls a UPS over a serial port and reports to a desktop app over
 * named pipes. The constructor starts a listener on "TestPipe2" for settings and commands, loads
 * or creates Values.xml, finds the port by WMI caption prefix and enables either the 400 ms poll
 * or the 700 ms poll to match it. A reading of "5" stops the shutdown countdown and a reading of
 * "6" starts it. TimerToShut then counts timeLeft down in 750 ms ticks, and when it runs out it
 * sends the FET command to the UPS and shuts Windows down. Readings and notices go to the app on
 * "TestPipe".
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Xml.Linq;
using System.Threading;
using System.Management;
using System.Media;

namespace ServiceThreads
{
    public class PritadorUPSService : ServiceBase
    {
        string PowerLoss;
        string PowerLossTrim;
        string Payload;
        string PayloadTrim;
        string GetVersion;
        string Timetoshut;
        /// <summary>
        /// Numeric form of ShutdownFet, filled by int.TryParse, which leaves 0 when the text is not
        /// a number.
        /// </summary>
        int shutdownTime;
        decimal StackCap = 0;
        int myTotal = 0;
        int total5 = 1;
        decimal total2 = 0.001476m;
        decimal total3 = 158.84m;
        decimal PFO = 0;
        /// <summary>
        /// Countdown timer used by the poll handlers. Being static, it belongs to the class rather
        /// than to one service instance, and the constructor's SetTimer call replaces it.
        /// </summary>
        private static System.Timers.Timer TimerToShut;
        private const string UpsFolder = @"Pritador\PritadorUPS";
        String comportName;
        public string notConnectedMessage = "";
        public string UPS7000PFO = "";
        /// <summary>
        /// True when the last logged transition was a power loss. It starts true, so the first "5"
        /// reading logs "Power detected", while a "6" at start-up logs nothing and keeps the
        /// starting timeLeft.
        /// </summary>
        bool powerLossLogged = true;
        public string ShutFet = "20";
        public string comPortNumber = "COM21";
        int serialportLenght;
        /// <summary>
        /// One port object serves both UPS kinds. SerialPortfunction configures and opens it, and
        /// the error paths close it.
        /// </summary>
        SerialPort serialPort1 = new SerialPort();
        SerialPort DynicsserialPort1;
        /// <summary>
        /// Countdown ticks left before shutdown. The starting 10 applies only if power is already
        /// lost at start-up, because each logged loss transition reloads it from WindowsShutdown.
        /// </summary>
        int timeLeft = 10;
        int activate = 0;
        System.Windows.Forms.Timer timer1 = new System.Windows.Forms.Timer();
        public delegate void DelegateMessage(String NewMessage);
        System.Timers.Timer readSerialPort = new System.Timers.Timer();
        System.Timers.Timer OldUPSreadSerialPort = new System.Timers.Timer();
        System.Timers.Timer readPipes = new System.Timers.Timer();
        public string WinShut = "30";
        /// <summary>
        /// Values.xml overwrites these starting timer texts in the constructor, and each pipe
        /// message overwrites them again.
        /// </summary>
        private string ShutdownFet = "20";
        private string WindowsShutdown = "30";
        /// <summary>
        /// Set to 1 once the version request has been written, so reopening the port for the newer
        /// UPS does not ask again.
        /// </summary>
        int GetVersionactivate = 0;
        int sendVersionPipe = 0;
        string stackTrim;
        string username;
        private string pfoTrim = "5";
        /// <summary>
        /// PFOPower holds the latest one-character power state and Stackdata the rest of the latest
        /// reading. Both become the not-connected notice when a read fails.
        /// </summary>
        private string PFOPower = "5";
        private string PFOLoss = "6";
        private string Stackdata = "3301";
        /// <summary>
        /// Most send sites assign a fresh PipeClient here before sending, while PipesMessageHandler
        /// reuses whichever one is stored.
        /// </summary>
        PipeClient _pipeClient;
        int _ctr;
        PipeServer _pipeServer;
        /// <summary>
        /// Countdown flag. It is set to 1 when a countdown starts or ticks, and dataSend clears it
        /// so that the FET command is written to the UPS once per countdown.
        /// </summary>
        int timershutonce = 0;
        string AppGUIversion;
        string prePFO, prePFO1;
        static int WM_QUERYENDSESSION = 0x0011;
        private IContainer components = null;
        /// <summary>
        /// Initialises the service, starts the pipe listener, creates the data folder,
        /// sets up the timers and opens the serial port.
        /// </summary>
        public PritadorUPSService()
        {
            InitializeComponent();
            _ctr = 1;
            // The pipe listener gets its own background thread, so the constructor carries on and
            // the thread does not keep the process alive on exit.
            Thread Trd = new Thread(pipeServerListen);
            Trd.IsBackground = true;
            AppGUIversion = Application.ProductVersion;
            Trd.Start();
            // The folder must exist before SerialPortfunction saves Values.xml into it, and the
            // 700 ms poll also writes version.txt there.
            if (!System.IO.Directory.Exists(AppDataFolder))
            {
                System.IO.Directory.CreateDirectory(AppDataFolder);
            }
           
            // These calls replace the field-initialised timers with configured ones, so they must
            // run before SerialPortfunction enables them. Otherwise the enabled timers would be
            // the earlier objects, which have no Elapsed handler, and the poll handlers would find
            // TimerToShut unset.
            SetTimer();
            SetReadTimer();
            OLD_UPS_SetReadTimer();
            setPipesTimer();
            // Runs last because it loads the timer settings, opens the port and enables the timers
            // created above.
            SerialPortfunction();
        }
        /// <summary>
        /// Starts the pipe listening server and Returns the message in PipesMessagehandler
        /// </summary>
        public void pipeServerListen()
        {
            // PipeMessage is hooked to PipesMessageHandler before Listen, so the first message
            // received already reaches it.
            _pipeServer = new PipeServer();
            _pipeServer.PipeMessage += new DelegateMessage(this.PipesMessageHandler);
            _pipeServer.Listen("TestPipe2");
        }
        /// <summary>
        /// Sets up the 700ms read timer for the newer UPS
        /// </summary>
        public void SetReadTimer()
        {
            // Each 700 ms tick reads the UPS's reply to the previous request and asks for the next
            // one. AutoReset keeps the timer repeating until it is disabled.
            readSerialPort = new System.Timers.Timer(700);
            readSerialPort.Elapsed += new System.Timers.ElapsedEventHandler(SerilPortTimedRead);
            readSerialPort.AutoReset = true;
        }
        public void OLD_UPS_SetReadTimer()
        {
            // 400 ms poll for the older UPS, which is only read and never sent a request by this
            // tick.
            OldUPSreadSerialPort = new System.Timers.Timer(400);
            OldUPSreadSerialPort.Elapsed += new System.Timers.ElapsedEventHandler(OLD_UPS_SerilPortTimedRead);
            OldUPSreadSerialPort.AutoReset = true;
        }
        /// <summary>
        /// For older UPS without pass through FET to check power loss. It will read data every 400ms
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OLD_UPS_SerilPortTimedRead(object sender, System.Timers.ElapsedEventArgs e)
        {
            _pipeClient = new PipeClient();
            try
            {
                // Takes everything buffered since the last tick. An empty string means nothing
                // arrived, and the tick then does nothing more.
                PowerLoss = serialPort1.ReadExisting();

                if (PowerLoss != null && PowerLoss != "")
                {
                    // The state is split on NUL characters and only the first piece is tested, so
                    // "5\0" and "5\0\0" both count as a "5" reading.
                    string[] data = System.Text.RegularExpressions.Regex.Split(PowerLoss, "\0");
                    if (data[0] == "5" || data[0] == "6")
                    {
                        string trimPFO = data[0];
                        if (trimPFO == "5")
                        {
                            // Power is present, so any running countdown stops. timeLeft keeps its
                            // value until the next logged loss reloads it.
                            TimerToShut.Stop();
                            // Logging of power detected 
                            if (powerLossLogged)
                            {
                                using (EventLog eventLog = new EventLog("Application"))
                                {
                                    eventLog.Source = "UPS-Pritador";
                                    eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Power detected ShutDownFet: " + ShutdownFet, EventLogEntryType.Information, 101, 1);
                                }
                                // powerLossLogged toggles on each transition, so a long run of
                                // identical readings writes only one event log entry.
                                powerLossLogged = false;
                            }
                            _pipeClient.Send(trimPFO, "TestPipe", 500);
                        }
                        else
                        {
                            // Power is lost, so the countdown starts and, on the transition,
                            // timeLeft is reloaded. With WindowsShutdown "5" the countdown runs 5
                            // ticks of 750 ms, about 3.75 s, before shutdown.
                            TimerToShut.Enabled = true;
                            if (!(powerLossLogged))
                            {
                                // A non-numeric WindowsShutdown leaves timeLeft at 0, so the first
                                // tick ends the countdown. timershutonce is set here so that
                                // dataSend still writes in that case.
                                int.TryParse(WindowsShutdown, out timeLeft);
                                timershutonce = 1;
                                using (EventLog eventLog = new EventLog("Application"))
                                {
                                    eventLog.Source = "UPS-Pritador";
                                    eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Power loss detected ShutDownFet: " + ShutdownFet, EventLogEntryType.Information, 101, 1);
                                }
                                powerLossLogged = true;
                            }

                            _pipeClient.Send(trimPFO, "TestPipe", 500);
                        }
                    }
                    else
                    {
                        // Anything other than a bare "5" or "6" goes to the app with a "p" prefix,
                        // so "ab" is sent as "pab".
                        _pipeClient.Send("p"+PowerLoss, "TestPipe", 500);
                    }
                    
                }
                else
                {
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the read or the timer calls are logged, and the timer keeps
                // ticking.
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "UPS-Pritador";
                    eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + "Exception in datareceive: " + ex.ToString(), EventLogEntryType.Information, 101, 1);
                }

            }
        }
        /// <summary>
        /// Set the timer for the pipes every second check
        /// </summary>
        public void setPipesTimer()
        {
            // Resends the last trimmed reading to the app once a second. comportCheck and
            // SerialPortfunction enable it.
            readPipes = new System.Timers.Timer(1000);
            readPipes.Elapsed += new System.Timers.ElapsedEventHandler(readPipesTimer);
            readPipes.AutoReset = true;
        }
        /// <summary>
        /// Set the timer for the time Graceful Shutdown is on wait in seconds
        /// </summary>
        public void SetTimer()
        {
            // In OnTimedEvent, each 750 ms tick lowers timeLeft by one, and the poll handlers
            // start and stop this timer.
            TimerToShut = new System.Timers.Timer(750);
            TimerToShut.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            TimerToShut.AutoReset = true;
        }
        /// <summary>
        /// Unrequired timer no longer used
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timer1_Tick(object sender, EventArgs e)
        {

            // ShutFet is read as two fields: characters 0–1 give the FET time and characters 3–4
            // the Windows time, as in "20,30".
            ShutdownFet = ShutFet.Substring(0, 2);
            int.TryParse(ShutdownFet, out shutdownTime);

            // Only a change to power loss reloads timeLeft and writes the event log entry.
            if (!(powerLossLogged))
            {
                //trim the shutdown fet data
                WindowsShutdown = ShutFet.Substring(3, 2);
                int.TryParse(WindowsShutdown, out timeLeft);
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "UPS-Pritador";
                    eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Power loss detected ShutDownFet: " + ShutdownFet, EventLogEntryType.Information, 101, 1);
                }
                powerLossLogged = true;
            }
        }
        /// <summary>
        /// A repeating portcheck function which uses the ManagementobjectSearcher to return the comPortnumber.
        /// A pipe is sent back to the app with an error message if no comport or USB is connected.
        /// </summary>
        public void comportCheck()
        {
            // Both names start as the "Not connected" sentinel, and portName changes only when a
            // caption matches one of the prefixes below.
            string foundPortName = "Not connected";
            string portName = "Not connected";
            readPipes.Enabled = true;
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort"))
            {
                string[] portnames = SerialPort.GetPortNames();
                // The WMI query lists the serial devices, and only their Caption values are used
                // below.
                var ports = searcher.Get().Cast<ManagementBaseObject>().ToList();
                var tList = (from n in portnames
                             join p in ports on n equals p["DeviceID"].ToString()
                             select n + " - " + p["Caption"]).ToList();

                var lstCaptions = ports.Select(p => p["Caption"]).ToList();

                // Captions are tested in list order against each prefix, so when several match,
                // the last one wins.
                foreach (string s in lstCaptions)
                {
                    if (s.Substring(0, 8) == "Pritador")
                    {
                        comportName = (s.Substring(0, 8));
                        // comPortNumber keeps the caption tail with its closing character; only
                        // foundPortName and portName have that character removed.
                        comPortNumber = (s.Substring(14));
                        foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                        portName = foundPortName;

                    }

                    if (s.Substring(0, 6) == "7000Dy")
                    {
                        comportName = (s.Substring(0, 6));
                        comPortNumber = (s.Substring(16));
                        foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                        portName = foundPortName;
                    }
                    if (s.Substring(0, 3) == "USB")
                    {
                        comportName = (s.Substring(0, 3));
                        // Here every USB caption takes the port name from offset 17. For example,
                        // a 22-character caption ending "(COM3)" gives "COM3)", and dropping the
                        // last character leaves "COM3".
                        comPortNumber = (s.Substring(17));
                        foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                        portName = foundPortName;
                    }
                    if (s.Substring(0, 7) == "Silicon")
                    {
                        comportName = (s.Substring(0, 7));
                        comPortNumber = (s.Substring(40));
                        foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                        portName = foundPortName;
                    }
                }
            }
            // The notice goes to the app when no caption matched.
            if (portName == "Not connected")
            {
                // No caption matched, so the app gets the notice and the state fields show it too.
                _pipeClient = new PipeClient();
                notConnectedMessage = "UPS USB not connected";
                _pipeClient.Send(notConnectedMessage, "TestPipe", 500);

                PFOPower = "UPS USB not connected";
                Stackdata = "UPS USB not connected";
            }

        }
        /// <summary>
        /// Returns the path of the saved values.xml shutdown time
        /// </summary>
        public static string AppDataFolder
        {
            get
            {
                // CommonApplicationData is the machine-wide data folder rather than a per-user
                // one, so the path does not depend on the account the service runs under.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), UpsFolder);
            }
        }
        /// <summary>
        /// Finds the comport and connects after finding the port name and number. Also checks if the values.xml is present and if not then creates it and starts the timer
        /// to read data from the serial com port.
        /// </summary>
        public void SerialPortfunction()
        {

            // Only portName decides whether the port is opened; it stays "Not connected" unless a
            // caption matches.
            string foundPortName = "COM21";
            string portName = "Not connected";
            readPipes.Enabled = true;
            #region Saved Values
            // A missing Values.xml is created with WindowsTimer "5" and FETTimer "30", and the
            // same values go into the fields.
            if (!(System.IO.File.Exists(AppDataFolder + "\\Values.xml")))
            {
                XDocument newcurrent = new XDocument(
                new XElement("users",
                new XElement("user",
                         new XAttribute("WindowsTimer", "5"),
                         new XAttribute("FETTimer", "30"))));
                newcurrent.Save(AppDataFolder + "\\Values.xml");
                WindowsShutdown = "5";
                ShutdownFet = "30";

            }
            else
            {
                XDocument doc2 = XDocument.Load(AppDataFolder + "\\Values.xml");
                // When the file holds several user elements, the last one's attributes win.
                foreach (var name in doc2.Root.Elements("user"))
                {
                    WindowsShutdown = name.Attribute("WindowsTimer").Value;
                    ShutdownFet = name.Attribute("FETTimer").Value;
                }
            }
            #endregion
            
            try
            {
                // Any exception in the scan, such as a caption shorter than a tested prefix, is
                // logged and closes the port. portName keeps whatever an earlier caption set.
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort"))
                {
                    string[] portnames = SerialPort.GetPortNames();
                    var ports = searcher.Get().Cast<ManagementBaseObject>().ToList();
                    var tList = (from n in portnames
                                 join p in ports on n equals p["DeviceID"].ToString()
                                 select n + " - " + p["Caption"]).ToList();

                   var lstCaptions = ports.Select(p => p["Caption"]).ToList();

                    foreach (string s in lstCaptions)
                    {
                        if (s.Substring(0, 8) == "Pritador")
                        {
                            comportName = (s.Substring(0, 8));
                            comPortNumber = (s.Substring(14));
                            foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                            portName = foundPortName;

                        }

                        if (s.Substring(0, 6) == "7000Dy")
                        {
                            comportName = (s.Substring(0, 6));
                            comPortNumber = (s.Substring(16));
                            foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                            portName = foundPortName;
                        }
                        if (s.Substring(0, 3) == "USB")
                        {
                            // Captions of 22 or 23 characters take the name from offset 17, and
                            // those of 24 or 25 from offset 19. Other lengths leave the port
                            // unset. For example, a 24-character caption ending "(COM3)" yields
                            // "COM3)" at offset 19, then "COM3".
                            int x = s.Length;
                            if (x == 23)
                            {
                                comportName = (s.Substring(0, 3));
                                comPortNumber = (s.Substring(17));
                                foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                                portName = foundPortName;
                            }
                            if (x == 22)
                            {
                                comportName = (s.Substring(0, 3));
                                comPortNumber = (s.Substring(17));
                                foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                                portName = foundPortName;
                            }
                            if (x == 24)
                            {
                                comportName = (s.Substring(0, 3));
                                comPortNumber = (s.Substring(19));
                                foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                                portName = foundPortName;
                            }
                            if (x == 25)
                            {
                                comportName = (s.Substring(0, 3));
                                comPortNumber = (s.Substring(19));
                                foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                                portName = foundPortName;
                            }
                        }
                        if (s.Substring(0, 7) == "Silicon")
                        {
                            comportName = (s.Substring(0, 7));
                            comPortNumber = (s.Substring(40));
                            foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                            portName = foundPortName;
                        }
                    }

                }
            }
            catch(Exception ex)
            {
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "UPS-Pritador";
                    eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Error in Comport/comportname/comportnumber: " + portName + "  " + comportName + " " + ex.ToString() + " " + comPortNumber + ex, EventLogEntryType.Information, 101, 1);
                }
                serialPort1.Close();
            }
            try
            {
                // A found port is opened for one of two protocols, chosen by the stored caption
                // prefix.
                if (portName != "Not connected")
                {
                    // The older UPS is only read, every 400 ms. ReadTimeout is set after Open and
                    // applies to the reads that follow.
                    if (comportName == "Pritador" || comportName == "USB") //old UPS
                    {
                        serialPort1.PortName = portName;
                        serialPort1.BaudRate = 9600;
                        serialPort1.Parity = Parity.None;
                        serialPort1.StopBits = StopBits.One;
                        serialPort1.Handshake = Handshake.None;
                        serialPort1.Open();
                        serialPort1.ReadTimeout = 200;
                        OldUPSreadSerialPort.Enabled = true;
                        
                    }
                    if (comportName == "Silicon" || comportName == "7000Dy") //NEW UPS
                    {
                        // SerialPort refuses a new PortName while the port is open, so an open
                        // port is closed first.
                        if (serialPort1.IsOpen)
                        {
                            serialPort1.Close();
                        }
                        serialPort1.PortName = portName;
                        serialPort1.BaudRate = 9600;
                        serialPort1.Parity = Parity.None;
                        serialPort1.StopBits = StopBits.One;
                        serialPort1.Handshake = Handshake.None;
                        serialPort1.Open();
                        serialPort1.ReadTimeout = 200;
                        // The version request goes out only on the first open. Its reply is
                        // collected by a later poll tick, whose version branch saves it to
                        // version.txt.
                        if (GetVersionactivate == 0)
                        {
                            byte[] serialVersion = new byte[] { 0x64, 0x79, 0x6E, 0x69, 0x63, 0x73, 0x31, 0x76 }; //pritador1v
                            serialPort1.Write("pritador1v" + "\r\n");
                            GetVersionactivate = 1;
                        }
                        // Starts the 700 ms poll, which also asks for each next reading.
                        readSerialPort.Enabled = true;
                    }
                }
                else
                {
                    // Without a port, the app is told at once. The 700 ms poll is still enabled,
                    // so each tick fails on the closed port and resends the notice.
                    _pipeClient = new PipeClient();
                    notConnectedMessage = "UPS USB not connected";
                    _pipeClient.Send(notConnectedMessage, "TestPipe", 500);

                    PFOPower = "UPS USB not connected";
                    Stackdata = "UPS USB not connected";
                   readSerialPort.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // Open failures, for example a port already in use, are logged with the port name,
                // and the port is closed.
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "UPS-Pritador";
                    eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Error in Comport/comportname/comportnumber: " + portName +  "  " + ex.ToString() +" "+ comPortNumber +ex, EventLogEntryType.Information, 101, 1);
                }
                serialPort1.Close();

            }
        }
        /// <summary>
        /// Reads the data from the older Usb UPS connected via port to confirm whether AC power loss has occured.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Besides sending each reading to the pipe, this handler appends it to a text file at
            // a fixed path. Unlike the timed reads, it neither starts nor stops TimerToShut, so a
            // loss here only reloads timeLeft.
            String path = @"C:\upsold.txt";
            try
            {
                PowerLoss = serialPort1.ReadExisting();
                if (PowerLoss != null && PowerLoss != "")
                {
                    // Same NUL split as the 400 ms poll: only the first piece decides the state.
                    string [] data = System.Text.RegularExpressions.Regex.Split(PowerLoss, "\0");
                    if (data[0] == "5" || data[0] == "6")
                        {
                        string trimPFO = data[0];
                        if (trimPFO == "5")
                        {
                            
                            // Logging of power detected 
                            if (powerLossLogged)
                            {
                                using (EventLog eventLog = new EventLog("Application"))
                                {
                                    eventLog.Source = "UPS-Pritador";
                                    eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Power detected ShutDownFet: " + ShutdownFet, EventLogEntryType.Information, 101, 1);
                                }
                                powerLossLogged = false;
                            }
                            _pipeClient.Send(trimPFO, "TestPipe", 500);
                            System.IO.File.AppendAllText(path, "PowerLoss Trim: " + trimPFO + System.Environment.NewLine);

                        }
                        else
                        {
                            if (!(powerLossLogged))
                            {
                                int.TryParse(WindowsShutdown, out timeLeft);
                                using (EventLog eventLog = new EventLog("Application"))
                                {
                                    eventLog.Source = "UPS-Pritador";
                                    eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Power loss detected ShutDownFet: " + ShutdownFet, EventLogEntryType.Information, 101, 1);
                                }
                                powerLossLogged = true;
                            }

                            _pipeClient.Send(trimPFO, "TestPipe", 500);
                        }
                        System.IO.File.AppendAllText(path, "PowerLoss Trim: " + trimPFO + System.Environment.NewLine);
                    }
                    else
                    {
                        // Other data goes to the app prefixed with "p" and is written to the file
                        // unchanged.
                        _pipeClient.Send("p" + PowerLoss, "TestPipe", 500);
                        System.IO.File.AppendAllText(path, "PowerLoss Trim: " + PowerLoss + System.Environment.NewLine);
                    }
                    
                }
                else
                {
                }

            }
            catch(NullReferenceException)
            {
            }
        }

        /// <summary>
        /// DataReceive function from the Silicon USB UPS
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void serialPort1_DataReceived_UPS7000(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads a whole line and trims it, so only an exact "5" or "6" line counts as a state.
            String path = @"C:\ups1.txt";
            try
            {

                PowerLoss = serialPort1.ReadLine().Trim('\r', '\n'); //Read in the fetpower state, ac power status (5) ,ac power loss (6)
                PowerLossTrim = PowerLoss.TrimEnd('\r', '\n');
                System.IO.File.AppendAllText(path, "PowerLoss Trim: " + PowerLossTrim + System.Environment.NewLine);
                _pipeClient = new PipeClient();
                if (PowerLossTrim == "5" || PowerLossTrim == "6")
                {
                    if (PowerLossTrim == "5")
                    {
                        TimerToShut.Stop();

                        // Logging of power detected 
                        if (powerLossLogged)
                        {
                            using (EventLog eventLog = new EventLog("Application"))
                            {
                                eventLog.Source = "UPS-Pritador";
                                eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Power detected ShutDownFet: " + ShutdownFet, EventLogEntryType.Information, 101, 1);
                            }
                            powerLossLogged = false;
                        }
                        _pipeClient.Send(PowerLossTrim, "TestPipe", 500);


                    }
                    else
                    {
                        TimerToShut.Enabled = true;
                        if (!(powerLossLogged))
                        {
                            int.TryParse(WindowsShutdown, out timeLeft);
                            using (EventLog eventLog = new EventLog("Application"))
                            {
                                eventLog.Source = "UPS-Pritador";
                                eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Power loss detected ShutDownFet: " + ShutdownFet, EventLogEntryType.Information, 101, 1);
                            }
                            powerLossLogged = true;
                        }

                        _pipeClient.Send(PowerLossTrim, "TestPipe", 500);
                    }
                }
                else
                {
                    // Any other line goes to the app as it is, without the "p" prefix that the
                    // NUL-split readers add.
                    _pipeClient.Send(PowerLossTrim, "TestPipe", 500);
                }
            }
            catch (Exception erx)
            {
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "UPS-Pritador";
                    eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Error in SerialPort Datareceive: " + PowerLossTrim + erx, EventLogEntryType.Information, 101, 1);
                }


                // A failed read, such as a ReadLine timeout after the 200 ms ReadTimeout, is
                // logged and closes the port.
                serialPort1.Close();
            }
        }
        /// <summary>
        /// Reads the data from the newer 7000PFO UPS. Includes all charger values, stackcapacity, (amps), no power in timer etc.
        /// Triggered every 700ms to read data from USB.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SerilPortTimedRead(object sender, System.Timers.ElapsedEventArgs e)
        {
            // version.txt sits in the shared data folder and is overwritten with the UPS version
            // followed by the app's ProductVersion.
            String versionfile = AppDataFolder+"\\version.txt";
            try
            {
                // The first character is the power state and the rest is stack data. For example
                // "5V1.2" gives PFOPower "5" and Stackdata "V1.2". An empty read makes Substring
                // throw, and the catch reports the UPS as not connected. Under Mono, ReadExisting
                // on an empty port waits ReadTimeout and throws, where .NET returns "": a tick with
                // nothing arrived reads "" as on Windows.
                PowerLoss = (serialPort1.BytesToRead > 0 ? serialPort1.ReadExisting() : "").Trim('\r', '\n');
                PowerLossTrim = PowerLoss.TrimEnd('\r', '\n');
                // Asks for the next reading before the parse, so that a tick that finds no reply
                // still asks again. The reply is read on the next tick, 700 ms later.
                serialPort1.Write("pritador1c" + "\r\n");
                // The Replace calls remove line breaks left inside the reading, since Trim only
                // removes them at the ends.
                prePFO = PowerLossTrim.Substring(0, 1);
                prePFO1 = prePFO.Replace("\n", "").Replace("\r", "");
                Payload = PowerLossTrim.Substring(1);
                PayloadTrim = Payload.Replace("\n", "").Replace("\r", "");
                Stackdata = PayloadTrim;
                PFOPower = prePFO1;
                _pipeClient = new PipeClient();
                // A payload starting with "V" or "e" is taken as the version reply and saved. The
                // power-state and stack branches below still run on the same reading.
                if (PayloadTrim.StartsWith("V") || PayloadTrim.StartsWith("e"))
                {
                    GetVersion = PayloadTrim;
                    if (!File.Exists(versionfile))
                    {
                        File.Create(versionfile).Dispose();
                        File.WriteAllText(versionfile, GetVersion + " "+AppGUIversion + Environment.NewLine);
                    }
                    else if (File.Exists(versionfile))
                    {
                        File.WriteAllText(versionfile, GetVersion + " " + AppGUIversion + Environment.NewLine);
                    }
                }
                // These branches match the 400 ms poll's handling, so only a first character of
                // "5" or "6" changes the countdown.
                if (PFOPower == "5" || PFOPower == "6")
                {
                    if (PFOPower == "5")
                    {
                        TimerToShut.Stop();
                        // Logging of power detected 
                        if (powerLossLogged)
                        {
                            using (EventLog eventLog = new EventLog("Application"))
                            {
                                eventLog.Source = "UPS-Pritador";
                                eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Power detected ShutDownFet: " + ShutdownFet, EventLogEntryType.Information, 101, 1);
                            }
                            powerLossLogged = false;
                        }
                        _pipeClient.Send(PFOPower, "TestPipe", 500);
                    }
                    else
                    {
                        TimerToShut.Enabled = true;
                        if (!(powerLossLogged))
                        {
                            // On the loss transition, timeLeft is reloaded and timershutonce is
                            // set, so the FET command is sent when the countdown ends.
                            int.TryParse(WindowsShutdown, out timeLeft);
                            timershutonce = 1;
                            using (EventLog eventLog = new EventLog("Application"))
                            {
                                eventLog.Source = "UPS-Pritador";
                                eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Power loss detected ShutDownFet: " + ShutdownFet, EventLogEntryType.Information, 101, 1);
                            }
                            powerLossLogged = true;
                        }
                        _pipeClient.Send(PFOPower, "TestPipe", 500);
                    }
                }
                // Payloads of one or two characters are not forwarded, so a bare "5" reading sends
                // only the state.
                if (Stackdata.Length > 2)
                {
                    // When the payload ends in "\n6" (tested before its line breaks were removed),
                    // only its first 3 characters are kept, and both sends below carry that value.
                    if (Payload.EndsWith("\n6"))
                    {
                        Stackdata = Stackdata.Substring(0, 3);
                        _pipeClient.Send(Stackdata, "TestPipe", 500);
                    }
                    _pipeClient.Send(Stackdata, "TestPipe", 500);
                }
                  
            }
            catch (Exception)
            {
                // Any failure, including an empty read or a closed port, replaces the state fields
                // with the not-connected notice and sends it.
                _pipeClient = new PipeClient();
                notConnectedMessage = "UPS USB not connected";
                _pipeClient.Send(notConnectedMessage, "TestPipe", 500);

                PFOPower = "UPS USB not connected";
                Stackdata = "UPS USB not connected";
            }
        }
        /// <summary>
        /// Sends the last trimmed power reading to the app through the pipe
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void readPipesTimer(object sender, System.Timers.ElapsedEventArgs e)
        {
            // PowerLossTrim is set only by the 700 ms poll and the line-based handler. Before the
            // first reading it is null, and Send's own catch absorbs the resulting encoding error.
            _pipeClient = new PipeClient();
            _pipeClient.Send(PowerLossTrim, "TestPipe", 500);
        }
        /// <summary>
        /// Reads one whole message from a client pipe stream that the caller owns and has
        /// connected; the stream is left open.
        /// </summary>
        public static string ProcessSingleReceivedMessage(NamedPipeClientStream namedPipeClient)
        {
            StringBuilder messageBuilder = new StringBuilder();
            string messageChunk = string.Empty;
            // Reads 5-byte chunks until the message is complete, which needs a pipe in message
            // mode. Each chunk is decoded up to the bytes read.
            byte[] messageBuffer = new byte[5];

            do
            {
                // Only the bytes actually read are decoded. For example, an 8-byte message takes
                // two reads of 5 and 3 bytes, and IsMessageComplete turns true after the second.
                int read = namedPipeClient.Read(messageBuffer, 0, messageBuffer.Length);
                messageChunk = Encoding.UTF8.GetString(messageBuffer, 0, read);
                messageBuilder.Append(messageChunk);
                messageBuffer = new byte[messageBuffer.Length];
            }
            while (!namedPipeClient.IsMessageComplete);

            return messageBuilder.ToString();
        }
        /// <summary>
        /// Message received from APP via pipe for the shutdown timings
        /// </summary>
        /// <param name="message"></param>
        private void PipesMessageHandler(string message)
        {
            
            // Messages use fixed positions: "20,30,s" gives ShutdownFet "20", WindowsShutdown "30"
            // and command "s", and characters 2 and 5 are skipped.
            string command = "yy";
            try
            {
                // A message shorter than 7 characters throws at the first Substring it runs past,
                // and the catch skips the rest. So "20" still updates ShutdownFet but leaves
                // WindowsShutdown unchanged and runs no command.
                ShutdownFet = message.Substring(0, 2);
                int.TryParse(ShutdownFet, out shutdownTime);
                // A new WindowsShutdown takes effect only at the next loss transition, when
                // timeLeft is reloaded from it.
                WindowsShutdown = message.Substring(3, 2);
                command = message.Substring(6, 1);
                // Commands other than "s", "c" and "v" only update the two timer values.
                switch (command)
                {
                    case "s":
                        // With polling off, no tick consumes the reply that ReadLine waits for.
                        // Polling stays off until a "c" message arrives.
                        readSerialPort.Enabled = false;
                        // Drops the poll's unread reply, then waits up to ReadTimeout for the
                        // UPS's answer line.
                        serialPort1.DiscardInBuffer();
                        byte[] bRead = new Byte[] { 0x20 };
                        serialPort1.Write(bRead, 0, bRead.Length);
                        // ReadLine waits up to the 200 ms ReadTimeout. A timeout throws, and the
                        // catch ends the command with nothing sent.
                        String getDateTime = serialPort1.ReadLine().Trim('\r', '\n');
                        _pipeClient.Send(getDateTime, "TestPipe", 500);
                        break;
                    case "c":
                        // Resumes the 700 ms polling after an "s" or "v" command, asking for the
                        // reading that its next tick reads.
                        readSerialPort.Enabled = true;
                        serialPort1.Write("pritador1c" + "\r\n");
                        break;
                    case "v":
                        readSerialPort.Enabled = false;
                        serialPort1.DiscardInBuffer();
                        // Same request-and-reply exchange as "s", with a different byte sent.
                        byte[] bRead5 = new Byte[] { 0x76 };
                        serialPort1.Write(bRead5, 0, bRead5.Length);
                        String version = serialPort1.ReadLine().Trim('\r', '\n');
                        _pipeClient.Send(version, "TestPipe", 500);
                        break;
               }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///  For older UPS communication: Once the gracefulShutdown timer expires, the datasend function is called with the FET timeout value and the shutdown and restart functions are called. 
        ///  All logged in the event viewer applicationlog.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTimedEvent(object sender, System.Timers.ElapsedEventArgs e)
        {

            // timeLeft counts ticks, not seconds, and each decrement takes 750 ms.
            if (timeLeft > 1)
            {
                timeLeft--;
                // Marks a countdown under way, as does its start, so that one of 1 or less still
                // sends. dataSend writes to the UPS only while this flag is set.
                timershutonce = 1;
            }
            else
            {
                // Stopping first keeps any further tick from repeating the shutdown steps.
                TimerToShut.Stop();
                // The FET time is appended to the command, so "pritador1p" with "20" gives
                // "pritador1p20", written without a line ending.
                dataSend("pritador1p" + ShutdownFet);
                // Asks Windows to shut down after one second; the log entry and the service stop
                // below follow the request.
                shutdown(1);
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "UPS-Pritador";
                    eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Graceful shutdown Initiated ", EventLogEntryType.Information, 101, 1);
                }
                // Stops the service named "Service1" if it is running, then blocks until it
                // reports Stopped, since WaitForStatus is given no timeout.
                ServiceController controller = new ServiceController("Service1");
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
        }
        /// <summary>
        /// Calls a Windows CMD shutdown!.
        /// </summary>
        /// <param name="time"></param>
        private void shutdown(int time)
        {
            // Runs the shutdown tool with /s to shut down and /t for the delay in seconds, so
            // shutdown(1) runs "shutdown /s /t 1".
            System.Diagnostics.Process.Start("shutdown", "/s /t " + time);
        }
        /// <summary>
        /// Sends the given command (the fetshut value) to the UPS once after the countdown has run
        /// </summary>
        private void dataSend(string DatatoSend)
        {
            // A null command is only logged, and nothing is written to the UPS.
            if (DatatoSend != null)
            {
                // Without a started countdown the flag is 0 and the write is skipped. Clearing the
                // flag first means a second call writes nothing.
                if (timershutonce == 1)
                {
                    timershutonce = 0;
                    serialPort1.Write(DatatoSend);
                }
            }
            else
            {
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "UPS-Pritador";
                    eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " No Data to send to UPS " , EventLogEntryType.Information, 101, 1);
                }
            }
        }
        /// <summary>
        /// Start point of the sevice
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
        }
        /// <summary>
        /// Detaches from the pipe server when the service stops.
        /// </summary>
        protected override void OnStop()
        {
            _pipeClient = null;
            // A new delegate for the same method and target compares equal, so this removes the
            // handler added in pipeServerListen.
            _pipeServer.PipeMessage -= new DelegateMessage(this.PipesMessageHandler);
            _pipeServer = null;

        }
        /// <summary>
        ///override of the the dispose.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // components stays null, since InitializeComponent assigns nothing to it, so only the
            // base class is disposed.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region winSERVICE
        /// <summary>
        /// ServiceName is the name under which this service is registered and controlled.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "PritadorUPSThread";
        }
        #endregion

    }
}
