/*
 * Defines the data types exchanged with MainServer: protobuf-net contracts for call arguments and
 * replies, plus two readers of settings XML. ServerInfo and CustomInfo fill themselves from XML
 * elements and keep or reset values when an element is missing. Tables travel as GetTableMSG,
 * which holds a DataTable written as XML with its schema. The four subclasses add no fields and
 * are registered on the base through ProtoInclude, so they can be sent where a GetTableMSG is
 * expected. Most reply types carry bRet, which Connection sets false when a lookup finds no row.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using ProtoBuf;

namespace SPZCommons
{
    public static class BarixInfo
    {
        public const int defaultBarixPort = 1000;
    }

    public enum ESPZInputType { NIC }

    public enum ESPZNotAllowed { NIC }

    /// <summary>
    /// MAIN_SERVER settings: the root's children barixIP, fileFormat, pictureFormat, writeIntoPicture, picturePath, newDay
    /// </summary>
    public class ServerInfo
    {
        public string m_BarixIP = "";
        public string m_FileFormat = "{1:yyyyMMdd_HHmmss}_{0}";
        public string m_pictureFormat = "jpg";
        public bool m_writeIntoPicture = false;
        public string m_PicturePath = "";
        public string m_newDay = "00:00";

        public void ParseFromXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // LoadXml throws XmlException on malformed text; each element is looked up as a direct
            // child of the root, and a missing one keeps the current field value.
            doc.LoadXml(xml);
            XmlNode root = doc.DocumentElement;
            m_BarixIP = Child(root, "barixIP", m_BarixIP);
            m_FileFormat = Child(root, "fileFormat", m_FileFormat);
            m_pictureFormat = Child(root, "pictureFormat", m_pictureFormat);
            // TryParse yields false for anything other than True or False (case ignored), so yes
            // gives false; a missing element keeps the current value through its ToString text.
            bool.TryParse(Child(root, "writeIntoPicture", m_writeIntoPicture.ToString()), out m_writeIntoPicture);
            m_PicturePath = Child(root, "picturePath", m_PicturePath);
            m_newDay = Child(root, "newDay", m_newDay);
        }

        internal static string Child(XmlNode node, string name, string def)
        {
            // A plain name finds the first direct child element with that name; a null node or a
            // missing child returns def, while an empty element returns empty text, not def.
            XmlNode n = node == null ? null : node.SelectSingleNode(name);
            return n == null ? def : n.InnerText;
        }
    }

    /// <summary>
    /// One custom parameter (cp0..cp4 of the CUSTOM_PARAM settings): a TCP device and how to read its value
    /// </summary>
    public class CustomInfo
    {
        private string m_name = "";
        public int m_tcpFill = 0;
        public string m_tcpIp = "";
        public string m_tcpPort = "";
        public string m_tcpFormat = "";
        public string m_inputName = "";
        public ESPZInputType m_inputType = ESPZInputType.NIC;
        public bool m_ifLast = false;
        public string inp_id = "";

        public string GetName()
        {
            return m_name;
        }

        public void ParseFromXml(XmlNode node)
        {
            m_name = ServerInfo.Child(node, "name", m_name);
            // tcpFill, inputType and ifLast fall back to 0, 0 and false when missing or
            // unparsable, not to their current values; the other fields keep what they already
            // hold.
            int.TryParse(ServerInfo.Child(node, "tcpFill", "0"), out m_tcpFill);
            m_tcpIp = ServerInfo.Child(node, "tcpIp", m_tcpIp);
            m_tcpPort = ServerInfo.Child(node, "tcpPort", m_tcpPort);
            m_tcpFormat = ServerInfo.Child(node, "tcpFormat", m_tcpFormat);
            m_inputName = ServerInfo.Child(node, "inputName", m_inputName);
            int inputType;
            int.TryParse(ServerInfo.Child(node, "inputType", "0"), out inputType);
            // The number is cast without a range check, so 3 becomes (ESPZInputType)3 even though
            // only NIC (0) is declared.
            m_inputType = (ESPZInputType)inputType;
            bool.TryParse(ServerInfo.Child(node, "ifLast", "false"), out m_ifLast);
            inp_id = ServerInfo.Child(node, "inp_id", inp_id);
        }
    }

    /// <summary>
    /// ImplicitFields.AllPublic numbers public fields alphabetically by name, so adding or renaming
    /// a public field in this or any contract below can shift the wire numbers of the others;
    /// sender and receiver must use the same definitions.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class PlateInfo
    {
        public string m_plate = "";
        public string m_country = "";
        public int m_speed;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class DriverInfo
    {
        public string m_name = "";
        public string m_company = "";
        public string m_note = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class RetClass
    {
        public bool bRet;
        /// <summary>
        /// In replies from GetRealTimeTicks, these are DateTime ticks of MainServer's local clock.
        /// </summary>
        public long m_ticks;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GetSettingsMsg
    {
        public enum eSType { MAIN_SERVER = 1, CUSTOM_PARAM = 2 }

        public bool bRet;
        public string m_settings = "";
        /// <summary>
        /// The ticks stored with the settings at their last write.
        /// </summary>
        public long m_lastTicks;
    }

    /// <summary>
    /// A table sent over RPC: the DataTable written as XML with its schema
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    [ProtoInclude(10, typeof(GetListMsg))]
    [ProtoInclude(11, typeof(GetCompaniesMsg))]
    [ProtoInclude(12, typeof(WaitingOrdersMsg))]
    [ProtoInclude(13, typeof(ServersInfo))]
    public class GetTableMSG
    {
        public bool bRet;
        public string m_tableName = "";
        /// <summary>
        /// The table as XML together with its schema, so column types are restored on reading.
        /// </summary>
        public string m_xml = "";

        public DataTable GetDatatable()
        {
            DataTable dt = new DataTable();
            // Builds a new table on every call; an empty m_xml makes ReadXml throw, so a message
            // never filled by SetDatatable cannot be read.
            dt.ReadXml(new StringReader(m_xml));
            return dt;
        }

        public void SetDatatable(DataTable dt)
        {
            StringWriter sw = new StringWriter();
            // Renames the caller's DataTable to m_tableName, so m_tableName must be set first;
            // that name is written into the XML.
            dt.TableName = m_tableName;
            dt.WriteXml(sw, XmlWriteMode.WriteSchema);
            m_xml = sw.ToString();
            bRet = true;
        }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GetListMsg : GetTableMSG { }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GetCompaniesMsg : GetTableMSG { }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class WaitingOrdersMsg : GetTableMSG { }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ServersInfo : GetTableMSG { }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class OutputCandidateMsg
    {
        /// <summary>
        /// False when the plate has no open entry; the other fields are then left at their
        /// defaults.
        /// </summary>
        public bool bRet;
        public int m_id;
        public long m_ticksInput;
        public string m_inputGate = "";
        public string m_name = "";
        public string m_company = "";
        public string m_note = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ImageInfoMsg
    {
        /// <summary>
        /// One type serves as request and reply: GetImage and GetImages read only m_recId and
        /// m_bInput, SaveImage also needs m_data, m_plate, m_ticks and m_gate, and replies fill
        /// m_path and m_data from disk.
        /// </summary>
        public bool bRet;
        public int m_recId;
        public bool m_bInput;
        public string m_plate = "";
        public string m_gate = "";
        /// <summary>
        /// DateTime ticks, which SaveImage turns into the time in the file name and in the drawn
        /// text.
        /// </summary>
        public long m_ticks;
        public byte[] m_data;
        public string m_path = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ImagesInfoMsg
    {
        public List<ImageInfoMsg> m_images = new List<ImageInfoMsg>();
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class UserPermissions
    {
        /// <summary>
        /// False when no user matched both name and hash.
        /// </summary>
        public bool bRet;
        public int m_id;
        public int m_role;
        public bool m_edit;
        public bool m_popup;
        public bool m_gates;
        public bool m_delete;
        public bool m_companies;
        public string m_gatesss = "";
        public bool m_popuphold;
        public string m_company = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class UpdateRecordStruct
    {
        /// <summary>
        /// Table name that UpdateRecord places into its UPDATE text as it is.
        /// </summary>
        public string m_table = "";
        public int m_id;
        public string m_plate = "";
        public string m_name = "";
        public string m_company = "";
        public string m_note = "";
    }
}
