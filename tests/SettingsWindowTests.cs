/*
 * Runs the program's Main form inside the test process on its own STA thread; a single MainWindow
 * fixture is shared by all SettingsWindowTests, and the static state in PV, PF and IfOrbit3
 * outlives each test. The fixture points PF's IniFile, the working directory and ORBIT3_NETWORK at
 * a ProgramRun folder before the form is created. Tests run their work on the UI thread through
 * Invoke, open the settings form by calling the status strip's protected OnDoubleClick, and
 * dismiss message boxes with a UI timer. They also query the running program over TCP with "R" on
 * the port from the ini, and each test's constructor resets the shared state first.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Solartron.Orbit3;
using Xunit;

namespace ReadOrbit3.Tests
{
    /// <summary>
    /// The main window run in the test process on its own UI thread, as Program.Main runs it, with its
    /// ReadOrbit3.ini, network file and log in a folder of its own. Closed by "C" as its users close it.
    /// </summary>
    public sealed class MainWindow : IDisposable
    {
        /// <summary>
        /// Only the folder, ini, network file and port of this ProgramRun are used; its Start is
        /// never called, so no mono process runs, and its Dispose only deletes the folder.
        /// </summary>
        public readonly ProgramRun Files = new ProgramRun();
        public readonly string IniFile;
        public Main Main;
        private readonly Thread ui;

        public MainWindow()
        {
            IniFile = Path.Combine(Files.Folder, "ReadOrbit3.ini");
            typeof(PF).GetField("IniFile", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, IniFile);
            Environment.CurrentDirectory = Files.Folder;
            // Set in this process, so the stub's OrbitServer.Connect finds the network file
            // whenever the in-process program calls it.
            Environment.SetEnvironmentVariable("ORBIT3_NETWORK", Files.NetworkFile);

            // The constructor blocks until the form's Load event, so Main is assigned and its
            // handle exists before Ui or OpenSettings call Invoke or BeginInvoke on it.
            ManualResetEvent loaded = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                Main = new Main();
                Main.Load += (s, e) => loaded.Set();
                Application.Run(Main);
            });
            ui.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the test host alive if Application.Run never
            // returns.
            ui.IsBackground = true;
            ui.Start();
            loaded.WaitOne();
        }

        public T Ui<T>(Func<T> job)
        {
            // Invoke blocks until job has run on the UI thread and returns the result boxed, which
            // is cast back to T.
            return (T)Main.Invoke(job);
        }

        /// <summary>Double-clicks the status bar; the window opens with ShowDialog.</summary>
        public SetModule768 OpenSettings()
        {
            // BeginInvoke returns at once, so the test thread is not held while the modal loop
            // runs; Until then polls OpenForms through Invoke, which the modal loop keeps serving,
            // for up to 30 s.
            Main.BeginInvoke((Action)(() => typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Main.statusStrip1, new object[] { EventArgs.Empty })));
            return ProgramRun.Until(() => Ui(() => Application.OpenForms.OfType<SetModule768>().FirstOrDefault()));
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested controls too and takes the first match; a name that is not found
            // throws IndexOutOfRangeException.
            return (T)form.Controls.Find(name, true)[0];
        }

        /// <summary>Clicks a button and gives "caption:text" of the MessageBox it shows, which is closed.</summary>
        public string Click(Form form, string button)
        {
            return Ui(() =>
            {
                string said = null;
                // A WinForms timer ticks on the UI thread while the modal loop of the message box
                // runs, so it can close the box that PerformClick opened and let PerformClick
                // return; said stays null if no box appeared.
                System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };
                closer.Tick += (s, e) =>
                {
                    // The box is found by its type name and read through a private field, so this
                    // depends on the WinForms implementation running the test.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box == null) return;
                    said = box.Text + ":" + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    box.Close();
                };
                closer.Start();
                Find<Button>(form, button).PerformClick();
                closer.Dispose();
                return said;
            });
        }

        public string AskR()
        {
            // Each call opens a new connection and closes it after the reply.
            using (TcpClient client = Files.Connect())
            {
                return ProgramRun.Ask(client, "R");
            }
        }

        public void Dispose()
        {
            using (TcpClient client = Files.Connect())
            {
                // Join allows the UI thread up to 20 s to leave Application.Run before
                // Files.Dispose deletes the folder.
                client.GetStream().WriteByte((byte)'C');
                ui.Join(20000);
            }
            Files.Dispose();
        }
    }

    /// <summary>Jobs 1, 2 and 5 to 9 inside the program's main window.</summary>
    public class SettingsWindowTests : IClassFixture<MainWindow>
    {
        private readonly MainWindow window;

        /// <summary>
        /// xUnit makes a new instance for each test while the fixture lives on, so this restores
        /// PV, the ini, the network file and the module order that earlier tests may have changed.
        /// </summary>
        public SettingsWindowTests(MainWindow _window)
        {
            window = _window;
            PV.Resolution = 2;
            PV.NetSpeed = "High";
            PV.ReadType = "Normal";
            // Tests set it to 33, 32 or 0, so it is put back to the real count, 3.
            PV.cntReadModule = IfOrbit3.orbModules.Count;
            File.WriteAllText(window.IniFile, ProgramRun.Ini(window.Files.Port, "Normal"));
            File.WriteAllText(window.Files.NetworkFile, ProgramRun.Network);
            for (int i = 0; i < IfOrbit3.orbModules.Count; i++)
            {
                // The numeric IDs 1001, 1002 and 1003 become RemapIndex values, so ApplyRemap
                // sorts the modules back into ID order after SaveModule_RemapsTheChannels has
                // reordered them; a non-numeric ID would make int.Parse throw.
                IfOrbit3.orbModules[i].RemapIndex = int.Parse(IfOrbit3.orbModules[i].ModuleID);
            }
            IfOrbit3.orbModules.ApplyRemap();
            IfOrbit3.loadModuleTable();
        }

        /// <summary>Opens the settings window, runs job in it and closes it with 닫기.</summary>
        private void WithSettings(Action<SetModule768> job)
        {
            // The finally closes the settings form even when an assertion fails, so the next
            // OpenSettings does not find a leftover form.
            SetModule768 settings = window.OpenSettings();
            try
            {
                job(settings);
            }
            finally
            {
                window.Click(settings, "btnClose");
            }
        }

        private string Cell(SetModule768 settings, int column, int row)
        {
            // Convert.ToString turns a null or DBNull cell into "", which never equals a reading.
            return window.Ui(() => Convert.ToString(MainWindow.Find<DataGridView>(settings, "dtgModule")[column, row].Value));
        }

        private void WaitCell(SetModule768 settings, int column, int row, string value)
        {
            // Until needs a reference type, so "" stands for found and null for not yet.
            ProgramRun.Until(() => Cell(settings, column, row) == value ? "" : null);
        }

        private void Choose(SetModule768 settings, string netSpeed, string readType)
        {
            window.Ui(() => MainWindow.Find<ComboBox>(settings, "cboNetSpeed").Text = netSpeed);
            window.Ui(() => MainWindow.Find<ComboBox>(settings, "cboReadType").Text = readType);
        }

        private static string[] Column(string name)
        {
            // The values of one column of PV.tbModule as strings, in row order.
            return PV.tbModule.Rows.Cast<System.Data.DataRow>().Select(row => row[name].ToString()).ToArray();
        }

        [Fact]
        public void Start_FillsTheModuleTable_AndShowsReadingData()
        {
            Assert.Equal("Reading data...", window.Ui(() => window.Main.statusStrip1.Items[0].Text));
            Assert.Equal(new[] { "1001", "1002", "1003" }, Column("ModuleID"));
            Assert.Equal(new[] { "LVDT", "LVDT", "Probe" }, Column("ModuleType"));
            Assert.Equal(new[] { "0", "1", "2" }, Column("Address"));
            Assert.Equal(new[] { "CH01", "CH02", "CH03" }, Column("Channel"));
        }

        [Theory]
        [InlineData(2, typeof(SetModule768), 783)]
        [InlineData(1, typeof(SetModule960), 979)]
        public void DoubleClick_OpensTheSettingsWindowOfTheResolution(int resolution, Type type, int gridWidth)
        {
            // Resolution 2 gives SetModule768 with a grid 783 wide; resolution 1 gives
            // SetModule960, whose 1.25 scale makes 783 × 1.25 = 978.75, seen as 979.
            PV.Resolution = resolution;
            WithSettings(settings =>
            {
                DataGridView grid = MainWindow.Find<DataGridView>(settings, "dtgModule");
                Assert.IsType(type, settings);
                Assert.Equal(gridWidth, window.Ui(() => grid.Width));
                Assert.Same(PV.tbModule, window.Ui(() => grid.DataSource));
                Assert.Equal(new object[] { "CH01", "CH02", "CH03" },
                    window.Ui(() => ((DataGridViewComboBoxColumn)grid.Columns["ColChannel"]).Items.Cast<object>().ToArray()));
                Assert.Equal("High", window.Ui(() => MainWindow.Find<ComboBox>(settings, "cboNetSpeed").Text));
                Assert.Equal("Normal", window.Ui(() => MainWindow.Find<ComboBox>(settings, "cboReadType").Text));
                // The settings form's status text is polled until it starts with today's date as
                // yyyy-MM-dd.
                ProgramRun.Until(() => window.Ui(() => settings.Controls.OfType<StatusStrip>().First().Items[0].Text)
                    .StartsWith(DateTime.Now.ToString("yyyy-MM-dd")) ? "" : null);
            });
        }

        [Fact]
        public void R_WhileTheSettingsWindowIsOpen_GivesTheReadingsItCollected()
        {
            WithSettings(settings =>
            {
                // Row 1, column 6 shows module 1002's reading, so -0.034 there means the form has
                // collected readings; with tmrModule stopped and the file changed to 0.5, R must
                // still answer -0.034.
                WaitCell(settings, 6, 1, "-0.034");
                window.Ui(() => ((System.Windows.Forms.Timer)typeof(SetModule768).GetField("tmrModule", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(settings)).Enabled = false);
                File.WriteAllText(window.Files.NetworkFile, ProgramRun.Network.Replace("-0.034", "0.5"));
                Assert.Equal("0.125,-0.034,1.5," + ProgramRun.End, window.AskR());
            });
        }

        [Fact]
        public void SaveConfig_WritesTheIniAndPv_AndSendsTheSpeed()
        {
            WithSettings(settings =>
            {
                // Low is expected to become LEVEL_1 after saving; the whole ini must equal
                // Ini(port, "ReadBurst") with High replaced by Low, since "High" appears in that
                // text only as the NetSpeed.
                Choose(settings, "Low", "ReadBurst");
                Assert.Equal("설정:저장되었습니다.", window.Click(settings, "btnSaveConfig"));
                Assert.Equal(ProgramRun.Ini(window.Files.Port, "ReadBurst").Replace("High", "Low"), File.ReadAllText(window.IniFile));
                Assert.Equal("Low", PV.NetSpeed);
                Assert.Equal("ReadBurst", PV.ReadType);
                Assert.Equal(eNetSpeed.LEVEL_1, IfOrbit3.orbNet.NetSpeed);
            });
        }

        [Fact]
        public void SetNetSpeed_MapsEachSpeedName_AndLeavesAnUnknownOneAlone()
        {
            string[] names = { "Low", "High", "UltraHigh", "Medium" };
            // Medium is not a known name, so it expects the LEVEL_7 that UltraHigh left in the
            // step before; the order of the names matters.
            eNetSpeed[] levels = { eNetSpeed.LEVEL_1, eNetSpeed.LEVEL_6, eNetSpeed.LEVEL_7, eNetSpeed.LEVEL_7 };
            for (int i = 0; i < names.Length; i++)
            {
                PV.NetSpeed = names[i];
                IfOrbit3.setNetSpeed();
                Assert.Equal(levels[i], IfOrbit3.orbNet.NetSpeed);
            }
        }

        [Fact]
        public void SaveConfig_RefusesReadBurstAbove32Modules()
        {
            WithSettings(settings =>
            {
                Choose(settings, "High", "ReadBurst");
                // 33 is one above the limit of 32; after the refusal ReadType stays Normal in PV
                // and in the ini, and 32 is then accepted.
                PV.cntReadModule = 33;
                Assert.Equal("Error:ReadBurst로 읽을 수 있는 모듈 수는 32 개 이하입니다.", window.Click(settings, "btnSaveConfig"));
                Assert.Equal("Normal", PV.ReadType);
                Assert.Contains("ReadType=Normal", File.ReadAllText(window.IniFile));

                PV.cntReadModule = 32;
                Assert.Equal("설정:저장되었습니다.", window.Click(settings, "btnSaveConfig"));
                Assert.Equal("ReadBurst", PV.ReadType);
            });
        }

        [Fact]
        public void SaveModule_RemapsTheChannels_AndRFollowsTheNewOrder()
        {
            WithSettings(settings =>
            {
                // Row 0 (1001) gets CH03, row 1 (1002) CH01 and row 2 (1003) CH02; sorted by
                // channel this gives 1002, 1003, 1001, with RemapIndex renumbered 0, 1, 2.
                string[] channels = { "CH03", "CH01", "CH02" };
                window.Ui(() =>
                {
                    // Column 5 is the channel column; the lambda returns 0 only because Ui needs a
                    // Func.
                    for (int i = 0; i < 3; i++) MainWindow.Find<DataGridView>(settings, "dtgModule")[5, i].Value = channels[i];
                    return 0;
                });
                Assert.Equal("모듈정보:저장되었습니다.", window.Click(settings, "btnSaveModule"));
                Assert.Equal(new[] { "1002", "1003", "1001" }, Column("ModuleID"));
                Assert.Equal(new[] { 0, 1, 2 }, Enumerable.Range(0, 3).Select(i => IfOrbit3.orbModules[i].RemapIndex));
                Assert.Equal(new[] { "CH01", "CH02", "CH03" }, Column("Channel"));
                Assert.Equal("1002", Cell(settings, 0, 0));
            });
            // After the settings form is closed, R follows the new order: -0.034, 1.5, 0.125.
            Assert.Equal("-0.034,1.5,0.125," + ProgramRun.End, window.AskR());
        }

        [Fact]
        public void SaveModule_WithNoModules_SaysSo()
        {
            WithSettings(settings =>
            {
                // With the count at 0 the save is refused even though the table still has three
                // rows.
                PV.cntReadModule = 0;
                Assert.Equal("모듈정보:저장할 모듈이 없습니다.", window.Click(settings, "btnSaveModule"));
            });
        }

        [Fact]
        public void LiveReadings_ShowEachReadingOfTheNetwork()
        {
            WithSettings(settings =>
            {
                WaitCell(settings, 6, 1, "-0.034");
                // The stub reads the file again for every reading, so the open settings form
                // should show this edit without a restart.
                File.WriteAllText(window.Files.NetworkFile, ProgramRun.Network.Replace("-0.034", "0.5"));
                WaitCell(settings, 6, 1, "0.5");
            });
        }

        [Fact]
        public void Close_EndsTheSettingMode_AndRReadsTheNetworkAgain()
        {
            // bSetting is true only while the settings form is open; once it is closed, R reflects
            // the edited file's 0.5 instead of readings kept from the settings form.
            WithSettings(settings => Assert.True(PV.bSetting));
            Assert.False(PV.bSetting);
            Assert.Empty(window.Ui(() => Application.OpenForms.OfType<SetModule768>().ToArray()));
            File.WriteAllText(window.Files.NetworkFile, ProgramRun.Network.Replace("-0.034", "0.5"));
            Assert.Equal("0.125,0.5,1.5," + ProgramRun.End, window.AskR());
        }
    }
}
