/*
 * Runs the ReadOrbit3 program as a separate process through ProgramRun and drives it as a TCP
 * client. A one-byte R request returns the module readings as one comma-separated line ending in
 * ProgramRun.End, and C shuts the program down. Read failures or a reset client make the listener
 * restart, at most three times. Tests rewrite the network file between requests to prove the data
 * is read fresh, and check the log text for the expected lines and their order. Each ProgramRun
 * sits in a using block, so it is disposed even when an assertion fails.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ReadOrbit3.Tests
{
    /// <summary>Jobs 1 to 4 and 10: the program run as a process and driven over TCP.</summary>
    public class ProgramTests
    {
        [Fact]
        public void Start_ServesTheReadingsOfTheNetwork()
        {
            using (ProgramRun run = new ProgramRun().Start())
            using (TcpClient client = run.Connect())
            {
                Assert.Equal("0.125,-0.034,1.5," + ProgramRun.End, ProgramRun.Ask(client, "R"));
            }
        }

        /// <summary>
        /// Both read types must give the same answers to the same sequence of changes.
        /// </summary>
        [Theory]
        [InlineData("Normal")]
        [InlineData("ReadBurst")]
        public void R_ReadsTheNetworkAgain_OnEachRequestAndConnection(string readType)
        {
            using (ProgramRun run = new ProgramRun(readType).Start())
            {
                using (TcpClient client = run.Connect())
                {
                    Assert.Equal("0.125,-0.034,1.5," + ProgramRun.End, ProgramRun.Ask(client, "R"));
                    // Only the middle reading changes, so the second answer proves R reads the
                    // network file again rather than reusing the first result.
                    File.WriteAllText(run.NetworkFile, ProgramRun.Network.Replace("-0.034", "2.25"));
                    Assert.Equal("0.125,2.25,1.5," + ProgramRun.End, ProgramRun.Ask(client, "R"));
                }
                // A new connection after the change must also see 2.25, so nothing is kept per
                // connection.
                using (TcpClient client = run.Connect())
                {
                    Assert.Equal("0.125,2.25,1.5," + ProgramRun.End, ProgramRun.Ask(client, "R"));
                }
            }
        }

        [Fact]
        public void C_DisconnectsAndClosesTheProgram()
        {
            using (ProgramRun run = new ProgramRun().Start())
            {
                using (TcpClient client = run.Connect())
                {
                    ProgramRun.Ask(client, "C");
                }
                // The refused connection after the exit shows the port is no longer listened on.
                Assert.True(run.WaitExit());
                Assert.Matches("C 명령수신\\s+\\S+ 프로그램 종료", run.Log);
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", run.Port));
            }
        }

        [Fact]
        public void ReadFailure_RetriesAndServesTheModulesLeft_AndAGoodReadResetsTheCount()
        {
            using (ProgramRun run = new ProgramRun().Start())
            {
                using (TcpClient client = run.Connect())
                {
                    ProgramRun.Ask(client, "R");
                    // Removing module 1002's line makes the next read fail. The request is written
                    // as a raw byte because no full answer comes back before the listener
                    // restarts.
                    File.WriteAllText(run.NetworkFile, ProgramRun.Network.Replace("1002,LVDT,GT2,mm,-0.034\n", ""));
                    client.GetStream().WriteByte((byte)'R');
                    Assert.Contains("데이터 읽기 오류", run.WaitLog("리스너 프로세스 1 회 재시도"));
                }
                using (TcpClient client = run.Connect())
                {
                    // After the retry only the two modules left are served, so the missing module
                    // is dropped instead of the whole read failing.
                    Assert.Equal("0.125,1.5," + ProgramRun.End, ProgramRun.Ask(client, "R"));
                    File.WriteAllText(run.NetworkFile, "");
                    client.GetStream().WriteByte((byte)'R');
                    // The second argument waits for a second occurrence of the first-retry line.
                    // The good read in between reset the count, so this failure is numbered 1
                    // again rather than 2.
                    run.WaitLog("리스너 프로세스 1 회 재시도", 2);
                }
            }
        }

        [Fact]
        public void ClientReset_StopsTheListener_AndTheRetryServesAgain()
        {
            using (ProgramRun run = new ProgramRun().Start())
            {
                using (TcpClient client = run.Connect())
                {
                    ProgramRun.Ask(client, "R");
                    // Linger on with a zero timeout makes Close send a reset instead of a normal
                    // close, which the program must treat as a listener failure.
                    client.Client.LingerState = new LingerOption(true, 0);
                    client.Client.Close();
                }
                run.WaitLog("리스너 프로세스 1 회 재시도");
                using (TcpClient client = run.Connect())
                {
                    Assert.Equal("0.125,-0.034,1.5," + ProgramRun.End, ProgramRun.Ask(client, "R"));
                }
            }
        }

        [Fact]
        public void ReadFailure_IsRetriedAtMostThreeTimes()
        {
            using (ProgramRun run = new ProgramRun("Normal", "1001,LVDT,GT2,mm,broken\n").Start())
            {
                // Four failures in a row: the first three each log a numbered retry line from 1 to
                // 3, and the fourth logs none.
                for (int failure = 1; failure <= 4; failure++)
                {
                    using (TcpClient client = run.Connect())
                    {
                        client.GetStream().WriteByte((byte)'R');
                        run.WaitLog("데이터 읽기 오류", failure);
                    }
                    if (failure <= 3) run.WaitLog("리스너 프로세스 " + failure + " 회 재시도");
                }
                // The pause gives a fourth retry time to appear before the test asserts that it
                // never did and that the port stays closed.
                Thread.Sleep(1000);
                Assert.DoesNotContain("리스너 프로세스 4 회", run.Log);
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", run.Port));
            }
        }

        [Theory]
        [InlineData(null, false, "Orbit 연결 오류")]
        [InlineData("", false, "모듈 없음")]
        [InlineData("1001,LVDT\n", false, "모듈 찾기 오류")]
        [InlineData(ProgramRun.Network, true, "소켓 서버 오류")]
        public void StartErrors_AreLogged(string network, bool portTaken, string error)
        {
            // Start is deferred so the port can be taken first when portTaken is set. Every case
            // must log its error and never reach the reading step.
            using (ProgramRun run = new ProgramRun("Normal", network))
            {
                TcpListener taken = new TcpListener(IPAddress.Loopback, run.Port);
                if (portTaken) taken.Start();
                try
                {
                    run.Start().WaitLog(error);
                }
                finally
                {
                    // The blocking listener is stopped in finally so the port is freed even if the
                    // error line never appears.
                    taken.Stop();
                }
                Assert.DoesNotContain("Reading data", run.Log);
            }
        }

        [Fact]
        public void Log_AppendsEachEventTimeStampedToTheDaysFile()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // Starting the same run twice shows the second start appends to the day's log
                // instead of replacing it.
                for (int start = 1; start <= 2; start++)
                {
                    run.Start();
                    using (TcpClient client = run.Connect())
                    {
                        ProgramRun.Ask(client, "C");
                    }
                    Assert.True(run.WaitExit());
                }
                // The pattern needs the four lines in this order, each with a millisecond time
                // stamp, and must match exactly twice.
                Assert.Equal(2, Regex.Matches(run.Log,
                    @"\[\d\d:\d\d:\d\d\.\d{3}\] 프로그램 시작\r?\n\[\d\d:\d\d:\d\d\.\d{3}\] 리스너 시작\r?\n" +
                    @"\[\d\d:\d\d:\d\d\.\d{3}\] C 명령수신\r?\n\[\d\d:\d\d:\d\d\.\d{3}\] 프로그램 종료").Count);
            }
        }
    }
}
