/*
 * Reads and writes the car-entry database over MySQL, using MySqlConnector. Each public method
 * builds one SQL text with positional ? markers and goes through Run, which opens a fresh
 * connection from m_conString, runs the command and disposes the connection before returning.
 * m_conString stays empty until Init, InitMainServer or ActualizeSettings has read the stored
 * settings, or until CreateConString has run after the Change setters, so one of them must come
 * first. TableMsg turns query results into GetTableMSG messages that carry the rows as XML.
 * Pictures are written to disk under m_imageDirectory and indexed in the images table, and update
 * packages are kept as Base64 parts in updateparts.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using MySqlConnector;

namespace SPZCommons
{
    /// <summary>
    /// Connection to the SPZ database: everything MainServer and its RPC clients keep
    /// </summary>
    public class Connection
    {
        /// <summary>
        /// Log used by SPZTSSTESTCONNECTION, GetTableAsDatasetCustom, DeleteWaitingCar and
        /// RestartSPZserver; InitMainServer replaces it with one named after its argument.
        /// </summary>
        public LogFile logMain = new LogFile("Connection");

        // answers of the TCP devices handed in by the SPZ servers, shared by all connections
        static readonly StringBuilder m_response = new StringBuilder();

        private bool m_bRemote;
        private string m_server = "";
        private string m_database = "";
        private string m_user = "";
        private string m_password = "";
        /// <summary>
        /// Rebuilt by CreateConString whenever a part changes; Run reads it for every new
        /// connection, so a change takes effect on the next call while calls already running keep
        /// their connection.
        /// </summary>
        private string m_conString = "";

        /// <summary>
        /// Composite format for picture file names in SaveImage: {0} is the plate, {1} the capture
        /// time as a DateTime and {2} the gate, and the extension is appended from m_pictureFormat;
        /// with this default, plate ABC123 gives the time as yyyyMMdd_HHmmss followed by
        /// _ABC123.jpg.
        /// </summary>
        private string m_fileFormat = "{1:yyyyMMdd_HHmmss}_{0}";
        /// <summary>
        /// Chooses both the file extension and the encoder in SaveImage: png and bmp select those
        /// encoders, and any other text still writes JPEG data.
        /// </summary>
        private string m_pictureFormat = "jpg";
        /// <summary>
        /// When true, SaveImage draws the plate and time onto the picture before saving it.
        /// </summary>
        private bool m_writeIntoPicture = false;
        /// <summary>
        /// Folder that SaveImage writes into; while it is empty, Path.Combine yields a bare file
        /// name relative to the working directory.
        /// </summary>
        private string m_imageDirectory = "";

        // file name of the newest update of the SPZ servers
        const string m_latestUpdate = "(SELECT fname FROM updates ORDER BY id DESC LIMIT 1)";

        public Connection(bool bRemote)
        {
            m_bRemote = bRemote;
        }

        #region helpers

        // runs one command on its own connection
        private T Run<T>(string sql, object[] args, Func<MySqlCommand, T> run)
        {
            // One connection per call, disposed when the using block ends, so the delegate must
            // finish all reading before it returns.
            using (MySqlConnection con = new MySqlConnection(m_conString))
            {
                con.Open();
                MySqlCommand cmd = new MySqlCommand(sql, con);
                // Parameters are unnamed and bind by position to the ? markers, so args must
                // follow the order of the markers in sql.
                foreach (object a in args)
                    cmd.Parameters.Add(new MySqlParameter { Value = a });
                // The delegate's result is produced inside the using block, so a reader still sees
                // an open connection; an exception from the delegate propagates after the
                // connection is disposed.
                return run(cmd);
            }
        }

        private int Execute(string sql, params object[] args)
        {
            return Run(sql, args, cmd => cmd.ExecuteNonQuery());
        }

        private object Scalar(string sql, params object[] args)
        {
            object o = Run(sql, args, cmd => cmd.ExecuteScalar());
            // ExecuteScalar gives null when there is no row and DBNull for a NULL value; both
            // reach callers as null, which is what their ?? fallbacks and Convert calls rely on
            // (Convert.ToInt32(null) is 0).
            return o == DBNull.Value ? null : o;
        }

        private DataTable Table(string sql, params object[] args)
        {
            return Run(sql, args, cmd =>
            {
                DataTable dt = new DataTable();
                // Load copies every row before the reader and connection are disposed, so the
                // returned table needs no open connection.
                using (MySqlDataReader r = cmd.ExecuteReader())
                    dt.Load(r);
                return dt;
            });
        }

        private T TableMsg<T>(string tableName, string sql, params object[] args) where T : GetTableMSG, new()
        {
            // The name must be set before SetDatatable, which renames the DataTable to m_tableName
            // and writes that name into the XML.
            T msg = new T { m_tableName = tableName };
            msg.SetDatatable(Table(sql, args));
            return msg;
        }

        // moves the rows of a table matching the condition into another table of the same columns
        private int MoveRows(string from, string to, string where, params object[] args)
        {
            // The condition appears in both statements, each with its own ? markers, so args is
            // sent twice: plate P and gate G become P, G, P, G. SELECT * requires both tables to
            // have the same columns in the same order, and REPLACE overwrites target rows whose
            // key clashes. Both statements run as one command, so the count returned covers both
            // together.
            return Execute("REPLACE INTO " + to + " SELECT * FROM " + from + " WHERE " + where + "; DELETE FROM " + from + " WHERE " + where, args.Concat(args).ToArray());
        }

        private ImageInfoMsg ReadImage(DataRow dr)
        {
            // The picture bytes come from the file named in the row; File.ReadAllBytes throws if
            // that file is gone, which fails the whole GetImage or GetImages call.
            return new ImageInfoMsg { bRet = true, m_recId = (int)dr["recid"], m_bInput = (bool)dr["input"], m_path = (string)dr["path"], m_data = File.ReadAllBytes((string)dr["path"]) };
        }

        // records a SPZ server that calls with its hwToken
        private void RegisterServer(string hwToken, string macAddress, string ip)
        {
            // A null or empty token is not recorded. Otherwise the row is inserted or, on a key
            // clash, refreshed with the current mac, ip and ticks (DateTime.Now.Ticks, in 100 ns
            // units), so ticks records when this server last called.
            if (!string.IsNullOrEmpty(hwToken))
                Execute("INSERT INTO spzservers (hwtoken, mac, ip, ticks) VALUES (?, ?, ?, ?) ON DUPLICATE KEY UPDATE mac = VALUES(mac), ip = VALUES(ip), ticks = VALUES(ticks)", hwToken, macAddress, ip, DateTime.Now.Ticks);
        }

        #endregion

        #region connection

        public bool InitMainServer(string name)
        {
            // The log is replaced before Init, so a failed connection test is already logged under
            // the given name.
            logMain = new LogFile(name);
            return Init();
        }

        public bool Init()
        {
            // Settings come first because the test query needs the connection string they produce;
            // the result is the test result, and no exception escapes.
            ActualizeSettings();
            return SPZTSSTESTCONNECTION();
        }

        public void ActualizeSettings()
        {
            m_server = Settings.GetValue("server", 2);
            m_database = Settings.GetValue("database", 2);
            m_user = Settings.GetValue("user", 2);
            // A non-empty password is passed through Crypto.DecryptString, which expects Base64
            // and throws otherwise; an empty value is used as it is.
            string pass = Settings.GetValue("password", 2);
            if (pass != "")
                Crypto.DecryptString(ref pass, pass);
            m_password = pass;
            CreateConString();
        }

        public void ChangeUser(string sUser)
        {
            // Each Change method updates one part and rebuilds the connection string at once; the
            // next database call uses it without any new connection test.
            m_user = sUser;
            CreateConString();
        }

        public void ChangePassword(string sPass)
        {
            m_password = sPass;
            CreateConString();
        }

        public void ChangeDatabase(string sDatabase)
        {
            m_database = sDatabase;
            CreateConString();
        }

        public void ChangeServer(string sServer)
        {
            m_server = sServer;
            CreateConString();
        }

        public void CreateConString()
        {
            // The builder quotes each value, so a password that contains ; or = still yields a
            // valid connection string.
            m_conString = new MySqlConnectionStringBuilder { Server = m_server, Database = m_database, UserID = m_user, Password = m_password }.ConnectionString;
        }

        public bool SPZTSSTESTCONNECTION()
        {
            try
            {
                // Any failure, from a bad connection string to a refused login, is logged and
                // turned into false; unlike most methods here, this one does not throw.
                return Scalar("SELECT 1") != null;
            }
            catch (Exception ex)
            {
                logMain.Log(ex, "SPZTSSTESTCONNECTION");
                return false;
            }
        }

        #endregion

        #region tables

        public GetTableMSG GetTableAsDataset(string tableName)
        {
            // tableName goes into the SQL text as it is, and it also becomes the name of the
            // returned table.
            return TableMsg<GetTableMSG>(tableName, "SELECT * FROM " + tableName);
        }

        public GetTableMSG GetTableAsDatasetCustom(string sql)
        {
            try
            {
                // On error this returns null instead of a message with bRet false, so callers must
                // check for null.
                return TableMsg<GetTableMSG>("custom", sql);
            }
            catch (Exception ex)
            {
                logMain.Log(ex, "GetTableAsDatasetCustom " + sql);
                return null;
            }
        }

        public bool SetTableAsDataset(GetTableMSG gtm)
        {
            DataTable dt = gtm.GetDatatable();
            // Column names come from the DataTable, so each of its columns must exist in the
            // target table; every row becomes one REPLACE on its own connection, with ItemArray
            // values in the same column order.
            string cols = string.Join(", ", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            string values = string.Join(", ", dt.Columns.Cast<DataColumn>().Select(c => "?"));
            foreach (DataRow dr in dt.Rows)
                Execute("REPLACE INTO " + gtm.m_tableName + " (" + cols + ") VALUES (" + values + ")", dr.ItemArray);
            // An empty table executes nothing and still returns true; a failing row throws and
            // leaves the rows before it written.
            return true;
        }

        public bool DelRowsFromTableAsDataset(GetTableMSG retMsg)
        {
            foreach (DataRow dr in retMsg.GetDatatable().Rows)
                Execute("DELETE FROM " + retMsg.m_tableName + " WHERE id = ?", dr["id"]);
            return true;
        }

        public void CustomExecuteNonQuery(string sql)
        {
            // Runs the text without parameters and discards the affected-row count.
            Execute(sql);
        }

        public long GetCountofSelect(string str)
        {
            // Counts by loading every result row into memory rather than by COUNT: a select that
            // returns 3 rows gives 3.
            return Table(str).Rows.Count;
        }

        #endregion

        #region settings and servers

        public GetSettingsMsg GetSettings(long typeOfSettings, string hwToken, string macAddress, string ip)
        {
            // Each settings request also records the caller in spzservers.
            RegisterServer(hwToken, macAddress, ip);
            DataTable dt = Table("SELECT settings, ticks FROM settings WHERE type = ? AND mac = ?", typeOfSettings, macAddress);
            // bRet false means no row for this type and mac. Otherwise the first matching row is
            // used, and a NULL settings or ticks column makes the cast throw.
            if (dt.Rows.Count == 0)
                return new GetSettingsMsg { bRet = false };
            return new GetSettingsMsg { bRet = true, m_settings = (string)dt.Rows[0]["settings"], m_lastTicks = (long)dt.Rows[0]["ticks"] };
        }

        public void WriteNewSettings(string newSettings, int typeOfSettings, string macAddress)
        {
            // A row with a clashing key is overwritten, and the new ticks become the m_lastTicks
            // that GetSettings returns.
            Execute("REPLACE INTO settings (type, mac, settings, ticks) VALUES (?, ?, ?, ?)", typeOfSettings, macAddress, newSettings, DateTime.Now.Ticks);
        }

        public void DelFromSettingsFromSettings(string mac, int type)
        {
            Execute("DELETE FROM settings WHERE type = ? AND mac = ?", type, mac);
        }

        public RetClass GetRealTimeTicks(string hwToken, string macAddress, string ip)
        {
            RegisterServer(hwToken, macAddress, ip);
            // The ticks are this process's local clock at the moment of the call.
            return new RetClass { bRet = true, m_ticks = DateTime.Now.Ticks };
        }

        public int CheckDatabase(int dtbVersion, int dtbMinVersion, string hwToken, string macAddress, string ip)
        {
            RegisterServer(hwToken, macAddress, ip);
            // An empty dbversion table gives NULL, which Scalar turns into null and Convert then
            // into 0.
            int version = Convert.ToInt32(Scalar("SELECT MAX(version) FROM dbversion"));
            // Gives -1 below dtbMinVersion, 1 above dtbVersion and 0 otherwise: with minimum 3 and
            // maximum 5, version 2 gives -1, 6 gives 1 and 4 gives 0.
            return version < dtbMinVersion ? -1 : version > dtbVersion ? 1 : 0;
        }

        public ServersInfo GetServersInfo()
        {
            return TableMsg<ServersInfo>("spzservers", "SELECT * FROM spzservers");
        }

        public string GetHWTokenORFail(string ip)
        {
            // FAIL is returned when no server row has this ip or its token is NULL; if several
            // rows share the ip, whichever row MySQL returns first is used.
            return (string)Scalar("SELECT hwtoken FROM spzservers WHERE ip = ?", ip) ?? "FAIL";
        }

        public void UpdateVersionOfSPZserver(string hwToken, string version)
        {
            Execute("UPDATE spzservers SET version = ? WHERE hwtoken = ?", version, hwToken);
        }

        public string GetVersionOfSPZserver(string hwToken)
        {
            // An empty string when the token is unknown or no version has been stored for it.
            return (string)Scalar("SELECT version FROM spzservers WHERE hwtoken = ?", hwToken) ?? "";
        }

        public string GetVersionOfMainServer()
        {
            // Reads the version of the loaded assembly named MainServer; First throws
            // InvalidOperationException if no such assembly is loaded in this process.
            return AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "MainServer").GetName().Version.ToString();
        }

        #endregion

        #region cars

        public void WriteInput(long inputTime, PlateInfo plate, string inputName, int inList, string name, string company, string note, string gate, bool allow, int emergency)
        {
            // Opens a car entry by writing only the input-side columns; GetCandidateForOutput and
            // WriteOutput treat a row whose ticksoutput is 0 as still open.
            Execute("INSERT INTO carresults (plate, country, speed, ticksinput, inputname, inlist, name, company, note, inputgate, allowinput, emergency) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                plate.m_plate, plate.m_country, plate.m_speed, inputTime, inputName, inList, name, company, note, gate, allow, emergency);
        }

        public OutputCandidateMsg GetCandidateForOutput(string plate)
        {
            // Picks the newest row (highest id) for the plate that has an input time and no output
            // yet; older open rows for the same plate are ignored.
            DataTable dt = Table("SELECT id, ticksinput, inputgate, name, company, note FROM carresults WHERE plate = ? AND ticksinput != 0 AND ticksoutput = 0 ORDER BY id DESC LIMIT 1", plate);
            if (dt.Rows.Count == 0)
                return new OutputCandidateMsg { bRet = false };
            DataRow dr = dt.Rows[0];
            // The direct casts need non-NULL columns; a NULL name, company, note or inputgate
            // throws InvalidCastException.
            return new OutputCandidateMsg { bRet = true, m_id = (int)dr["id"], m_ticksInput = (long)dr["ticksinput"], m_inputGate = (string)dr["inputgate"], m_name = (string)dr["name"], m_company = (string)dr["company"], m_note = (string)dr["note"] };
        }

        public void WriteOutput(PlateInfo plate, long outputTime, string outputGate, int parkPrice, bool allow, int inList, string name, string company, string note, int emergency)
        {
            // The list is ordered to serve both statements: the UPDATE uses the first nine values
            // for SET and plate.m_plate for WHERE, and the INSERT appends country and speed to the
            // same list.
            object[] values = { outputTime, outputGate, parkPrice, allow, inList, name, company, note, emergency, plate.m_plate };
            // Closes the newest open entry for the plate; when the UPDATE reports no row, the car
            // is recorded as a new row that has only output-side columns.
            if (Execute("UPDATE carresults SET ticksoutput = ?, outputgate = ?, parkprice = ?, allowoutput = ?, inlist = ?, name = ?, company = ?, note = ?, emergency = ? WHERE plate = ? AND ticksinput != 0 AND ticksoutput = 0 ORDER BY id DESC LIMIT 1", values) == 0)
                Execute("INSERT INTO carresults (ticksoutput, outputgate, parkprice, allowoutput, inlist, name, company, note, emergency, plate, country, speed) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", values.Concat(new object[] { plate.m_country, plate.m_speed }).ToArray());
        }

        public void InsertToCWOorCR(int id, string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId, string tablename)
        {
            // tablename goes into the SQL as it is, and the caller supplies the id instead of
            // letting the table generate one.
            Execute("INSERT INTO " + tablename + " (id, plate, company, name, note, ticksinput, inputgate) VALUES (?, ?, ?, ?, ?, ?, ?)", id, txtPlate, txtCompany, txtName, txtNote, mTicks, mGateId);
        }

        public bool DelFromCWOandInsertToCarResults(int id_new, int id_old, string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId)
        {
            // Copies entry id_old from carswithoutoutput into carresults under id_new, with the
            // new output data and the stored input columns, then deletes the source row. Both
            // statements share one command, so the count is their sum: 1 inserted plus 1 deleted
            // gives 2 and true, while a missing id_old gives 0 and false.
            return Execute("INSERT INTO carresults (id, plate, company, name, note, ticksoutput, outputgate, country, speed, ticksinput, inputname, inputgate, inlist, allowinput, emergency) "
                + "SELECT ?, ?, ?, ?, ?, ?, ?, country, speed, ticksinput, inputname, inputgate, inlist, allowinput, emergency FROM carswithoutoutput WHERE id = ?; DELETE FROM carswithoutoutput WHERE id = ?",
                id_new, txtPlate, txtCompany, txtName, txtNote, mTicks, mGateId, id_old, id_old) > 1;
        }

        public bool InsertToCR_WithoutIn(string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId, string tablename)
        {
            // Records an output with no input-side columns; true when exactly one row was
            // inserted.
            return Execute("INSERT INTO " + tablename + " (plate, company, name, note, ticksoutput, outputgate) VALUES (?, ?, ?, ?, ?, ?)", txtPlate, txtCompany, txtName, txtNote, mTicks, mGateId) == 1;
        }

        public void InsertToOtherTables(int idOfNewrec, string table, string plate, int action, ESPZNotAllowed WhyNotAllowed)
        {
            // The reason is stored as the integer value of the enum.
            Execute("INSERT INTO " + table + " (id, plate, action, reason) VALUES (?, ?, ?, ?)", idOfNewrec, plate, action, (int)WhyNotAllowed);
        }

        public void DelCarFromCustomTable(int id_rec, string tablename)
        {
            Execute("DELETE FROM " + tablename + " WHERE id = ?", id_rec);
        }

        public bool UpdateRecord(UpdateRecordStruct uStruct)
        {
            // Only plate, name, company and note change; true when the UPDATE reports at least one
            // row.
            return Execute("UPDATE " + uStruct.m_table + " SET plate = ?, name = ?, company = ?, note = ? WHERE id = ?", uStruct.m_plate, uStruct.m_name, uStruct.m_company, uStruct.m_note, uStruct.m_id) > 0;
        }

        public void MoveToMirror(int days, int mirrorDays)
        {
            // GREATEST takes the later of the two times, so an open entry (ticksoutput 0) is
            // judged by its input time. With days 30, an entry in 40 days ago and out 10 days ago
            // stays, while one that came in 40 days ago and is still open moves.
            MoveRows("carresults", "carresultsmirror", "GREATEST(ticksinput, ticksoutput) < ?", DateTime.Now.AddDays(-days).Ticks);
            // The mirror then keeps only mirrorDays of history; if mirrorDays is shorter than
            // days, rows just moved are deleted at once.
            Execute("DELETE FROM carresultsmirror WHERE GREATEST(ticksinput, ticksoutput) < ?", DateTime.Now.AddDays(-mirrorDays).Ticks);
        }

        #endregion

        #region waiting cars

        public void WriteWaitingCar(long ticks, PlateInfo plate, string gateId, int gateType, DriverInfo driver)
        {
            // Queues a car at a gate together with its driver data; GetFirstWaiting reads the
            // queue back in id order.
            Execute("INSERT INTO waitingcars (ticks, plate, country, gate, gatetype, name, company, note) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                ticks, plate.m_plate, plate.m_country, gateId, gateType, driver.m_name, driver.m_company, driver.m_note);
        }

        public GetTableMSG GetFirstWaiting(string tableName)
        {
            // Returns only the row with the smallest id; an empty table gives a message with no
            // rows, which still has bRet true.
            return TableMsg<GetTableMSG>(tableName, "SELECT * FROM " + tableName + " ORDER BY id LIMIT 1");
        }

        public bool StillExistWaitingCar(int id)
        {
            return GetCountofSelect("SELECT id FROM waitingcars WHERE id = " + id) > 0;
        }

        public bool DeleteWaitingCar(int id, int action, string plate)
        {
            // The log line is written before the delete, so it appears even when no row is
            // removed; action is used only in the log.
            logMain.Log("DeleteWaitingCar " + id + " action " + action + " " + plate);
            // True when at least one row was deleted.
            return Execute("DELETE FROM waitingcars WHERE id = ?", id) > 0;
        }

        public void DelFromWCAndInsertToCDIorCDOafterInput(string plate, string gate)
        {
            // Moves every waiting row for this plate and gate into cdi; the method below does the
            // same into cdo.
            MoveRows("waitingcars", "cdi", "plate = ? AND gate = ?", plate, gate);
        }

        public void DelFromWCAndInsertToCDIorCDOafterOutput(string plate, string gate)
        {
            MoveRows("waitingcars", "cdo", "plate = ? AND gate = ?", plate, gate);
        }

        public void WriteWaitingOrder(long ticks, string gateID, int emergency)
        {
            // A row whose key clashes with the new one is replaced rather than duplicated.
            Execute("REPLACE INTO waitingorders (gate, ticks, emergency) VALUES (?, ?, ?)", gateID, ticks, emergency);
        }

        public bool DeleteWaitingOrder(string gateID)
        {
            // True when a row for the gate existed.
            return Execute("DELETE FROM waitingorders WHERE gate = ?", gateID) > 0;
        }

        public WaitingOrdersMsg GetWaitingOrders()
        {
            return TableMsg<WaitingOrdersMsg>("waitingorders", "SELECT * FROM waitingorders");
        }

        #endregion

        #region lists, companies, users, log

        public GetListMsg GetList(int listType)
        {
            return TableMsg<GetListMsg>("lists", "SELECT * FROM lists WHERE listtype = ?", listType);
        }

        public void UpdateOnePass(int listType, string plate, int value)
        {
            // Sets value on every row that matches the list type and plate; when none matches,
            // nothing is added.
            Execute("UPDATE lists SET value = ? WHERE listtype = ? AND plate = ?", value, listType, plate);
        }

        public GetCompaniesMsg GetCompanies()
        {
            return TableMsg<GetCompaniesMsg>("companies", "SELECT * FROM companies");
        }

        public bool SaveCompanies(GetTableMSG gtm)
        {
            // Replaces whatever table name the caller sent, so these rows can only go into
            // companies.
            gtm.m_tableName = "companies";
            return SetTableAsDataset(gtm);
        }

        public UserPermissions CheckUser(string userName, string hashPass)
        {
            // The caller passes the password already hashed, and SQL compares it for equality.
            DataTable dt = Table("SELECT * FROM users WHERE name = ? AND hashpass = ?", userName, hashPass);
            // bRet false covers both an unknown name and a wrong hash.
            if (dt.Rows.Count == 0)
                return new UserPermissions { bRet = false };
            DataRow dr = dt.Rows[0];
            // Columns are cast directly, so a NULL in any of them throws InvalidCastException.
            return new UserPermissions
            {
                bRet = true, m_id = (int)dr["id"], m_role = (int)dr["role"], m_edit = (bool)dr["edit"], m_popup = (bool)dr["popup"], m_gates = (bool)dr["gates"],
                m_delete = (bool)dr["del"], m_companies = (bool)dr["companies"], m_gatesss = (string)dr["gatesss"], m_popuphold = (bool)dr["popuphold"], m_company = (string)dr["company"]
            };
        }

        public int CreateUser(string userName, int role, string hashPass, bool edit, bool popup, bool gates, bool delete, bool companies, string gatesss, bool popuphold, string company)
        {
            // Both statements run as one command. The INSERT yields no result set, so
            // ExecuteScalar returns the SELECT value: the id generated by the insert, or -1 when
            // INSERT IGNORE skipped the row, for example on a duplicate key, because ROW_COUNT()
            // is then 0.
            return Convert.ToInt32(Scalar("INSERT IGNORE INTO users (name, role, hashpass, edit, popup, gates, del, companies, gatesss, popuphold, company) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?); "
                + "SELECT IF(ROW_COUNT() > 0, LAST_INSERT_ID(), -1)", userName, role, hashPass, edit, popup, gates, delete, companies, gatesss, popuphold, company));
        }

        public int DeleteUser(string userName, int id)
        {
            // Both name and id must match; the result is the number of deleted rows, 0 when none
            // matched.
            return Execute("DELETE FROM users WHERE name = ? AND id = ?", userName, id);
        }

        public void ChangeUserPass(string userName, string hashPass)
        {
            // Changes the hash on every row with this name.
            Execute("UPDATE users SET hashpass = ? WHERE name = ?", hashPass, userName);
        }

        public void WriteLog(string message, string id, long ticks, int msgType, string dateTime)
        {
            // dateTime is stored as the text given, next to ticks.
            Execute("INSERT INTO logs (message, sender, ticks, msgtype, datetime) VALUES (?, ?, ?, ?, ?)", message, id, ticks, msgType, dateTime);
        }

        #endregion

        #region images

        public void SetFileFormat(string fileFormat)
        {
            m_fileFormat = fileFormat;
        }

        public void SetPictureFormat(string pictureFormat)
        {
            m_pictureFormat = pictureFormat;
        }

        public void SetWriteIntoPicture(bool writeIntoPicture)
        {
            m_writeIntoPicture = writeIntoPicture;
        }

        public void SetImageDirectory(string directory, bool bCreate)
        {
            m_imageDirectory = directory;
            // Creates the exp subfolder, and the folder itself if needed;
            // Directory.CreateDirectory does nothing when they already exist.
            if (bCreate)
                Directory.CreateDirectory(Path.Combine(directory, "exp"));
        }

        public void SaveImage(ImageInfoMsg msg)
        {
            // msg.m_ticks becomes the DateTime for {1}; two pictures whose fields format to the
            // same name are written to the same file.
            string path = Path.Combine(m_imageDirectory, string.Format(m_fileFormat, msg.m_plate, new DateTime(msg.m_ticks), msg.m_gate) + "." + m_pictureFormat);
            // m_data must hold a format GDI+ can decode, or FromStream throws ArgumentException;
            // drawing and saving then work on a new Bitmap copy of the decoded image.
            using (Image image = Image.FromStream(new MemoryStream(msg.m_data)))
            using (Bitmap bmp = new Bitmap(image))
            {
                if (m_writeIntoPicture)
                    using (Graphics g = Graphics.FromImage(bmp))
                    using (Font font = new Font(FontFamily.GenericSansSerif, 12))
                        g.DrawString(msg.m_plate + " " + new DateTime(msg.m_ticks), font, Brushes.Yellow, 5, 5);
                bmp.Save(path, m_pictureFormat == "png" ? ImageFormat.Png : m_pictureFormat == "bmp" ? ImageFormat.Bmp : ImageFormat.Jpeg);
            }
            // The index row is written only after the file is saved, so a failed save leaves no
            // row.
            Execute("INSERT INTO images (recid, input, path) VALUES (?, ?, ?)", msg.m_recId, msg.m_bInput, path);
        }

        public ImageInfoMsg GetImage(ImageInfoMsg msg)
        {
            // Takes the newest picture (highest id) for the record and direction, then reads its
            // bytes from disk through ReadImage.
            DataTable dt = Table("SELECT * FROM images WHERE recid = ? AND input = ? ORDER BY id DESC LIMIT 1", msg.m_recId, msg.m_bInput);
            return dt.Rows.Count == 0 ? new ImageInfoMsg { bRet = false } : ReadImage(dt.Rows[0]);
        }

        public ImagesInfoMsg GetImages(ImageInfoMsg msg)
        {
            // Returns all pictures of the record, input and output alike, each read from disk; an
            // unknown recid gives an empty list.
            return new ImagesInfoMsg { m_images = Table("SELECT * FROM images WHERE recid = ?", msg.m_recId).Rows.Cast<DataRow>().Select(ReadImage).ToList() };
        }

        public void DeleteImages(int days, string dir)
        {
            // Walks dir and every subfolder, testing the last write time: days 7 removes files not
            // written in the last 7 days.
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-days))
                {
                    File.Delete(f);
                    // The row is matched by the exact path text, so it is removed only when dir is
                    // written the same way as the m_imageDirectory used by SaveImage.
                    Execute("DELETE FROM images WHERE path = ?", f);
                }
        }

        #endregion

        #region updates of the SPZ servers

        public bool PastePartOfUpdateFile(string file, int size, string fName)
        {
            // size is the expected text length of this part; a part of any other length is refused
            // and not stored.
            if (file.Length != size)
                return false;
            // Parts are stored in arrival order, and that id order is the order in which
            // DownloadPartOfSpzserverUpdate later serves them.
            Execute("INSERT INTO updateparts (fname, part) VALUES (?, ?)", fName, file);
            return true;
        }

        public bool CheckSumAndInstall(long kb, int id)
        {
            // The file checked is the one named by the most recently stored part.
            string fName = (string)Scalar("SELECT fname FROM updateparts ORDER BY id DESC LIMIT 1");
            // Decodes each part from Base64, sums the bytes and rounds up to whole KiB: parts of
            // 1500 and 1000 bytes give 2500 / 1024 = 2.44, so kb must be 3.
            if (Convert.ToInt64(Scalar("SELECT CEIL(SUM(LENGTH(FROM_BASE64(part))) / 1024) FROM updateparts WHERE fname = ?", fName)) == kb)
            {
                // Only now does the file appear in updates, the table that GetLatestVersion and
                // m_latestUpdate read.
                Execute("REPLACE INTO updates (id, fname, kb, ticks) VALUES (?, ?, ?, ?)", id, fName, kb, DateTime.Now.Ticks);
                return true;
            }
            // On a mismatch, every part of this file is deleted, so the upload has to start from
            // the first part again.
            Execute("DELETE FROM updateparts WHERE fname = ?", fName);
            return false;
        }

        public string GetLatestVersion()
        {
            // The highest update id as text; an empty updates table gives an empty string.
            return Convert.ToString(Scalar("SELECT MAX(id) FROM updates"));
        }

        public int GetCountofSizeSPZupdateFile()
        {
            // Counts the stored parts of the newest update (highest id in updates); a download
            // asks DownloadPartOfSpzserverUpdate for offsets 0 up to this count minus 1.
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM updateparts WHERE fname = " + m_latestUpdate));
        }

        public string DownloadPartOfSpzserverUpdate(int count)
        {
            // count is a zero-based offset in id order: 0 returns the first part and 2 the third,
            // while an offset past the end returns null.
            return (string)Scalar("SELECT part FROM updateparts WHERE fname = " + m_latestUpdate + " ORDER BY id LIMIT ?, 1", count);
        }

        public void RestartSPZserver()
        {
            try
            {
                // Stops and starts the local Windows service named SPZServer, waiting up to 5
                // seconds for each state; any error, including a timeout or a service that is not
                // running, is logged and the remaining steps are skipped.
                ServiceController sc = new ServiceController("SPZServer");
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                logMain.Log(ex, "RestartSPZserver");
            }
        }

        #endregion

        #region custom parameters

        public void SaveCustomParam(string data, string gateID, int paramNumber, int inputType, bool bIfLast)
        {
            // Stamps the value with the current ticks; a write whose key clashes with a stored row
            // replaces it.
            Execute("REPLACE INTO customparams (gate, param, value, inputtype, iflast, ticks) VALUES (?, ?, ?, ?, ?, ?)", gateID, paramNumber, data, inputType, bIfLast, DateTime.Now.Ticks);
        }

        public void ResponseFromTcpAcquired(string responseString)
        {
            // Appends without a separator, so successive answers run together in the buffer.
            lock (m_response)
                m_response.Append(responseString);
        }

        public string Get_ResponseFromTcpAcquired()
        {
            // Returns a snapshot; text appended afterwards is not in it.
            lock (m_response)
                return m_response.ToString();
        }

        public void Clear_ResponseFromTcpAcquired(int begin, int end)
        {
            lock (m_response)
                m_response.Remove(begin, end - begin);
        }

        #endregion
    }
}
