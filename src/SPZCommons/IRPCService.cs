/*
 * Each member has a Connection method of the same name, so the results and failure cases are those
 * of Connection. Some Connection methods are not listed, among them InitMainServer, the image Set
 * methods and the methods that read and clear the TCP response buffer, so callers of this contract
 * can append to that buffer but not read or clear it. The calls that take hwToken, macAddress and
 * ip also record the caller in spzservers.
 */
namespace SPZCommons
{
    /// <summary>
    /// The RPC service that the SPZ servers and the client call on MainServer
    /// </summary>
    public interface IRPCService
    {
        /// <summary>
        /// Loads the stored settings and tests the database; false when the test query fails.
        /// </summary>
        bool Init();
        void ActualizeSettings();
        void ChangeUser(string sUser);
        void ChangePassword(string sPass);
        void ChangeDatabase(string sDatabase);
        void ChangeServer(string sServer);
        void CreateConString();
        void WriteInput(long inputTime, PlateInfo plate, string inputName, int inList, string name, string company, string note, string gate, bool allow, int emergency);
        void WriteOutput(PlateInfo plate, long outputTime, string outputGate, int parkPrice, bool allow, int inList, string name, string company, string note, int emergency);
        /// <summary>
        /// Returns false rather than throwing when the database cannot be reached.
        /// </summary>
        bool SPZTSSTESTCONNECTION();
        void DelCarFromCustomTable(int id_rec, string tablename);
        void DelFromWCAndInsertToCDIorCDOafterInput(string plate, string gate);
        void DelFromWCAndInsertToCDIorCDOafterOutput(string plate, string gate);
        void WriteWaitingCar(long ticks, PlateInfo plate, string gateId, int gateType, DriverInfo driver);
        OutputCandidateMsg GetCandidateForOutput(string plate);
        RetClass GetRealTimeTicks(string hwToken, string macAddress, string ip);
        /// <summary>
        /// Records the caller before reading; bRet false when no settings exist for the type and
        /// mac.
        /// </summary>
        GetSettingsMsg GetSettings(int typeOfSettings, string hwToken, string macAddress, string ip);
        void WriteNewSettings(string newSettings, int typeOfSettings, string macAddress);
        GetTableMSG GetTableAsDataset(string tableName);
        bool SetTableAsDataset(GetTableMSG gtm);
        bool DelRowsFromTableAsDataset(GetTableMSG retMsg);
        /// <summary>
        /// Returns null, not a message with bRet false, when the SQL fails.
        /// </summary>
        GetTableMSG GetTableAsDatasetCustom(string sql);
        GetListMsg GetList(int listType);
        GetCompaniesMsg GetCompanies();
        void UpdateOnePass(int listType, string plate, int value);
        GetTableMSG GetFirstWaiting(string tableName);
        bool DeleteWaitingCar(int id, int action, string plate);
        bool StillExistWaitingCar(int id);
        void WriteWaitingOrder(long ticks, string gateID, int emergency);
        bool DeleteWaitingOrder(string gateID);
        WaitingOrdersMsg GetWaitingOrders();
        /// <summary>
        /// Gives -1 below dtbMinVersion, 1 above dtbVersion and 0 in range.
        /// </summary>
        int CheckDatabase(int dtbVersion, int dtbMinVersion, string hwToken, string macAddress, string ip);
        ServersInfo GetServersInfo();
        void SaveImage(ImageInfoMsg msg);
        ImageInfoMsg GetImage(ImageInfoMsg msg);
        ImagesInfoMsg GetImages(ImageInfoMsg msg);
        UserPermissions CheckUser(string userName, string hashPass);
        bool UpdateRecord(UpdateRecordStruct uStruct);
        /// <summary>
        /// Returns the new user id, or -1 when the insert was ignored.
        /// </summary>
        int CreateUser(string userName, int role, string hashPass, bool edit, bool popup, bool gates, bool delete, bool companies, string gatesss, bool popuphold, string company);
        int DeleteUser(string userName, int id);
        void ChangeUserPass(string userName, string hashPass);
        void WriteLog(string message, string id, long ticks, int msgType, string dateTime);
        bool DelFromCWOandInsertToCarResults(int id_new, int id_old, string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId);
        void InsertToCWOorCR(int id, string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId, string tablename);
        void InsertToOtherTables(int idOfNewrec, string table, string plate, int action, ESPZNotAllowed WhyNotAllowed);
        bool InsertToCR_WithoutIn(string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId, string tablename);
        void CustomExecuteNonQuery(string sql);
        bool SaveCompanies(GetTableMSG gtm);
        void MoveToMirror(int days, int mirrorDays);
        void DeleteImages(int days, string dir);
        void UpdateVersionOfSPZserver(string hwToken, string version);
        string GetVersionOfSPZserver(string hwToken);
        string GetVersionOfMainServer();
        string GetLatestVersion();
        /// <summary>
        /// Upload order: store the parts one by one, then call CheckSumAndInstall, which publishes
        /// them or discards them all.
        /// </summary>
        bool PastePartOfUpdateFile(string file, int size, string fName);
        bool CheckSumAndInstall(long kb, int id);
        /// <summary>
        /// Download order: get the part count first, then fetch offsets 0 to count minus 1.
        /// </summary>
        int GetCountofSizeSPZupdateFile();
        string DownloadPartOfSpzserverUpdate(int count);
        void DelFromSettingsFromSettings(string mac, int type);
        void SaveCustomParam(string data, string gateID, int paramNumber, int inputType, bool bIfLast);
        long GetCountofSelect(string str);
        string GetHWTokenORFail(string ip);
        /// <summary>
        /// Appends to the single buffer shared by all Connection instances in the process.
        /// </summary>
        void ResponseFromTcpAcquired(string responseString);
        void RestartSPZserver();
    }
}
