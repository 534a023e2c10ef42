/*
 * Runs the built ReadOrbit3.exe under mono from a temporary folder that holds copies of the build
 * output, an ini pointing the program at a free loopback port, and a network text file for the
 * Orbit3 stub. Tests reach the running program over TCP: Connect keeps retrying until the program
 * listens, and Ask sends one command and reads until the reply ends with End. Connect and WaitLog
 * both poll through Until, which gives up after 30 seconds. Start must be called before WaitExit,
 * because process stays null until then; Dispose ends any running process and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReadOrbit3.Tests
{
    /// <summary>
    /// ReadOrbit3.exe started under Mono as its users start it, from a copy of the build output
    /// with its own ReadOrbit3.ini and Orbit3 network file; the log lands in that folder.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// Three modules in the stub's line format of ModuleID, ModuleType, DeviceType,
        /// UnitsOfMeasure and Reading, with readings 0.125, -0.034 and 1.5; the tests expect R to
        /// answer with them in this order.
        /// </summary>
        public const string Network = "1001,LVDT,GT2,mm,0.125\n1002,LVDT,GT2,mm,-0.034\n1003,Probe,DP5,mm,1.5\n";
        /// <summary>
        /// A reply counts as complete only once it ends with this character, so a reply such as
        /// "0.125,-0.034,1.5," + End may arrive in several reads.
        /// </summary>
        public const string End = "\u0003";

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ReadOrbit3." + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        public string NetworkFile { get { return Path.Combine(Folder, "network.txt"); } }
        private Process process;

        /// <summary>
        /// When network is null no file is written, so Start leaves ORBIT3_NETWORK unset, and the
        /// stub's OrbitServer.Connect throws FileNotFoundException if it is called.
        /// </summary>
        public ProgramRun(string readType = "Normal", string network = Network)
        {
            Directory.CreateDirectory(Folder);
            string output = AppDomain.CurrentDomain.BaseDirectory;
            // The first pattern also matches files that only begin with the executable's name,
            // such as a ReadOrbit3.exe.config next to it.
            foreach (string file in Directory.GetFiles(output, "ReadOrbit3.exe*").Concat(Directory.GetFiles(output, "*.so"))
                .Concat(Directory.GetFiles(output, "S*.dll")))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(Folder, "ReadOrbit3.ini"), Ini(Port, readType));
            if (network != null) File.WriteAllText(NetworkFile, network);
        }

        public static string Ini(int port, string readType)
        {
            return "[Socket]\nServerIP=127.0.0.1\nServerPort=" + port + "\n\n[Orbit3]\nNetSpeed=High\nReadType=" + readType
                + "\n\n[Resolution]\nResolution=2\n";
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; LocalEndpoint gives that number only after
            // Start.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public ProgramRun Start()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "ReadOrbit3.exe") { WorkingDirectory = Folder, UseShellExecute = false };
            // Removed first so that an ORBIT3_NETWORK inherited from the test process, which
            // MainWindow sets, does not reach the child when this run has no network file.
            start.EnvironmentVariables.Remove("ORBIT3_NETWORK");
            if (File.Exists(NetworkFile)) start.EnvironmentVariables["ORBIT3_NETWORK"] = NetworkFile;
            process = Process.Start(start);
            return this;
        }

        /// <summary>Connects once the program listens, waiting for its start or its retry.</summary>
        public TcpClient Connect()
        {
            // A refused connection becomes null, which Until takes as "not yet", so this retries
            // every 100 ms for up to 30 s.
            return Until(() =>
            {
                try { return new TcpClient("127.0.0.1", Port); }
                catch (SocketException) { return null; }
            });
        }

        public static string Ask(TcpClient client, string command)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(command);
            client.GetStream().Write(bytes, 0, bytes.Length);
            string reply = "";
            byte[] buffer = new byte[1024];
            while (!reply.EndsWith(End))
            {
                // Poll waits 10,000,000 microseconds, that is 10 s, for data; a read of 0 bytes
                // means the peer closed, and the partial reply is returned as it is.
                if (!client.Client.Poll(10000000, SelectMode.SelectRead)) throw new TimeoutException(command);
                int length = client.GetStream().Read(buffer, 0, buffer.Length);
                if (length == 0) break;
                reply += Encoding.UTF8.GetString(buffer, 0, length);
            }
            return reply;
        }

        public string Log
        {
            get
            {
                // Only a file ending in today's date, such as *20240131.txt, matches; with none
                // yet this gives "", which WaitLog counts as zero hits.
                string[] files = Directory.GetFiles(Folder, "*" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
                return files.Length == 0 ? "" : File.ReadAllText(files[0]);
            }
        }

        /// <summary>Waits until the log holds text count times.</summary>
        public string WaitLog(string text, int count = 1)
        {
            // Counts lines that contain text, not occurrences, so two hits on one line count once.
            return Until(() => (Log.Split('\n').Count(line => line.Contains(text)) >= count) ? Log : null);
        }

        public bool WaitExit()
        {
            return process.WaitForExit(20000);
        }

        public static T Until<T>(Func<T> probe) where T : class
        {
            DateTime deadline = DateTime.Now.AddSeconds(30);
            T found;
            while ((found = probe()) == null)
            {
                // The probe is always tried once more after each 100 ms sleep; the deadline is
                // checked only after a failed probe.
                if (DateTime.Now > deadline) throw new TimeoutException();
                Thread.Sleep(100);
            }
            return found;
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited) process.Kill();
            // Waits for the process to end before the folder holding its executable is deleted.
            if (process != null) process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
