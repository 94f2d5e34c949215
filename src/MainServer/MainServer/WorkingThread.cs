/*
 * Runs the main server: Init applies settings, opens a TCP listener and starts three threads, and
 * Stop ends them. The listener starts one thread per client that serves RPC calls and copies the
 * ServerInfo values into that client's service every five seconds. A settings thread polls every
 * five seconds, applying main and custom-parameter settings only when their tick stamp grows, and
 * at the configured new-day time exports the day's car records to a protected Excel file and
 * deletes them from carsToday. A parking thread sends the count of parked cars to the Barix relay
 * whenever it changes.
 */
using SPZCommons;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ClosedXML.Excel;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.ServiceProcess;
using static MainServer.Defines;

namespace MainServer
{
    public class WorkingThread
    {
        static int m_dtbVersion = 1;
        static int m_dtbMinimumVersion = 1;

        // Byte array, which will be sent to Barix IP relay
        static byte[] m_code = 
        {
            (byte)'2',
            (byte)'1',
            (byte)'1',
            (byte)'2',
            (byte)'3',
            (byte)'1',
            (byte)'1',
            (byte)'1',
            (byte)'1',
            (byte)'1',
        };

        /// <summary>
        /// Result of the last Init call; set to true only after all three threads were started.
        /// </summary>
        private bool m_bInit;

     
        private BarixComunicator m_barix;

        /// <summary>
        /// Five slots filled from the cp0 to cp4 nodes; each slot's index is passed to its
        /// communicator with the parameter.
        /// </summary>
        private CustomInfo[] m_infos;


        TcpListener tcpListener;
        Thread listenThread;
        Thread parkingThread;

        ServerInfo m_si;

        /// <summary>
        /// Database connection used by every thread; also provides the main log.
        /// </summary>
        private Connection m_connection = null;

        private Thread controlSettingsThread;

        private ReaderWriterLock lockMess;

        /// <summary>
        /// Tick stamp of the last applied main settings; starting at -1 makes the first successful
        /// read with a non-negative stamp apply.
        /// </summary>
        private long m_lastTicks = -1;
        /// <summary>
        /// Same role as m_lastTicks, for the custom-parameter settings.
        /// </summary>
        private long m_lastCPTicks = -1;

        /// <summary>
        /// Stop flag polled by the settings, parking and client loops; set by Stop.
        /// </summary>
        private bool bEnd;
        private string gMess;
        /// <summary>
        /// Communicators keyed by the "ip:port" text, so parameter slots with the same endpoint
        /// share one connection; replaced on each rebuild.
        /// </summary>
        private Dictionary<string, CustomParamComunicator> m_customParamsComunicators;

        /// <summary>
        /// False until the first ControlMidnight run, which only records m_today instead of
        /// exporting.
        /// </summary>
        private bool bInitMidnight = false;
        /// <summary>
        /// Start of the current export period; ControlMidnight compares it with now, and
        /// DeleteCTandExport resets it after each export.
        /// </summary>
        private DateTime m_today = new DateTime();
        public WorkingThread()
        {
            
            bEnd = false;
        }

        /// <summary>
        /// Creates the collaborators, applies main settings once before any thread starts, then
        /// starts the listener, settings and parking threads. Returns false when any step throws.
        /// </summary>
        public bool Init()
        {
            try
            {
                m_si = new ServerInfo();
                m_barix = new BarixComunicator();
                m_connection = new Connection(false);
                m_connection.InitMainServer("neznamy");

                // Runs synchronously here so m_si holds the database values before the first
                // client or parking update uses it.
                ControlMainSettings();

                string port = Settings.GetServerPort(2);
                int portInt = 0;

                // A missing or non-numeric port falls back to 36363.
                if (!int.TryParse(port, out portInt))
                    portInt = 36363;

                tcpListener = new TcpListener(IPAddress.Any, portInt);
                listenThread = new Thread(new ThreadStart(this.ListenForClients));
                listenThread.Start();

                controlSettingsThread = new Thread(new ThreadStart(this.ControlMainSettingsThread));
                controlSettingsThread.Start();

                parkingThread = new Thread(new ThreadStart(this.CheckParkingCount));
                parkingThread.Start();

                bEnd = false;
                m_bInit = true;
            }
            catch (Exception ex)
            {
                m_bInit = false;
            }
            return m_bInit;
        }

        /// <summary>
        /// Sets bEnd first so the loops exit, then stops the listener, which makes the blocked
        /// AcceptTcpClient throw and ends ListenForClients. The parking and client threads are not
        /// aborted; each leaves its loop after its current five-second sleep.
        /// </summary>
        public void Stop()
        {
            try
            {

                m_connection.logMain.Log("Stop");
                bEnd = true;
                tcpListener.Stop();
                listenThread.Abort();

                controlSettingsThread.Abort();

                // Any exception in these steps is written to the console and skips the remaining
                // ones.
                m_barix.Disconect();

                if (m_customParamsComunicators != null)
                {
                    foreach (var v in m_customParamsComunicators)
                    {
                        v.Value.Disconect();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }


        /// <summary>
        /// Listen for clients
        /// </summary>
        private void ListenForClients()
        {
            try
            {
                // Loops until the listener is stopped: AcceptTcpClient then throws, and the catch
                // logs it and ends the thread.
                this.tcpListener.Start();
                while (true)
                {
                    m_connection.logMain.Log("WAIT FOR CLIENT");
                    TcpClient client = this.tcpListener.AcceptTcpClient();
                    m_connection.logMain.Log("NEW CLIENT - " + client.Client.RemoteEndPoint.ToString());
                    // Each client gets its own thread running HandleClientComm with the TcpClient
                    // as argument.
                    Thread clientThread = new Thread(new ParameterizedThreadStart(this.HandleClientComm));
                    clientThread.Start(client);
                }
            }
            catch (Exception ex)
            {
                m_connection.logMain.Log(ex, "");
            }
        }

        /// <summary>
        /// Fetches main-server settings and applies them only when their tick stamp is newer than
        /// the last applied one, so unchanged settings cost one query per cycle. A failed fetch
        /// returns early and leaves m_lastTicks unchanged, so the next cycle retries.
        /// </summary>
        private void ControlMainSettings()
        {
            try
            {

                if(MainServer.Properties.Settings.Default.logsmore)
                {
                    m_connection.logMain.Log("CMainS 1");
                }
                GetSettingsMsg msg = m_connection.GetSettings((UInt32)GetSettingsMsg.eSType.MAIN_SERVER, "", "", "");

                if(MainServer.Properties.Settings.Default.logsmore)
                {
                    m_connection.logMain.Log("CMainS 2"
                    + " bRet=" + msg.bRet.ToString() + Environment.NewLine
                    + "msg.m_lastTicks= " + msg.m_lastTicks + "= m_lastTicks" + m_lastTicks);
                }
                if (!msg.bRet)
                    return;

                if (msg.m_lastTicks > m_lastTicks)
                {
                    ServerInfo newInfo = new ServerInfo();
                    newInfo.ParseFromXml(msg.m_settings);

                    if(MainServer.Properties.Settings.Default.logsmore)
                    {
                        m_connection.logMain.Log("BF_AS ");
                    }
                    ApplySettings(newInfo);
                    if(MainServer.Properties.Settings.Default.logsmore)
                    {
                        m_connection.logMain.Log("AF_AS");
                    }
                    // ApplySettings catches its own exceptions, so this stamp is recorded even
                    // when applying threw.
                    m_lastTicks = msg.m_lastTicks;
                }
            }
            catch (Exception ex)
            {
                m_connection.logMain.Log("CMainS ERR" + ex);
            }
        }




        /// <summary>
        /// Uses the same tick scheme as ControlMainSettings: when the custom-parameter stamp grows,
        /// rebuilds five CustomInfo slots from the cp0 to cp4 nodes under customComponents and
        /// restarts the communicators.
        /// </summary>
        private void ControlCustomParamSettings()
        {
            try
            {

                GetSettingsMsg msg = m_connection.GetSettings((UInt32)GetSettingsMsg.eSType.CUSTOM_PARAM, "", "", "");

                if (!msg.bRet)
                    return;

                if (msg.m_lastTicks > m_lastCPTicks)
                {
                    m_infos = new CustomInfo[5];
                    m_infos[0] = new CustomInfo();
                    m_infos[1] = new CustomInfo();
                    m_infos[2] = new CustomInfo();
                    m_infos[3] = new CustomInfo();
                    m_infos[4] = new CustomInfo();

                    GetSettingsMsg msg1 = m_connection.GetSettings((UInt32)GetSettingsMsg.eSType.CUSTOM_PARAM, "", "", "");

                    XmlDocument doc = new XmlDocument();
                    XmlElement root = null;

                    try
                    {
                        doc.LoadXml(msg1.m_settings);
                        root = doc.DocumentElement;
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
                        // Malformed XML returns before m_lastCPTicks is updated, so the next cycle
                        // tries again; m_infos has already been replaced with new slots at this
                        // point.
                        return;
                    }

                    XmlNode customComponents = root.SelectSingleNode("customComponents");
                    // Without a customComponents node the slots keep their constructed defaults.
                    if (customComponents != null)
                    {
                        m_infos[0].ParseFromXml(customComponents.SelectSingleNode("cp0"));
                        m_infos[1].ParseFromXml(customComponents.SelectSingleNode("cp1"));
                        m_infos[2].ParseFromXml(customComponents.SelectSingleNode("cp2"));
                        m_infos[3].ParseFromXml(customComponents.SelectSingleNode("cp3"));
                        m_infos[4].ParseFromXml(customComponents.SelectSingleNode("cp4"));
                    }


                    InitCustomParams();

                    m_lastCPTicks = msg.m_lastTicks;
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }

        /// <summary>
        /// Stops every existing communicator, then builds a fresh dictionary. A slot is used only
        /// when it is named and its m_tcpFill is positive; slots with the same ip:port text share
        /// one communicator, each adding its format, slot index and input details. Communicators
        /// are started only after all slots were added.
        /// </summary>
        private void InitCustomParams()
        {
            try
            {
                if (m_customParamsComunicators != null)
                {
                    foreach (var v in m_customParamsComunicators)
                    {
                        v.Value.Stop();
                    }
                }
                m_customParamsComunicators = new Dictionary<string, CustomParamComunicator>();
                for (int i = 0; i < 5; i++)
                {
                    if (m_infos[i] != null && m_infos[i].GetName() != "" && m_infos[i].m_tcpFill > 0)
                    {
                        string ip = m_infos[i].m_tcpIp;
                        string portS = m_infos[i].m_tcpPort;
                        int port = -1;
                        // On failure int.TryParse sets port to 0, overwriting -1; the dictionary
                        // key still uses the raw port text.
                        int.TryParse(portS, out port);

                        string format = m_infos[i].m_tcpFormat;

                        CustomParamComunicator tmp = null;

                        // Example: slots 1 and 3 with the same ip and port text yield one
                        // communicator holding two parameters.
                        if (!m_customParamsComunicators.TryGetValue(ip + ":" + portS, out tmp))
                        {
                            tmp = new CustomParamComunicator(m_connection, ip, port);
                            m_customParamsComunicators.Add(ip + ":" + portS, tmp);
                        }

                        tmp.AddParam(format, i, m_infos[i].m_inputName, m_infos[i].m_inputType, m_infos[i].m_ifLast, m_infos[i].inp_id);

                    }
                }


                foreach (var v in m_customParamsComunicators)
                {
                    v.Value.Start();
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }

        /// <summary>
        /// Decides whether a new day has begun at the configured m_newDay time rather than at
        /// midnight. Both m_today and now are shifted back by that hour and minute and their dates
        /// compared; with a new-day time of 06:30, 05:00 counts toward the previous day and 07:00
        /// toward the current one, so crossing 06:30 triggers the export and log cleanup. The first
        /// call only records m_today and trims old logs.
        /// </summary>
        private void ControlMidnight()
        {
            try
            {
                DateTime now = DateTime.Now;

                // A value that does not parse as a date-time throws; the catch logs it and the
                // check is skipped for this cycle.
                DateTime pomTS = DateTime.Parse(m_si.m_newDay);
                int hour = pomTS.Hour;
                int minute = pomTS.Minute;
                
                if (bInitMidnight)
                {
                    var td = m_today.AddHours(-hour).AddMinutes(minute == 0 ? 0 : -minute).Date;
                    var tn = now.AddHours(-hour).AddMinutes(minute == 0 ? 0 : -minute).Date;

                    if (td < tn )
                    {
                        m_connection.logMain.Log(string.Format("ControlMidnight TODAY: {0} / NOW: {1}", td, tn));

                        DeleteCTandExport(withexport: true);

                        m_connection.logMain.RemoveLogsOlderThan(1);         
                    }
                }
                // Checked after the block above, so the first call never exports.
                if ( !bInitMidnight)
                {

                    bInitMidnight = true;
                    m_today = DateTime.Now;

                    m_connection.logMain.RemoveLogsOlderThan(1);
                }

            }
            catch (Exception exc)
            {
               Logger.Log(exc, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Exports the carsToday records joined with carresults to an Excel file, then deletes the
        /// exported rows. A null table result returns before anything is written or deleted.
        /// </summary>
        private void DeleteCTandExport(bool withexport)
        {
            try
            {
                m_connection.logMain.Log("DELETEctAndEXP A");
          
                GetTableMSG tableMSG = m_connection.GetTableAsDatasetCustom("select plate,ticksinput,ticksoutput,name, note,company,country,speed from carresults natural join carstoday;");

                if (tableMSG == null) return;

                DataTable dt = tableMSG.GetDatatable();
                // Text columns that receive the formatted times; the tick columns are removed
                // before export.
                dt.Columns.Add(new DataColumn("arival"));
                dt.Columns.Add(new DataColumn("departure"));

                // preserving order of columns (for easier processing)

                dt.Columns["plate"].SetOrdinal(0);
                // After these moves and the removals below, the sheet order is plate, country,
                // arival, departure, note, name, company, speed, minus any dropped optional
                // column.
                dt.Columns["country"].SetOrdinal(1);
                dt.Columns["arival"].SetOrdinal(2);
                dt.Columns["departure"].SetOrdinal(3);
                dt.Columns["note"].SetOrdinal(4);

                // list for detection which columns are empty are mustn't be exported
                List<string> list = new List<string>();
                m_connection.logMain.Log("DELETEctAndEXP B");
                foreach (DataRow dr in dt.Rows)
                {
                    // converting date times from long
                    string tmsInput = "";
                    string tmsOutput = "";

                    long ticksi = 0;
                    long ticksOut = 0;

                    // Zero or unparsable ticks leave the time empty; "ticksInput" finds the
                    // "ticksinput" column because DataTable column lookup falls back to a
                    // case-insensitive match.
                    if (Int64.TryParse(dr["ticksInput"].ToString(), out ticksi) && ticksi != 0)
                    {
                        DateTime tmpTmsInput = new DateTime(ticksi);
                        tmsInput = tmpTmsInput.ToString("dd.MM.yyyy  HH:mm:ss");
                    }

                    if (Int64.TryParse(dr["ticksoutput"].ToString(), out ticksOut) && ticksOut != 0)
                    {
                        DateTime tmpTmsOut = new DateTime(ticksOut);
                        tmsOutput = tmpTmsOut.ToString("dd.MM.yyyy  HH:mm:ss");
                    }

                    dr["departure"] = tmsOutput;
                    dr["arival"] = tmsInput;

                    // checking if there is value in speed
                    int speedi = 0;
                    // Unparsable speed counts as 0, so such rows never mark the speed column as
                    // used.
                    Int32.TryParse(dr["speed"].ToString(), out speedi);


                    // filling list 

                    if (!string.IsNullOrEmpty(dr["country"].ToString())) if (!list.Contains("country")) list.Add("country");
                    // The list records each optional column that has a non-empty value in at least
                    // one row; speed also needs a non-zero number.
                    if (!string.IsNullOrEmpty(dr["name"].ToString())) if (!list.Contains("name")) list.Add("name");
                    if (!string.IsNullOrEmpty(dr["company"].ToString())) if (!list.Contains("company")) list.Add("company");
                    if (!string.IsNullOrEmpty(dr["speed"].ToString()) && speedi != 0) if (!list.Contains("speed")) list.Add("speed");

                }
                m_connection.logMain.Log("DELETEctAndEXP C");

                // removing unused columns
                if (!list.Contains("speed")) dt.Columns.Remove("speed");
                // Optional columns empty in every row are dropped; with no rows at all, all four
                // are dropped.
                if (!list.Contains("country")) dt.Columns.Remove("country");
                if (!list.Contains("name")) dt.Columns.Remove("name");
                if (!list.Contains("company")) dt.Columns.Remove("company");
                m_connection.logMain.Log("DELETEctAndEXP D");
                // changing column names
                dt.Columns["departure"].ColumnName = "ODCHOD";
                // Headings become Slovak upper-case labels; optional ones are renamed only if
                // still present.
                dt.Columns["arival"].ColumnName = "PRÍCHOD";
                if (list.Contains("name")) dt.Columns["name"].ColumnName = "MENO";
                if (list.Contains("company")) dt.Columns["company"].ColumnName = "Spoločnosť".ToUpper();
                dt.Columns["note"].ColumnName = "Poznámka".ToUpper();
                dt.Columns["plate"].ColumnName = "ŠPZ".ToUpper();
                if (list.Contains("country")) dt.Columns["country"].ColumnName = "Štát".ToUpper();
                if (list.Contains("speed")) dt.Columns["speed"].ColumnName = "Rýchlosť".ToUpper();
                // The raw tick columns are removed only after their values were copied into the
                // text columns.
                dt.Columns.Remove("ticksoutput");
                dt.Columns.Remove("ticksInput");
                m_connection.logMain.Log("DELETEctAndEXP E");
                // export to excel

                var workBook = new XLWorkbook();

                // Remove control characters from text values

                foreach (DataRow dr in dt.Rows)
                    for (int index = 0; index < dt.Columns.Count; index++)
                        if (dt.Columns[index].DataType == typeof(String))
                            dr[index] = ReplaceHexadecimalSymbols((string)dr[index]);

                // Control characters are stripped first because most of them are not allowed in
                // the XML inside an xlsx file; the sheet takes its columns and headings from the
                // DataTable.
                var worksheet = workBook.Worksheets.Add(dt);

                // The sheet is password-protected while still letting users filter and sort.
                var ws = worksheet.Protect("123");
                ws.AllowElement(XLSheetProtectionElements.AutoFilter);
                ws.AllowElement(XLSheetProtectionElements.Sort);

                // Saved in the exp folder under the picture path with a dd.MM.yyyy.fff stamp in
                // the name; if SaveAs throws, the catch logs it and the deletion below is skipped.
                string filePath = Path.Combine(m_si.m_PicturePath, "exp", "exp_" + DateTime.Now.ToString("dd.MM.yyyy.fff") + ".xlsx");

                workBook.SaveAs(filePath);

                // Reset before the delete so the query removes rows timed earlier than this moment
                // and the next period starts now.
                m_today = DateTime.Now;

                // Rows with either timestamp non-zero and earlier than m_today are deleted; rows
                // whose both timestamps are zero stay.
                string query = string.Format("DELETE FROM carsToday where id in (SELECT id from ( SELECT ID FROM carsToday JOIN carresults USING(ID) where (ticksInput != 0 AND ticksInput < {0}) OR (ticksOutput != 0 and ticksOutput < {0}) ) AS TABLEPOM)", m_today.Ticks);

                m_connection.CustomExecuteNonQuery(query);
      

                // saved file set as read only
                File.SetAttributes(filePath, FileAttributes.ReadOnly);

            }
            catch (Exception exc)
            {
                m_connection.logMain.Log(exc, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

        }

        /// <summary>
        /// Removes ASCII control characters except tab, line feed and carriage return, plus the
        /// extra character listed last in the class; for example "A\x01B" becomes "AB".
        /// </summary>
        static string ReplaceHexadecimalSymbols(string txt)
        {
            string r = "[\x00-\x08\x0B\x0C\x0E-\x1F\x26]";
            return Regex.Replace(txt, r, "", RegexOptions.Compiled);
        }


        /// <summary>
        /// Runs main settings before the midnight check because ControlMidnight reads
        /// m_si.m_newDay, then custom parameters, repeating every five seconds until bEnd is set.
        /// Each called method catches its own exceptions, so one failing step does not end the
        /// loop.
        /// </summary>
        private void ControlMainSettingsThread()
        {
            try
            {
                while (!bEnd)
                {
                    ControlMainSettings();
                    ControlMidnight();
                    ControlCustomParamSettings();
                    Thread.Sleep(5000);
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }

        /// <summary>
        /// Apply settings which was obtained from database
        /// </summary>
        /// <param name="si"></param>
        private void ApplySettings(ServerInfo si)
        {
            try
            {
                if(MainServer.Properties.Settings.Default.logsmore)
                {
                    m_connection.logMain.Log( "AS 1"
                    + Environment.NewLine + "m_si.m_BarixIP=" + m_si.m_BarixIP
                    + Environment.NewLine + "si.m_BarixIP=" + si.m_BarixIP
                    + Environment.NewLine + "m_si.m_FileFormat=" + m_si.m_FileFormat
                    + Environment.NewLine + "si.m_FileFormat=" + si.m_FileFormat
                    + Environment.NewLine + "m_si.m_pictureFormat=" + m_si.m_pictureFormat
                    + Environment.NewLine + "si.m_pictureFormat=" + si.m_pictureFormat
                    + Environment.NewLine + "m_si.m_writeIntoPicture=" + m_si.m_writeIntoPicture.ToString()
                    + Environment.NewLine + "si.m_writeIntoPicture=" + si.m_writeIntoPicture.ToString()
                    + Environment.NewLine + "m_si.m_PicturePath=" + m_si.m_PicturePath
                    + Environment.NewLine + "si.m_PicturePath=" + si.m_PicturePath
                    );
                }             
                // Each setting is pushed only when it differs from the current m_si; on the first
                // call m_si is the default ServerInfo built in Init, so database values that
                // differ from its defaults are applied then.
                if (m_si.m_BarixIP != si.m_BarixIP)
                {
                    m_barix.Disconect();
                    // A changed relay IP drops the old connection and reconnects on the default
                    // Barix port.
                    m_barix.Connect(si.m_BarixIP, BarixInfo.defaultBarixPort);
                }
                if (m_si.m_FileFormat != si.m_FileFormat)
                {
                    m_connection.SetFileFormat(si.m_FileFormat);
                }
                if (m_si.m_pictureFormat != si.m_pictureFormat)
                {
                    m_connection.SetPictureFormat(si.m_pictureFormat);
                }

                if (m_si.m_writeIntoPicture != si.m_writeIntoPicture)
                {
                    m_connection.SetWriteIntoPicture(si.m_writeIntoPicture);
                }

                if (m_si.m_PicturePath != si.m_PicturePath)
                {
                    m_connection.SetImageDirectory(si.m_PicturePath, true);
                }

                // Replaced only after all setters ran; if one throws, m_si keeps the old values
                // while ControlMainSettings still records the new stamp.
                m_si = si;
            }
            catch (Exception ex)
            {
                m_connection.logMain.Log(ex, "apply settings");
            }
        }

        /// <summary>
        /// Handle with communication between Clients and WorkingThread
        /// </summary>
        /// <param name="client"></param>
        private void HandleClientComm(object client)
        {
            try
            {

                // Connection estabilished, get Network stream and Protobuffer channel and Rpc service
                TcpClient tcpClient = (TcpClient)client;
                // Each client gets its own RPCService instance, registered as the IRPCService
                // handler for this stream.
                NetworkStream clientStream = tcpClient.GetStream();

                RPCService s = new RPCService();
                s.InitMainServer(tcpClient.Client.RemoteEndPoint.ToString());

                ProtoBufRemote.RpcController controller = new ProtoBufRemote.RpcController();
                ProtoBufRemote.RpcServer server = new ProtoBufRemote.RpcServer(controller);
                server.RegisterService<SPZCommons.IRPCService>(s);

                ProtoBufRemote.NetworkStreamRpcChannel channel = new ProtoBufRemote.NetworkStreamRpcChannel(controller, clientStream);
                channel.Start();

                // Copies the current m_si values into the client's service every five seconds, so
                // settings applied by the settings thread reach open sessions within one cycle;
                // exits when bEnd is set or the socket reports it is no longer connected.
                while (!bEnd && tcpClient.Connected)
                {
                
                    s.SetFileFormat(m_si.m_FileFormat);
                    s.SetImageDirectory(m_si.m_PicturePath, false);
                    s.SetPictureFormat(m_si.m_pictureFormat);
                    s.SetWriteIntoPicture(m_si.m_writeIntoPicture);
                    Thread.Sleep(5000);
                }
                m_connection.logMain.Log("CLIENT CONN CLOSE");
                tcpClient.Close();                   
                channel.CloseAndJoin(true);
            }
            catch (Exception ex)
            {
                m_connection.logMain.Log(ex, "");
            }
        }

        /// <summary>
        /// Checking for changes in parking place count and sending data to Barix if needed
        /// </summary>
        private void CheckParkingCount()
        {
            try
            {
                // Starts at -1 so the first count is always sent; afterwards only changes are
                // sent.
                long lastCount = -1;
                while (!bEnd)
                {
                    // Counts rows with an arrival time but no departure time, that is, cars still
                    // parked.
                    long count = m_connection.GetCountofSelect("SELECT id FROM carresults WHERE ticksinput != 0 AND ticksoutput = 0");
                    if (count != lastCount)
                    {
                        SetNewParkingValue((int)count);
                        lastCount = count;
                    }
                    Thread.Sleep(5000);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }

        /// <summary>
        /// Sends new parking place count to Barix. Each digit is sent as the value calculated from the formula FORM = 48 + N, and the whole thing should end with a CR character (0x0D).
        /// </summary>
        /// <param name="value">New value</param>
        private void SetNewParkingValue(int value)
        {
            try
            {
                // Layout: bytes 0 to 9 from m_code, then the hundreds, tens and units digits as
                // ASCII characters, then CR. Example: value 57 gives '0', '5', '7' and 13.
                byte []data = new byte[14];

                m_code.CopyTo(data,0);

                // 48 is the ASCII code of '0', so 48 plus a digit gives that digit's character.
                data[10] = (byte)(48 + value / 100);
                value %= 100;

                data[11] = (byte)(48 + value / 10);
                value %= 10;

                data[12] = (byte)(48 + value);
                
                data[13] = 13;
                m_barix.SendData(data);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
            }
        }
    }
}
