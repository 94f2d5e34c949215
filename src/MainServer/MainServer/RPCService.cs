/*
 * Exposes the operations of SPZCommons.Connection through the IRPCService interface. Each member
 * is an explicit interface implementation that passes its arguments, in order, to the base member
 * of the same name and returns its result unchanged, so the class adds no logic. Being explicit,
 * these members are reachable only through an IRPCService reference, and the base. calls run
 * Connection's own implementations directly.
 */
using SPZCommons;

namespace MainServer
{
  class RPCService : SPZCommons.Connection, SPZCommons.IRPCService
  {
    /// <summary>
    /// Passes false to the Connection constructor; the meaning of that flag lies in Connection.
    /// </summary>
    public RPCService()
      : base(false)
    {
    }

    bool IRPCService.Init()
    {
      // The bool from Connection's Init is returned as is, so callers must check it themselves.
      return base.Init();
    }

    void IRPCService.ActualizeSettings()
    {
      base.ActualizeSettings();
    }

    void IRPCService.ChangeUser(string sUser)
    {
      base.ChangeUser(sUser);
    }

    void IRPCService.ChangePassword(string sPass)
    {
      base.ChangePassword(sPass);
    }

    void IRPCService.ChangeDatabase(string sDatabase)
    {
      base.ChangeDatabase(sDatabase);
    }

    void IRPCService.ChangeServer(string sServer)
    {
      base.ChangeServer(sServer);
    }

    void IRPCService.CreateConString()
    {
      base.CreateConString();
    }

    /// <summary>
    /// WriteInput takes time before plate while WriteOutput below takes plate before time; each
    /// forwards in its own order, so argument order must follow the matching Connection signature.
    /// </summary>
    void IRPCService.WriteInput(long inputTime, PlateInfo plate, string inputName, int inList, string name, string company, string note, string gate, bool allow, int emergency)
    {
      base.WriteInput(inputTime, plate, inputName, inList, name, company, note, gate, allow, emergency);
    }

    void IRPCService.WriteOutput(PlateInfo plate, long outputTime, string outputGate, int parkPrice, bool allow, int inList, string name, string company, string note, int emergency)
    {
      base.WriteOutput(plate, outputTime, outputGate, parkPrice, allow, inList, name, company, note, emergency);
    }

    bool IRPCService.SPZTSSTESTCONNECTION()
    {
      return base.SPZTSSTESTCONNECTION();
    }

    void IRPCService.DelCarFromCustomTable(int id_rec, string tablename)
    {
      base.DelCarFromCustomTable(id_rec, tablename);
    }

    void IRPCService.DelFromWCAndInsertToCDIorCDOafterInput(string plate, string gate)
    {
      base.DelFromWCAndInsertToCDIorCDOafterInput(plate, gate);
    }

    void IRPCService.DelFromWCAndInsertToCDIorCDOafterOutput(string plate, string gate)
    {
      base.DelFromWCAndInsertToCDIorCDOafterOutput(plate, gate);
    }

    void IRPCService.WriteWaitingCar(long ticks, PlateInfo plate, string gateId, int gateType, DriverInfo driver)
    {
      base.WriteWaitingCar(ticks, plate, gateId, gateType, driver);
    }

    OutputCandidateMsg IRPCService.GetCandidateForOutput(string plate)
    {
      return base.GetCandidateForOutput(plate);
    }

    RetClass IRPCService.GetRealTimeTicks(string hwToken, string macAddress, string ip)
    {
      return base.GetRealTimeTicks(hwToken, macAddress, ip);
    }

    GetSettingsMsg IRPCService.GetSettings(int typeOfSettings, string hwToken, string macAddress, string ip)
    {
      return base.GetSettings(typeOfSettings, hwToken, macAddress, ip);
    }

    void IRPCService.WriteNewSettings(string newSettings, int typeOfSettings, string macAddress)
    {
      base.WriteNewSettings(newSettings, typeOfSettings, macAddress);
    }

    GetTableMSG IRPCService.GetTableAsDataset(string tableName)
    {
      return base.GetTableAsDataset(tableName);
    }

    bool IRPCService.SetTableAsDataset(GetTableMSG gtm)
    {
      return base.SetTableAsDataset(gtm);
    }

    bool IRPCService.DelRowsFromTableAsDataset(GetTableMSG retMsg)
    {
      return base.DelRowsFromTableAsDataset(retMsg);
    }

    /// <summary>
    /// The SQL text is handed to Connection exactly as received.
    /// </summary>
    GetTableMSG IRPCService.GetTableAsDatasetCustom(string sql)
    {
      return base.GetTableAsDatasetCustom(sql);
    }

    GetListMsg IRPCService.GetList(int listType)
    {
      return base.GetList(listType);
    }

    GetCompaniesMsg IRPCService.GetCompanies()
    {
      return base.GetCompanies();
    }

    void IRPCService.UpdateOnePass(int listType, string plate, int value)
    {
      base.UpdateOnePass(listType, plate, value);
    }

    GetTableMSG IRPCService.GetFirstWaiting(string tableName)
    {
      return base.GetFirstWaiting(tableName);
    }

    bool IRPCService.DeleteWaitingCar(int id, int action, string plate)
    {
      return base.DeleteWaitingCar(id, action, plate);
    }

    bool IRPCService.StillExistWaitingCar(int id)
    {
      return base.StillExistWaitingCar(id);
    }

    void IRPCService.WriteWaitingOrder(long ticks, string gateID, int emergency)
    {
      base.WriteWaitingOrder(ticks, gateID, emergency);
    }

    bool IRPCService.DeleteWaitingOrder(string gateID)
    {
      return base.DeleteWaitingOrder(gateID);
    }

    WaitingOrdersMsg IRPCService.GetWaitingOrders()
    {
      return base.GetWaitingOrders();
    }

    /// <summary>
    /// Returns Connection's int result unchanged; the meaning of its values is defined there.
    /// </summary>
    int IRPCService.CheckDatabase(int dtbVersion, int dtbMinVersion, string hwToken, string macAddress, string ip)
    {
      return base.CheckDatabase(dtbVersion, dtbMinVersion, hwToken, macAddress, ip);
    }

    ServersInfo IRPCService.GetServersInfo()
    {
      return base.GetServersInfo();
    }

    void IRPCService.SaveImage(ImageInfoMsg msg)
    {
      base.SaveImage(msg);
    }

    ImageInfoMsg IRPCService.GetImage(ImageInfoMsg msg)
    {
      return base.GetImage(msg);
    }

    ImagesInfoMsg IRPCService.GetImages(ImageInfoMsg msg)
    {
      return base.GetImages(msg);
    }

    UserPermissions IRPCService.CheckUser(string userName, string hashPass)
    {
      return base.CheckUser(userName, hashPass);
    }

    bool IRPCService.UpdateRecord(UpdateRecordStruct uStruct)
    {
      return base.UpdateRecord(uStruct);
    }

    /// <summary>
    /// Eleven positional arguments, six of them bool, go straight through; swapping two bools would
    /// still compile, so keep the order identical to Connection.CreateUser.
    /// </summary>
    int IRPCService.CreateUser(string userName, int role, string hashPass, bool edit, bool popup, bool gates, bool delete, bool companies, string gatesss, bool popuphold, string company)
    {
      return base.CreateUser(userName, role, hashPass, edit, popup, gates, delete, companies, gatesss, popuphold, company);
    }

    int IRPCService.DeleteUser(string userName, int id)
    {
      return base.DeleteUser(userName, id);
    }

    void IRPCService.ChangeUserPass(string userName, string hashPass)
    {
      base.ChangeUserPass(userName, hashPass);
    }

    void IRPCService.WriteLog(string message, string id, long ticks, int msgType, string dateTime)
    {
      base.WriteLog(message, id, ticks, msgType, dateTime);
    }

    /// <summary>
    /// The adjacent plate, company, name and note strings are forwarded by position, so their order
    /// must match the base method.
    /// </summary>
    bool IRPCService.DelFromCWOandInsertToCarResults(int id_new, int id_old, string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId)
    {
      return base.DelFromCWOandInsertToCarResults(id_new, id_old, txtPlate, txtCompany, txtName, txtNote, mTicks, mGateId);
    }

    void IRPCService.InsertToCWOorCR(int id, string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId, string tablename)
    {
      base.InsertToCWOorCR(id, txtPlate, txtCompany, txtName, txtNote, mTicks, mGateId, tablename);
    }

    /// <summary>
    /// The ESPZNotAllowed reason is forwarded as the enum itself, not as an int.
    /// </summary>
    void IRPCService.InsertToOtherTables(int idOfNewrec, string table, string plate, int action, ESPZNotAllowed WhyNotAllowed)
    {
      base.InsertToOtherTables(idOfNewrec, table, plate, action, WhyNotAllowed);
    }

    bool IRPCService.InsertToCR_WithoutIn(string txtPlate, string txtCompany, string txtName, string txtNote, long mTicks, string mGateId, string tablename)
    {
      return base.InsertToCR_WithoutIn(txtPlate, txtCompany, txtName, txtNote, mTicks, mGateId, tablename);
    }

    /// <summary>
    /// Like GetTableAsDatasetCustom, passes caller-supplied SQL text to Connection unchanged.
    /// </summary>
    void IRPCService.CustomExecuteNonQuery(string sql)
    {
      base.CustomExecuteNonQuery(sql);
    }

    bool IRPCService.SaveCompanies(GetTableMSG gtm)
    {
      return base.SaveCompanies(gtm);
    }

    void IRPCService.MoveToMirror(int days, int mirrorDays)
    {
      base.MoveToMirror(days, mirrorDays);
    }

    void IRPCService.DeleteImages(int days, string dir)
    {
      base.DeleteImages(days, dir);
    }

    void IRPCService.UpdateVersionOfSPZserver(string hwToken, string version)
    {
      base.UpdateVersionOfSPZserver(hwToken, version);
    }

    string IRPCService.GetVersionOfSPZserver(string hwToken)
    {
      return base.GetVersionOfSPZserver(hwToken);
    }

    string IRPCService.GetVersionOfMainServer()
    {
      return base.GetVersionOfMainServer();
    }

    string IRPCService.GetLatestVersion()
    {
      return base.GetLatestVersion();
    }

    /// <summary>
    /// These update-file members, through DownloadPartOfSpzserverUpdate, only forward; any
    /// chunking, checksum or install work is done by Connection.
    /// </summary>
    bool IRPCService.PastePartOfUpdateFile(string file, int size, string fName)
    {
      return base.PastePartOfUpdateFile(file, size, fName);
    }

    bool IRPCService.CheckSumAndInstall(long kb, int id)
    {
      return base.CheckSumAndInstall(kb, id);
    }

    int IRPCService.GetCountofSizeSPZupdateFile()
    {
      return base.GetCountofSizeSPZupdateFile();
    }

    string IRPCService.DownloadPartOfSpzserverUpdate(int count)
    {
      return base.DownloadPartOfSpzserverUpdate(count);
    }

    void IRPCService.DelFromSettingsFromSettings(string mac, int type)
    {
      base.DelFromSettingsFromSettings(mac, type);
    }

    /// <summary>
    /// Same call CustomParamComunicator makes on its Connection, with the input type already cast
    /// to int.
    /// </summary>
    void IRPCService.SaveCustomParam(string data, string gateID, int paramNumber, int inputType, bool bIfLast)
    {
      base.SaveCustomParam(data, gateID, paramNumber, inputType, bIfLast);
    }

    long IRPCService.GetCountofSelect(string str)
    {
      return base.GetCountofSelect(str);
    }

    string IRPCService.GetHWTokenORFail(string ip)
    {
      return base.GetHWTokenORFail(ip);
    }

    /// <summary>
    /// CustomParamComunicator reads and trims a response buffer through Get_ResponseFromTcpAcquired
    /// and Clear_ResponseFromTcpAcquired on its Connection; this member only hands the incoming
    /// string to Connection's ResponseFromTcpAcquired.
    /// </summary>
    void IRPCService.ResponseFromTcpAcquired(string responseString)
    {
      base.ResponseFromTcpAcquired(responseString);
    }

    /// <summary>
    /// Returns as soon as the base call does; any restart work happens in Connection.
    /// </summary>
    void IRPCService.RestartSPZserver()
    {
      base.RestartSPZserver();
    }
  }
}
