using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;
using System.ServiceProcess;
using System.Management;

namespace NamedPipeClientSideWinform
{
    public partial class EngMenuForm : Form
    {

        public EngMenuForm()
        {
             
            //INITIALIZES THE CONTROLLER
            sc.ServiceName = "PritadorUPSThread";
            //STOP THE SERVICE IF RUNNING
            if (sc.Status == ServiceControllerStatus.Running)
            {
                // WaitForStatus has no timeout, so the form is not built until the service reports
                // Stopped, and it waits for as long as that takes.
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped);
            }
            //REFRESH THE STATUS TO PERFORM THE PROCESS
            sc.Refresh();
                        
            //Self-test timer routine:
            selfTest_Timer.Interval = 5000;
            selfTest_Timer.Tick += new EventHandler(selfTest_Timer_tick);
            // Balancing Timer routine:
            balancing_Timer.Interval = 500;
            balancing_Timer.Tick += new EventHandler(balancing_Timer_tick);

            // With this set, the form gets KeyDown before the focused control does, which
            // EngMenuForm_KeyDown needs to see the key sequence.
            KeyPreview = true;//required to listen to keys pressed.
            
            // This must run before the tooltips and SerialPortfunction, because serialPort1,
            // textBox1 and the buttons are created here. The timers are field initializers, so
            // they can be set up above it.
            InitializeComponent();

            //tool tips for buttons
            ToolTip tool = new ToolTip();
            tool.SetToolTip(selfTest_btn, "This will display the Self Test Results once the Self Test has completed.");
            tool.SetToolTip(balancing_btn, "This button will start the balancing test if the Voltage is below 13.5V.");
            tool.SetToolTip(clear_btn, "This button will clear all the values from the Info box.");
            tool.SetToolTip(get_data_btn, "This button will display The UPS Menu.");
            tool.SetToolTip(capsinfo_btn, "This button will display the UPS Information data.");

            

            output_Off_btn.Visible = false;
            eraseSelfTest_btn.Visible = false;
            // This is called last, so the port and textBox1 already exist when it sets them up or
            // writes the notice text.
            SerialPortfunction();
        }

        private ServiceController sc = new ServiceController();//readys the ServiceController object for system-wide service controller use....

        //creates the two timers, self-test and balancing respectively
        private System.Windows.Forms.Timer selfTest_Timer = new System.Windows.Forms.Timer();
        private System.Windows.Forms.Timer balancing_Timer = new System.Windows.Forms.Timer();
        
        public String comportName;
        public String comPortNumber = "COM21";
        public String PowerLoss;
        public String self_test;
        public String balancing_data;
        public int GetVersionactivate = 0;
        private bool pressedCombo = false;
        private bool pressedCombo2 = false;
        int capsInfoRetries = 0;
        int getDataRetries = 0;


        //balancing timer routine: occurs every 500ms and processes the returned data and sends it to the UI
        private void balancing_Timer_tick(object sender, EventArgs e)
        {
            // Under Mono, ReadExisting on an empty port waits ReadTimeout and throws, where .NET
            // returns "": a tick with nothing arrived reads "" as on Windows.
            balancing_data = serialPort1.BytesToRead > 0 ? serialPort1.ReadExisting() : "";
            int count = 0;

            Cursor.Current = Cursors.WaitCursor;
            if (balancing_data != "")
            {
                 // A lone "." is a progress dot, so it is appended without a line break. Every
                 // other non-empty chunk gets its own line.
                 if(balancing_data == ".")
                 {
                    textBox1.AppendText(balancing_data);
                  }
             
                else
                {
                    textBox1.AppendText(balancing_data);
                    textBox1.AppendText("\r\n");
                }             
              

                // The test ends when a single read chunk holds CRLF followed by PASSED or FAILED,
                // also after progress dots in the same chunk. If that marker is split across
                // reads, the timer keeps running and the button stays disabled.
                if ((balancing_data.Contains("\r\nPASSED"))|| (balancing_data.Contains("\r\nFAILED")))
                {

                    balancing_Timer.Stop();
                    Cursor.Current = Cursors.Default;// update the UI
                    balancing_btn.Enabled = true;
                }
            }
            else
            {
            } 
        }

          


        //self test timer routine: occurs every five seconds to ask for self-test result updates
        private void selfTest_Timer_tick(object sender, EventArgs e)
        {
            // The command is sent again on every 5000 ms tick. The reply is read from what has
            // arrived by now, which may be the answer to an earlier send.
            serialPort1.Write("pritador1s\r\n");// asks for the result again
            self_test = serialPort1.ReadExisting();//reads the result
            Cursor.Current = Cursors.WaitCursor;

            // if result returned is what we want, then it displays the results to the UI
            if (self_test.StartsWith("PASSED") || self_test.StartsWith("FAILED"))
            {                
                textBox1.Text = self_test;//updates UI with current result
                selfTest_Timer.Stop();
                Cursor.Current = Cursors.Default;//updates UI with current result
                selfTest_btn.Enabled = true;                
            }

            // An "N/A" reply ends polling the same way a final result does.
            if (self_test.StartsWith("N/A"))
            {
                textBox1.Text = self_test;//updates UI with current result
                selfTest_Timer.Stop();
                Cursor.Current = Cursors.Default;//updates UI with current result
                selfTest_btn.Enabled = true;
            }

            
        }

        // Get user's UPS com port and set it;
        public void SerialPortfunction()
        {
            
            
            string foundPortName = "COM21";
            string portName = "COM21";
            try
            {//create a management object with query
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort"))
                {//creates the two lists and cast the query results into it. two lists will go together, the COMs and the descriptions
                    string[] portnames = SerialPort.GetPortNames();//creates an array of the com port names
                    var ports = searcher.Get().Cast<ManagementBaseObject>().ToList();//creates a list of the com ports
                    var tList = (from n in portnames
                                 join p in ports on n equals p["DeviceID"].ToString()
                                 select n + " - " + p["Caption"]).ToList();//joins the two lists together and stores it in the temporary list
                    var list = (from p in ports select p["Caption"]).ToList();//stores the descriptions of com ports into its own list
                    //loop: determines which is the UPS' com port, selects it and assigns it to the temporary list
                    foreach (string item in list)
                    {
                       // Checks run from left to right on every caption. Substring throws on a
                       // caption shorter than 8 characters. That stops the whole loop and goes to
                       // the catch, so ports listed after it are not examined.
                       if (item.Substring(0, 8) == "Pritador")
                        {
                            comportName = item.Substring(0, 8);
                            // The remainder after the fixed offset has its last character dropped
                            // to give the port name. For example, a remainder of "COM5)" becomes
                            // "COM5".
                            comPortNumber = item.Substring(14);
                            foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                            // If several captions match, the last one in the list sets the port.
                            portName = foundPortName;
                        }

                        if (item.Substring(0, 6) == "7000Dy")//if new UPS
                        {
                            comportName = item.Substring(0, 6);
                            comPortNumber = item.Substring(16);
                            foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                            portName = foundPortName;
                        }

                        if(item.Substring(0, 3) == "USB")
                        {
                            comportName = item.Substring(0, 3);
                            comPortNumber = item.Substring(17);
                            foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                            portName = foundPortName;
                        }

                        if (item.Substring(0, 7) == "Silicon")
                        {
                            comportName = item.Substring(0, 7);
                            comPortNumber = item.Substring(40);
                            foundPortName = comPortNumber.Substring(0, comPortNumber.Length - 1);
                            portName = foundPortName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "UPS-Pritador";
                    // Errors are logged at Information level with event id 101 and category 1. The
                    // entry holds the port and name values as they were when the exception was
                    // thrown.
                    eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff") + " Error in Comport/comportname/comportnumber: " + portName + "  " + comportName + " " + comportName + " " + comPortNumber + ex, EventLogEntryType.Information, 101, 1);
                }

                serialPort1.Close();
            }

            //sees if there is an existing com port and sets it
            try
            {
                if (comPortNumber != null)
                {
                    // The two families use different line settings: 19200 baud with odd parity
                    // here, and 9600 baud with no parity below. If comportName matches neither,
                    // the port is never opened and later writes throw.
                    if (comportName == "Pritador" || comportName == "USB")
                    {
                        if (serialPort1.IsOpen)
                        {
                            serialPort1.Close();
                        }

                        serialPort1.PortName = portName;
                        serialPort1.BaudRate = 19200;
                        serialPort1.Parity = Parity.Odd;
                        serialPort1.StopBits = StopBits.One;
                        serialPort1.Handshake = Handshake.None;
                        serialPort1.Open();
                        // ReadTimeout only affects blocking reads such as ReadLine in TestData.
                        // ReadExisting returns at once with whatever is buffered.
                        serialPort1.ReadTimeout = 200;
                        textBox1.Text = "This is the older version of UPS. This feature is not available in this version.";
                        serialPort1.DataReceived += new SerialDataReceivedEventHandler(serialPort1_DataReceived);

                    }

                    if (comportName == "Silicon" || comportName == "7000Dy")
                    {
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
                    }
                }
                else {  }
            }//if error occurs in the serial port setup, this exception handles it by sending it to the event viewer for debugging
            catch (Exception ex)
            {
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "UPS-Pritador";
                    eventLog.WriteEntry(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.ff")+" Error in Comport/comportname/comportnumber: "+ portName+ "  "+comportName + " " + comPortNumber + ex, EventLogEntryType.Information, 101, 1);

                }

                serialPort1.Close();
            }

        }

        public void TestData()
        {
            byte[] Command = new byte[] { 0x20 };
            serialPort1.Write(Command, 0, Command.Length);
            // ReadLine waits for a newline and throws TimeoutException after 200 ms. The
            // surrounding CR/LF is trimmed before display.
            PowerLoss = serialPort1.ReadLine().Trim('\r', '\n');
            textBox1.Text = PowerLoss;
        }

        private void serialPort1_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
        }

        private void EngMenuForm_Load(object sender, EventArgs e)
        {            
        }

        //clear button: clears all information on the form
        private void clear_btn_Click(object sender, EventArgs e)
        {
            // The timers are stopped before clearing so that a later tick cannot write a test
            // result back into the emptied box.
            selfTest_Timer.Stop();
            balancing_Timer.Stop();
            textBox1.Clear();
        }

        //get data button: gets the ups information and displays it into the info portion of the form
        private void get_data_btn_Click(object sender, EventArgs e)
        {
           
            Cursor.Current = Cursors.WaitCursor;
            // Stopping both polls first keeps their reads from taking bytes meant for this reply.
            selfTest_Timer.Stop();//stops timers if running
            balancing_Timer.Stop();//stops timers if running
            textBox1.Clear();
            serialPort1.Write("pritador1\r\n");              
            // This fixed 2300 ms sleep blocks the UI thread. Everything the unit sends in that
            // window is taken as one reply.
            Thread.Sleep(2300);
            PowerLoss = serialPort1.ReadExisting();
            if (PowerLoss.StartsWith("Invalid"))
            {
                // The first 13 characters of a reply that starts with "Invalid" are dropped.
                // Remove throws if the reply is shorter than that.
                textBox1.Text = PowerLoss.Remove(0, 13);
                Cursor.Current = Cursors.Default;
            }
            else if (getDataRetries <= 1)
            {
                // Any other reply repeats the whole exchange, twice at most as for the caps data,
                // and each retry costs another 2300 ms.
                getDataRetries++;
                get_data_btn_Click(sender, e);
            }
            getDataRetries = 0;

            

        }

        // self test results button: starts the self test and timer routine
        private void selfTest_btn_Click(object sender, EventArgs e)
        {
            selfTest_Timer.Stop();
            balancing_Timer.Stop();
            Cursor.Current = Cursors.WaitCursor;
            textBox1.Clear();
            byte[] Command = new byte[] { 0x64, 0x79, 0x6E, 0x69, 0x63, 0x73, 0x31, 0x20 };
            // The result comes from selfTest_Timer polling. The button stays disabled until
            // PASSED, FAILED or N/A arrives.
            serialPort1.Write("pritador1s\r\n");//sends to the serial port, the command to run the self test
            selfTest_btn.Enabled = false;//deactivates button
            selfTest_Timer.Start();//starts the timer to start receiving udpates
            
        }

        //balancing button: starts the balancing test and balancing routine
        private void balancing_btn_Click(object sender, EventArgs e)
        {
             // Both polls are stopped before a new test starts, so only one timer reads the port
             // at a time.
             selfTest_Timer.Stop();
            balancing_Timer.Stop();
            textBox1.Clear();
            serialPort1.Write("pritador1b\r\n");//sends to the serial port, the command to run the balancing test
            balancing_btn.Enabled = false;//deactivates button
            balancing_Timer.Start();//starts the balancing timer routine
        }

        // capacitor information button
        private void capsinfo_btn_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            selfTest_Timer.Stop();
            balancing_Timer.Stop();
            textBox1.Clear();
            serialPort1.Write("pritador1i\r\n");//sends to the serial port, the command to run the caps info
            Thread.Sleep(2300);
            String CapsInfo = serialPort1.ReadExisting();

            // The first two replies that do not start with "Cap" cause a retry. On the third call
            // a reply starting with "Cap" or CRLF "Cap" is shown, and capsInfoRetries is reset
            // whether or not it matched.
            if (capsInfoRetries <= 1)
            {
                if (CapsInfo.StartsWith("Cap"))
                {
                    textBox1.Text = CapsInfo;
                    Cursor.Current = Cursors.Default;
                }
                else
                {
                    capsInfoRetries++;
                    capsinfo_btn_Click(sender, e);
                }
            }
            else
            {
                if (CapsInfo.StartsWith("Cap") || CapsInfo.StartsWith("\r\nCap"))
                {
                    textBox1.Text = CapsInfo;
                    Cursor.Current = Cursors.Default;
                }
                capsInfoRetries = 0;
            }
        }

        // charging off button
        private void charging_OFF_btn_Click(object sender, EventArgs e)
        {
            serialPort1.Write("pritador11\r\n");
        }

        private void EngMenuForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            selfTest_Timer.Stop();
            balancing_Timer.Stop();
            textBox1.Clear();
            // Closing does not restart the service stopped in the constructor. The user is only
            // told to start it again.
            MessageBox.Show("Please Press the Start UPS Button to turn on the UPS service.");
        }

        //detects the Ctrl Shift J-V-M sequence and enables the toggle buttons
        private void EngMenuForm_KeyDown(object sender, KeyEventArgs e)
        {

            if (e.Control && e.Shift && e.KeyCode == Keys.J)
            {
                // The sequence is Ctrl+Shift+J, then V, then M. Keys pressed in between do not
                // reset the flags, so J, other keys, V, M still unlocks.
                pressedCombo = true;             
                textBox1.Clear();
            }
            else if (e.KeyCode == Keys.V && pressedCombo)
            {
                pressedCombo2 = true;
                pressedCombo = false;
            }
            else if (e.KeyCode == Keys.M && pressedCombo2)
            {
                // Both hidden buttons appear together. Each one hides itself after a single use,
                // so the sequence must be entered again.
                output_Off_btn.Visible = true;
                eraseSelfTest_btn.Visible = true;
                pressedCombo2 = false;
            }
        }

        // toggle output button
        private void output_Off_btn_Click(object sender, EventArgs e)
        {
            serialPort1.Write("pritador1p1\r\n");
            // One press sends a single toggle command, and the button is hidden again straight
            // away.
            output_Off_btn.Visible = false;

        }

        // erase self-test button
        private void eraseSelfTest_btn_Click(object sender, EventArgs e)
        {
            serialPort1.Write("pritador1e\r\n");
            Thread.Sleep(2300);
            String EraseInfo = serialPort1.ReadExisting();
            // The erase reply is shown as read after the fixed wait, with no check of its content.
            textBox1.Text = EraseInfo;
            Cursor.Current = Cursors.Default;
            eraseSelfTest_btn.Visible = false;
        }

       

    }
}
