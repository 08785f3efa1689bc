/*
 * Runs as a Windows service with two timer-driven cycles that share one appended log file and one
 * type-level lock. Every minute, RunToExe compares the weekday, hour and minute with config
 * settings and, on a match, runs a batch file and waits for it. Every Process1Interval minutes,
 * CheckGMSBProcess kills all processes with the configured name and starts a fresh hidden copy.
 * OnStart reads the interval and creates both timers; OnPause disposes them and OnContinue
 * recreates them through OnStart.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading; 
using System.IO;
using System.Diagnostics;
using System.Configuration;
using System.Runtime.CompilerServices;

namespace SymeTec
{
    public class SymeTec : ServiceBase
    {
        public SymeTec()
        {
            InitializeComponent();
        } 

        public System.Windows.Forms.Timer timer1;
        private IContainer components;
        /// <summary>
        /// Drives RunToExe every 60 seconds; it is disposed on pause and replaced on continue.
        /// </summary>
        private System.Threading.Timer stateTimer;
        /// <summary>
        /// Drives CheckGMSBProcess every Process1Interval minutes; it is disposed on pause and
        /// replaced on continue.
        /// </summary>
        private System.Threading.Timer StartGMSNB;

        /// <summary>
        /// Entry point: hands a single service instance to the service control manager, and Run
        /// blocks until the service stops.
        /// </summary>
        static void Main()
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;
            ServicesToRun = new System.ServiceProcess.ServiceBase[] { new SymeTec() };
            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// ServiceName must equal the installer's RunExe name, and CanPauseAndContinue is what lets
        /// the pause and continue handlers below be called.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timer1.Enabled = true;
            
            
            this.timer1.Interval = 10000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            this.CanPauseAndContinue = true;
            this.ServiceName = "RunExe";
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnStart(string[] args)
        {
            // Create the TimerCall delegate.
            TimerCallback timerDelegate =
                new TimerCallback(RunToExe);

            TimerCallback timerDelegate2 =
               new TimerCallback(CheckGMSBProcess);

            // Minutes become milliseconds, e.g. 5 gives 300000; a missing key converts to 0, which
            // makes the second timer fire once only. The product is computed in int before
            // widening to long, so keep the setting at or below 35791.
            long period = Convert.ToInt32(ConfigurationSettings.AppSettings["Process1Interval"]) * 60000;
            string LogPath = ConfigurationSettings.AppSettings["LogPath"].ToString();
            // Opens the log in append mode, creating it if absent; a missing LogPath key throws
            // here before any timer exists.
            TextWriter tw = new StreamWriter(LogPath, true);
            tw.WriteLine(period.ToString());
            tw.Close();

            // The timers start once the period line is written; each cycle runs once right away.
            stateTimer = new System.Threading.Timer(
                timerDelegate, this, 0, 60000);
            StartGMSNB = new System.Threading.Timer(
               timerDelegate2, this, 0, period);
        }

        /// <summary>
        /// Kills every running process with the configured name, then starts one new copy.
        /// </summary>
        // Synchronized on this method and RunToExe: the two cycles never have the log open at once.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void CheckGMSBProcess(object sender) 
        {
            string LogPath = ConfigurationSettings.AppSettings["LogPath"].ToString();
            // The log is opened outside the try, so if it cannot be opened the kill and restart
            // steps do not run.
            TextWriter tw = new StreamWriter(LogPath, true);

            try
            {
                // Failures while finding or killing processes are logged and the restart still
                // follows; failures in the start step are not caught here, though the finally
                // still closes the log.
                try
                {
                    string processName = ConfigurationSettings.AppSettings["Process1StartName"].ToString();
                    // Process names carry no .exe extension, so the setting must omit it;
                    // uppercasing both sides makes the match case-insensitive, e.g. setting worker
                    // matches a process named Worker.
                    processName = processName.ToUpper();
                    tw.WriteLine(processName + System.DateTime.Now.ToString());

                    Process[] oProcs = Process.GetProcessesByName(processName);

                    foreach (Process p in oProcs) 
                    {
                        if (p.ProcessName.ToUpper() == processName) 
                        {
                            // Refresh updates the snapshot's state, so a process that exited after
                            // enumeration is skipped instead of killed.
                            p.Refresh();

                            if (p.HasExited == false)
                                p.Kill();
                        }
                    }
            
                }
                catch (Exception ex)
                {
                    tw.WriteLine(ex.Message + System.DateTime.Now.ToString());
                }
                //---------------------------------------------
                string processName1 = ConfigurationSettings.AppSettings["Process1StartName"].ToString();
                Process[] oProcs1 = Process.GetProcessesByName(processName1);

                tw.WriteLine(processName1 + " " + System.DateTime.Now.ToString());
                // Kill does not wait for the process to end, so this logged count can include
                // processes still shutting down.
                tw.WriteLine(oProcs1.Length.ToString() + " " + System.DateTime.Now.ToString());
                //---------------------------------------------
                tw.WriteLine("--------------Start Process-------------" + System.DateTime.Now.ToString());
                string Process1Start = ConfigurationSettings.AppSettings["Process1Name"].ToString();
                // Joins folder and file with a backslash, e.g. folder C:\Apps and file tool.exe
                // give C:\Apps\tool.exe.
                string Process1Path = ConfigurationSettings.AppSettings["Process1Path"].ToString() + "\\" + Process1Start;
                Process objProcess = new Process();
                objProcess.StartInfo.FileName = Process1Path;
                // Shell execute is used so the Hidden window style is honoured; the started
                // process is not waited on.
                objProcess.StartInfo.UseShellExecute = true;
                objProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                objProcess.Start();
                //-----------------------------------------------
            }
            finally
            {
                tw.Close();
            }
        }

        /// <summary>
        /// Because ticks come a minute apart, a matching minute normally sees exactly one tick, so
        /// each scheduled minute normally starts the batch once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void RunToExe(object sender)
        {

            string BatchPath = ConfigurationSettings.AppSettings["BatchFilePath"].ToString();
            // WeekDay uses GetDay's numbering, 1 for Sunday to 7 for Saturday; a missing key
            // converts to 0, which never matches.
            int Day = Convert.ToInt16(ConfigurationSettings.AppSettings["WeekDay"]);
            int Hour = Convert.ToInt16(ConfigurationSettings.AppSettings["Hour"]);
            int Minute = Convert.ToInt16(ConfigurationSettings.AppSettings["Minute"]);

            int iHour;
            int iMinute; 
            // Hour is compared with the 24-hour clock, 0 to 23, so it names one hour of the day.
            if (Hour >= 12)
            {
                // HH and mm give the current hour 0 to 23 and minute 0 to 59, e.g. 14:05 gives 14
                // and 5.
                iHour = Convert.ToInt16(DateTime.Now.ToString("HH"));
                iMinute = Convert.ToInt16(DateTime.Now.ToString("mm"));
            }
            else
            {
                iHour = Convert.ToInt16(DateTime.Now.ToString("HH"));
                iMinute = Convert.ToInt16(DateTime.Now.ToString("mm"));
            } 

            // Settings are read before the log opens, so a malformed value throws without anything
            // being logged.
            string LogPath = ConfigurationSettings.AppSettings["LogPath"].ToString();
            TextWriter tw = new StreamWriter(LogPath, true);

            try
            {
                int systemday = GetDay();

                tw.WriteLine(systemday + " " + System.DateTime.Now.ToString());
                tw.WriteLine(Day + " " + System.DateTime.Now.ToString());
                tw.WriteLine(Hour + " Configfile Hour");
                tw.WriteLine(iHour + " System Hour");

                tw.WriteLine(Minute + " Configfile Minute");
                tw.WriteLine(iMinute + " System Minute");

                // Example: WeekDay 2, Hour 14, Minute 30 runs the batch on the Monday tick that
                // falls between 14:30:00 and 14:30:59.
                if (systemday == Day && Hour == iHour && Minute == iMinute) 
                {
                    tw.WriteLine("--------------Entered into Time-------------" + System.DateTime.Now.ToString());
                    Process p = new Process();
                    p.StartInfo.FileName = BatchPath;
                    // Output redirection requires UseShellExecute to be false; with CreateNoWindow
                    // the batch runs without a console window.
                    p.StartInfo.UseShellExecute = false; 
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    p.StartInfo.CreateNoWindow = true; 
                    p.StartInfo.RedirectStandardInput = true;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.Start();
                    // Reading all output before waiting keeps the batch from blocking on a full
                    // output pipe; the wait holds the type lock, so CheckGMSBProcess cannot run
                    // until the batch ends.
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }
                //-------------------------------------------------------------            
            }
            finally
            {
                tw.Close();  
            }
        }
        /// <summary>
        /// Maps the current weekday to 1 for Sunday through 7 for Saturday, e.g. Wednesday gives 4;
        /// DayOfWeek names are culture-independent, so one branch always matches and 0 is never
        /// returned.
        /// </summary>
        public static int GetDay()
        {
            DateTime date = DateTime.Now;
            String cDay = date.DayOfWeek.ToString();
            int day = 0;
            if (cDay == "Sunday")
                day = 1;
            if (cDay == "Monday")
                day = 2;
            if (cDay == "Tuesday")
                day = 3;
            if (cDay == "Wednesday")
                day = 4;
            if (cDay == "Thursday")
                day = 5;
            if (cDay == "Friday")
                day = 6;
            if (cDay == "Saturday")
                day = 7;

            return day;
        }
        /// <summary>
        /// The timers are not disposed here.
        /// </summary>
        protected override void OnStop()
        {
        }
        // A pause stops both cycles; continuing starts them again as a start does.
        protected override void OnPause()
        {
            // Dispose does not wait for a callback already in progress, so one may still finish
            // after the pause.
            stateTimer.Dispose();
            StartGMSNB.Dispose();
        }
        protected override void OnContinue()
        {
            // Rereads the interval, logs it again and builds new timers with zero due time, so
            // continuing triggers a kill and restart at once.
            OnStart(null);
        }
        /// <summary>
        /// Starts abc.bat from the working directory with redirected streams and writes each line
        /// of the file at path to its standard input until Peek reports end of file.
        /// </summary>
        public void Code()
        {
            string path = @"D:\abc.bat";
            ProcessStartInfo psi = new ProcessStartInfo("abc.bat");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardError = true;

            System.Diagnostics.Process proc = System.Diagnostics.Process.Start(psi);
            StreamReader sr = File.OpenText(path);
            StreamReader output = proc.StandardOutput;
            StreamWriter input = proc.StandardInput;

            while (sr.Peek() != -1)
                input.WriteLine(sr.ReadLine());

            sr.Close();
        }
        /// <summary>
        /// Handles timer1's ten-second tick; the body is empty, so ticks have no effect.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
        }
    }
}
