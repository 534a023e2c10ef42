/*
 * Shows a small status window that loads connection and display settings from an INI file beside
 * the executable, sets up the shared module table, and starts the listener through IfOrbit3. A
 * timer then restarts the listener while the error count is between 1 and 3 and bCheckError is
 * false. All shared state lives in static PV fields. Program allows one running instance through a
 * named mutex; a second launch broadcasts a registered message that makes the first window restore
 * itself. PF wraps INI access and appends timestamped lines to a daily log file.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ReadOrbit3
{
    public class Main : Form
    {
        //Orbit3
        IfOrbit3 Orbit3;
        
        // instance variable declaration
        private System.ComponentModel.IContainer components = null;
        public StatusStrip statusStrip1;
        private ToolStripStatusLabel sslMessage;
        private ToolStripStatusLabel sslLogoValvazo;
        private ProgressBar progressBar1;
        private System.Windows.Forms.Timer tmrCheckError;


        // public methods

        public Main()
        {
            InitializeComponent();

            // InitializeComponent sets the speed to 10, so this keeps the marquee still until
            // setMessage reports a status other than "Err".
            progressBar1.MarqueeAnimationSpeed = 0;
        }

        //==========================================================================================
        //프로그램 로드 시
        private void Main_Load(object sender, EventArgs e)
        {
            PF.writeLog("프로그램 시작");
            PV.ListnerIP = PF.Getinivalue("Socket", "ServerIP");
            // int.Parse throws during load if ServerPort is missing or not numeric, so the
            // listener is never started.
            PV.ListnerPort = int.Parse(PF.Getinivalue("Socket", "ServerPort"));

            PV.NetSpeed = PF.Getinivalue("Orbit3", "NetSpeed");
            PV.ReadType = PF.Getinivalue("Orbit3", "ReadType");

            // Only 1 and 2 are used: they pick the settings dialog that a double-click on the
            // status strip opens.
            PV.Resolution = int.Parse(PF.Getinivalue("Resolution", "Resolution"));

            // Columns are added once per Load; adding the same column name again to the shared
            // table would throw.
            PV.tbModule.Columns.Add("ModuleID", typeof(string));
            PV.tbModule.Columns.Add("ModuleType", typeof(string));
            PV.tbModule.Columns.Add("DeviceType", typeof(string));
            PV.tbModule.Columns.Add("UnitsOfMeasure", typeof(string));
            PV.tbModule.Columns.Add("Address", typeof(string));
            PV.tbModule.Columns.Add("Channel", typeof(string));
            PV.tbModule.Columns.Add("Value", typeof(string));

            Orbit3 = new IfOrbit3(this);
            Orbit3.startLIstner();

            // Enabled only after the first listener start; with no Interval set, ticks use the
            // WinForms default and run on the UI thread.
            tmrCheckError.Enabled = true;
        }

        //==========================================================================================
        //tmrChechError_Tick
        private void tmrCheckError_Tick(object sender, EventArgs e)
        {
            // Retries cover error counts 1 to 3 only, so a count of 4 stops them. PV starts
            // bCheckError as true, so no retry runs until it becomes false.
            if (PV.cntError > 0 && PV.cntError <= 3 && !PV.bCheckError)
            {
                // Set before restarting so later ticks skip this block while the new listener
                // starts.
                PV.bCheckError = true;
                PF.writeLog("리스너 프로세스 " + PV.cntError.ToString() + " 회 재시도");
                Orbit3 = new IfOrbit3(this);
                Orbit3.startLIstner();
            }
        }

        //==========================================================================================
        // 프로시저
        private void statusStrip1_DoubleClick(object sender, EventArgs e)
        {
            // Any Resolution other than 1 or 2 makes the double-click do nothing.
            if (PV.Resolution == 1)
            {
                SetModule960 setModule960 = new SetModule960();
                setModule960.ShowDialog();
            }
            else if (PV.Resolution == 2)
            {
                SetModule768 setModule768 = new SetModule768();
                setModule768.ShowDialog();
            }
        }

        //==========================================================================================
        //Message 변경
        public void setMessage(string Message, string status)
        {
            sslMessage.Text = Message;
            // Only the exact text "Err" stops the marquee; any other status, null included,
            // animates it at speed 10.
            if (status == "Err")
                progressBar1.MarqueeAnimationSpeed = 0;
            else
                progressBar1.MarqueeAnimationSpeed = 10;
        }

        /// <summary>
        /// N : Normal
        /// M : Windows Minimized
        /// </summary>
        /// <param name="state"></param>
        public void setWindowState(string state)
        {
            // Any other state text leaves the window unchanged.
            if (state == "N")
            {
                WindowState = FormWindowState.Normal;
            }
            else if (state == "M")
            {
                WindowState = FormWindowState.Minimized;
            }
        }

        public void MainClose()
        {
            // Exiting raises FormClosing, so the shutdown is logged. Control then returns to
            // Program.Main, which releases the mutex.
            Application.Exit();
        }

        //==========================================================================================
        //Procedure Window Closing
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            PF.writeLog("프로그램 종료");
        }

        //==========================================================================================
        // Restores the window and brings it to the front when another instance
        // broadcasts WM_SHOWME.
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeMethods.WM_SHOWME)
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }

                // Switching TopMost on and back to its saved value brings the window to the front
                // without leaving it topmost.
                bool bTopMost = this.TopMost;
                this.TopMost = true;
                this.TopMost = bTopMost;
            }
            // Every message, WM_SHOWME included, still goes to the base handler.
            base.WndProc(ref m);
        }

        // protected methods
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        // This method is called by the constructor.
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.sslMessage = new System.Windows.Forms.ToolStripStatusLabel();
            this.sslLogoValvazo = new System.Windows.Forms.ToolStripStatusLabel();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.tmrCheckError = new System.Windows.Forms.Timer(this.components);
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.sslMessage,
            this.sslLogoValvazo});
            this.statusStrip1.Location = new System.Drawing.Point(0, 24);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(480, 34);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 3;
            this.statusStrip1.DoubleClick += new System.EventHandler(this.statusStrip1_DoubleClick);
            // 
            // sslMessage
            // 
            this.sslMessage.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.sslMessage.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.sslMessage.Font = new System.Drawing.Font("맑은 고딕", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.sslMessage.Name = "sslMessage";
            this.sslMessage.Size = new System.Drawing.Size(325, 29);
            this.sslMessage.Spring = true;
            this.sslMessage.Text = "메시지";
            this.sslMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // sslLogoValvazo
            // 
            this.sslLogoValvazo.AutoSize = false;
            this.sslLogoValvazo.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("sslLogoValvazo.BackgroundImage")));
            this.sslLogoValvazo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.sslLogoValvazo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.sslLogoValvazo.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.sslLogoValvazo.Name = "sslLogoValvazo";
            this.sslLogoValvazo.Size = new System.Drawing.Size(109, 29);
            // 
            // progressBar1
            // 
            this.progressBar1.Dock = System.Windows.Forms.DockStyle.Top;
            this.progressBar1.Location = new System.Drawing.Point(0, 0);
            this.progressBar1.MarqueeAnimationSpeed = 10;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(480, 23);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 2;
            // 
            // tmrCheckError
            // 
            this.tmrCheckError.Tick += new System.EventHandler(this.tmrCheckError_Tick);
            // 
            // Main
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(480, 58);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.progressBar1);
            this.Font = new System.Drawing.Font("맑은 고딕", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.Name = "Main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Orbit3 인터페이스";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.Load += new System.EventHandler(this.Main_Load);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }

    /// <summary>
    /// Provides static INI read and write through kernel32 and a log writer that is serialized
    /// across threads.
    /// </summary>
    class PF
    {
        /// <summary>
        /// The INI path is fixed to the executable's folder, whatever the current directory is.
        /// </summary>
        private static string IniFile = Application.StartupPath + "\\" + "ReadOrbit3.ini";
        private static string pathOrbitLog = "C:\\PCPGM\\OrbitLog";

        [DllImport("kernel32.dll")]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32.dll")]
        public static extern int WritePrivateProfileString(string section, string key, string def, string filePath);

        //==========================================================================================
        //설정파일 읽기
        public static string Getinivalue(string section, string key)
        {
            // The 350-character buffer includes the terminator, so longer values come back cut to
            // 349 characters.
            StringBuilder temp = new StringBuilder(350);
            // A missing key yields the empty default; the return count is ignored.
            GetPrivateProfileString(section, key, "", temp, 350, IniFile);
            return temp.ToString();
        }

        //==========================================================================================
        //설정 파일 쓰기
        public static void Setinivalue(string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, IniFile);
        }

        //==========================================================================================
        //Log write
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void writeLog(string Message)
        {
            // The Synchronized attribute locks on the type, so concurrent callers append one line
            // at a time instead of clashing on the file.
            if (!Directory.Exists(pathOrbitLog))
            {
                Directory.CreateDirectory(pathOrbitLog);
            }

            // One file per day, named yyyyMMdd.txt, opened for append in the system's default ANSI
            // code page.
            StreamWriter sw = new StreamWriter(pathOrbitLog + "\\" + DateTime.Now.ToString("yyyyMMdd") + ".txt", true, Encoding.Default);
            sw.WriteLine(DateTime.Now.ToString("[HH:mm:ss.fff] ") + Message);
            sw.Close();
        }

        //==========================================================================================
        //getDateTime 
        public static string getDateTime()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    static class Program
    {
        /// <summary>
        /// Creating the mutex with initial ownership, then calling WaitOne with a zero timeout,
        /// lets the first process succeed at once. A later process sees that the named mutex is
        /// already held and gets false.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "ReadOrbit3");

        //==========================================================================================
        /// <summary>
        /// 해당 응용 프로그램의 주 진입점입니다.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // WaitOne returns without blocking, so a second launch falls straight to the broadcast
            // branch.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Main());
                mutex.ReleaseMutex();
            }
            else
            {
                // The message goes to every top-level window, but only Main's WndProc acts on
                // WM_SHOWME.
                NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
            }
        }
    }

    internal class NativeMethods
    {
        public const int HWND_BROADCAST = 0xffff;
        /// <summary>
        /// Registering the same string returns the same message id in every process, so both
        /// instances agree on WM_SHOWME.
        /// </summary>
        public static readonly int WM_SHOWME = NativeMethods.RegisterWindowMessage("WM_SHOWME");

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam,
               IntPtr lparam);
        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);
    }

    class PV
    {
        public static string ListnerIP;
        public static int ListnerPort;
        /// <summary>
        /// The shared flags and counters here are static and visible to every thread, with no
        /// locking.
        /// </summary>
        public static bool bListener;
        public static int cntReadModule;

        public static string NetSpeed;
        public static string ReadType;

        public static bool bConnOrbit;
        public static bool bSetting;

        public static double[] ChData;

        public static DataTable tbModule = new DataTable();

        public static int cntError;

        /// <summary>
        /// Starts as true, so the timer does not restart the listener until this flag is cleared.
        /// </summary>
        public static bool bCheckError = true;

        /// <summary>
        /// Read from the INI at load: 1 opens SetModule960 and 2 opens SetModule768.
        /// </summary>
        public static int Resolution;
    }
}
