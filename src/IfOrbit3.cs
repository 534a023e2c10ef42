/*
 * Serves Orbit3 module readings to TCP clients. startLIstner opens a listener and connects to the
 * Orbit server through connOrbit, which picks the first network, sets its speed, finds modules and
 * fills the module table. It then starts procListner on a task. That loop answers each "R" request
 * with one comma-separated reply ending in character code 3, and closes everything on "C". The
 * shared PV flags (bListener, bConnOrbit, bSetting) steer the loop, and status text reaches the
 * form through Invoke because the loop runs off the UI thread.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using Solartron.Orbit3;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net;


namespace ReadOrbit3
{
    class IfOrbit3
    {
        /// <summary>
        /// Form that receives status text and window-state changes, and that is closed on a "C"
        /// command.
        /// </summary>
        Main main;
        //Socket Server
        private Task task;
        /// <summary>
        /// Created anew on each startLIstner call and stopped on every exit path of procListner.
        /// </summary>
        TcpListener Listener;

        //Orbit3
        public static OrbitServer Orbit = new OrbitServer();
        /// <summary>
        /// Networks reported by the Orbit server; only the first entry is used.
        /// </summary>
        public static OrbitNetworks orbNets;
        public static OrbitNetwork orbNet;
        public static OrbitModules orbModules;

        /// <summary>
        /// Results of the last ReadBurst call, filled only when ReadType is "ReadBurst".
        /// </summary>
        public static OrbitReadBurstResults ReadBResults;

        //==========================================================================================
        //dgtSetMessage
        private delegate void dgtSetMessage(string Message, string status);
        /// <summary>
        /// Matches main.setWindowState so procError can call it through main.Invoke.
        /// </summary>
        private delegate void dgtSetWindowState(string state);

        //==========================================================================================
        //Data Value
        private static string sendData;

        /// <summary>
        /// Keeps the form so later calls can post status text to it and close it.
        /// </summary>
        public IfOrbit3(Main _Main)
        {
            main = _Main;
        }

        // Listner Start
        public void startLIstner()
        {
            // Order matters: the listener must start before connOrbit, and the accept task starts
            // only if the Orbit connection succeeds.
            PF.writeLog("리스너 시작");

            IPEndPoint ipEnd = new IPEndPoint(IPAddress.Parse(PV.ListnerIP), PV.ListnerPort);

            Listener = null;
            Listener = new TcpListener(ipEnd);
            try
            {
                Listener.Start();
                PV.bListener = true;
                setMessageDelegate("소켓 서버 실행 중", "");
            }
            catch (SocketException se)
            {
                PV.bListener = false;
                procError("소켓 서버 오류", se.Message);
                return;
            }

            // connOrbit sets PV.bConnOrbit to true only after networks and modules are found; any
            // earlier failure returns without setting it.
            connOrbit();

            if (PV.bConnOrbit)
            {
                task = new Task(procListner);
                task.Start();
            }
            else
            {
                // On a failed Orbit connection the listener is stopped, the error count rises and
                // bCheckError is cleared.
                PV.bListener = false;
                Listener.Stop();
                PV.cntError++;
                PV.bCheckError = false;
            }
        }

        //==========================================================================================
        // Socket Listner
        private void procListner()
        {
            // Each Read is taken as one whole command, so "R" or "C" must arrive alone in a single
            // read of up to 1024 bytes; any other content is ignored and reading continues.
            Byte[] bytes = new Byte[1024];
            Byte[] msg;

            int length;
            string data = "";

            // Serves one client at a time: it reads until that client closes (Read returns 0),
            // then accepts the next, until bListener is cleared.
            while (PV.bListener)
            {
                TcpClient client = null;
                try
                {
                    client = Listener.AcceptTcpClient();
                    NetworkStream stream = client.GetStream();
                    data = null;

                    while ((length = stream.Read(bytes, 0, bytes.Length)) > 0)
                    {
                        data = Encoding.Default.GetString(bytes, 0, length);
                        if (data == "R")
                        {
                            if (PV.bConnOrbit)
                            {
                                // In setting mode the device is not read; the last stored ChData
                                // values are resent, and the 50 ms pause stands in for a read.
                                if (PV.bSetting)
                                {
                                    sendData = "";
                                    for (int i = 0; i < orbModules.Count; i++)
                                    {
                                        // ChData was sized to the module count in connOrbit, so
                                        // indexes 0 to Count-1 are valid here.
                                        sendData += PV.ChData[i].ToString() + ",";
                                    }
                                    sendData += Convert.ToChar(3).ToString();
                                    Thread.Sleep(50);
                                }
                                else
                                {
                                    // A failed read shuts down both the Orbit link and the
                                    // listener and ends the task, so a restart needs another
                                    // startLIstner call.
                                    if (!readOrbit())
                                    {
                                        disConnOrbit();
                                        PV.bListener = false;
                                        Listener.Stop();
                                        setMessageDelegate("데이터 읽기 오류", "Err");
                                        PV.cntError++;
                                        PV.bCheckError = false;
                                        client.Close();

                                        return;
                                    }
                                }

                                // sendData is static and rewritten by readOrbit, so the reply is
                                // whatever the most recent read or setting pass built.
                                msg = System.Text.Encoding.Default.GetBytes(sendData);
                                stream.Write(msg, 0, msg.Length);
                            }
                            else
                            {
                                //접속 끊어짐
                                PF.writeLog("Orbit 연결 끊어짐");
                                PV.bListener = false;
                                Listener.Stop();
                                setMessageDelegate("Orbit 연결 끊어짐", "Err");
                                PV.cntError++;
                                PV.bCheckError = false;
                                client.Close();

                                return;
                            }

                        }
                        else if (data == "C")
                        {
                            PF.writeLog("C 명령수신");

                            // The "C" command disconnects Orbit, stops listening and closes the
                            // main form; the task then ends.
                            disConnOrbit();
                            PV.bListener = false;
                            Listener.Stop();
                            client.Close();

                            main.MainClose();

                            return;
                        }
                    }

                    stream.Close();
                    client.Close();
                }
                catch (SocketException e)
                {
                    // Any socket or other error stops the listener for good, counts the error and
                    // shows it through procError.
                    PV.bListener = false;
                    Listener.Stop();
                    if (client != null) client.Close();
                    PV.cntError++;
                    PV.bCheckError = false;
                    procError("소켓 오류", e.Message);
                    return;
                }
                catch (Exception e)
                {
                    PV.bListener = false;
                    Listener.Stop();
                    if (client != null) client.Close();
                    PV.cntError++;
                    PV.bCheckError = false;
                    procError("데이터 읽기 프로세스 오류", e.Message);
                    return;
                }
            }
        }

        //==========================================================================================
        private void connOrbit()
        {
            setMessageDelegate("Orbit 연결 중...", "");
            // Connect is skipped when the server already reports a connection, so repeated starts
            // reuse the link.
            if (!Orbit.Connected)
            {
                try
                {
                    Orbit.Connect();
                    Orbit.Connected = true;
                }
                catch(Exception ex)
                {
                    procError("Orbit 연결 오류", ex.Message);                    
                    return;
                }
            }

            setMessageDelegate("Orbit 서버 연결", "");
            orbNets = Orbit.Networks;

            // Failures from here on are reported but leave bConnOrbit unset, which makes
            // startLIstner stop the listener.
            if (orbNets.Count <= 0)
            {
                procError("Orbit 네트웍 없음", "");
                return;
            }

            setMessageDelegate("Orbit 네트웍 준비 중...", "");
            orbNet = orbNets[0];
            setNetSpeed();

            setMessageDelegate("모듈 읽는 중", "");
            try
            {
                // FindHotswapped refreshes the module list before it is counted and copied.
                orbNet.Modules.FindHotswapped();
            }
            catch (Exception ex)
            {
                procError("모듈 찾기 오류", ex.Message);
                return;
            }

            if (orbNet.Modules.Count <= 0)
            {
                procError("모듈 없음", "");
                return;
            }

            orbModules = orbNet.Modules;
            loadModuleTable();

            // Set only after the module table is loaded, so the listener never reads without
            // ChData sized to the modules.
            PV.bConnOrbit = true;
            PV.cntReadModule = orbNet.Modules.Count;
            PV.ChData = new double[PV.cntReadModule];

            setMessageDelegate("Reading data...", "");
        }

        //==========================================================================================
        //Read Orbit3
        public static bool readOrbit()
        {
            // Builds the reply in two modes; with any other ReadType only the terminator is sent.
            sendData = "";

            try
            {
                if (PV.ReadType == "Normal")
                {
                    for (int i = 0; i < orbModules.Count; i++)
                    {
                        // Normal mode reads each module in turn; for example readings 1.5 and 2.25
                        // produce "1.5,2.25," before the terminator.
                        PV.ChData[i] = orbModules[i].ReadingInUnits;
                        sendData += PV.ChData[i].ToString() + ",";
                    }
                }
                else if (PV.ReadType == "ReadBurst")
                {
                    // Burst mode takes one snapshot of all modules and then reads each value from
                    // it by index.
                    orbModules.ReadBurst();
                    ReadBResults = orbModules.ReadBurstData;

                    for (int i = 0; i < ReadBResults.NumberOfModules; i++)
                    {
                        PV.ChData[i] = ReadBResults.GetReadingUOM(i);
                        sendData += PV.ChData[i].ToString() + ",";
                    }
                }

                // Character code 3 (ASCII end-of-text) marks the end of each reply for the client.
                sendData += Convert.ToChar(3).ToString();

                // A successful read clears earlier error counts and sets bCheckError back to true.
                if (PV.cntError > 0)
                {
                    PV.cntError = 0;
                    PV.bCheckError = true;
                }
            }
            catch (Exception ex)
            {
                PF.writeLog("데이터 읽기 오류 : " + ex.Message);
                // Returns false instead of throwing; procListner then shuts down the link.
                return false;
            }

            return true;
        }

        //==========================================================================================
        //Set NetSpeed
        public static void setNetSpeed()
        {
            // Maps "Low", "High" and "UltraHigh" to levels 1, 6 and 7; any other value leaves the
            // network speed as it is.
            if (PV.NetSpeed == "Low")
                orbNet.NetSpeed = eNetSpeed.LEVEL_1;
            else if (PV.NetSpeed == "High")
                orbNet.NetSpeed = eNetSpeed.LEVEL_6;
            else if (PV.NetSpeed == "UltraHigh")
                orbNet.NetSpeed = eNetSpeed.LEVEL_7;
        }

        //==========================================================================================
        // Load Module Table
        public static void loadModuleTable()
        {
            // Rebuilds the table from scratch, one row per module, so no rows are left from an
            // earlier scan.
            PV.tbModule.Rows.Clear();
            DataRow _dr;

            for (int i = 0; i < orbNet.Modules.Count; i++)
            {
                _dr = PV.tbModule.NewRow();
                _dr[0] = orbModules[i].ModuleID;
                _dr[1] = orbModules[i].ModuleType.ToString();
                _dr[2] = orbModules[i].DeviceType;
                _dr[3] = orbModules[i].UnitsOfMeasure;
                // Column 4 stores the module's zero-based position, which matches its index in
                // ChData.
                _dr[4] = i.ToString();
                // Renames each module by position with two digits, so index 0 gives "CH01" and
                // index 9 gives "CH10".
                orbModules[i].ModuleName = "CH" + (i + 1).ToString("D2");
                _dr[5] = orbModules[i].ModuleName;
                _dr[6] = "";

                PV.tbModule.Rows.Add(_dr);
            }
        }

        //==========================================================================================
        // Disconnect 
        public void disConnOrbit()
        {
            // Disconnects only while the flag says connected, so a second call does not call
            // Disconnect again; the status message is posted every time.
            if (PV.bConnOrbit)
            {
                PV.bConnOrbit = false;
                Orbit.Disconnect();
            }

            setMessageDelegate("Orbit 네트웍 연결 끊어짐", "Err");
        }

        //==========================================================================================
        //Set Message
        private void setMessageDelegate(string message, string status)
        {
            // Control.Invoke runs setMessage on the UI thread and blocks the calling task until it
            // finishes.
            main.statusStrip1.Invoke(new dgtSetMessage(main.setMessage), message, status);
        }

        //==========================================================================================
        //procError
        private void procError(string message, string sysMessage)
        {
            // An empty sysMessage logs only the short text and skips the message box.
            if (sysMessage.Length > 0)
            {
                PF.writeLog(message + " : " + sysMessage);
            }
            else
            {
                PF.writeLog(message);
            }

            setMessageDelegate(message, "Err");
            // The window state is switched on the UI thread in the same way as the status text.
            main.Invoke(new dgtSetWindowState(main.setWindowState), "N");

            if (sysMessage.Length > 0)
            {
                MessageBox.Show(sysMessage, "오류");
            }
        }
    }
}
