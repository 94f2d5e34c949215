/*
 * Checks the connection layer and service-wide behavior: the settings command run as a separate
 * mono process, the daily log, errors sent back over RPC, the settings table, and generic reading,
 * replacing and deleting of tables sent as DataTables.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using SPZCommons;
using Xunit;

namespace MainServer.Tests
{
	[Collection("service")]
	public class ConnectionTests
	{
		private Service m_service;

		public ConnectionTests(Service service)
		{
			m_service = service;
		}

		[Fact]
		public void SettingsCommandStoresEncryptedPasswordAndConnectionUsesIt()
		{
			// Runs the MainServer assembly under mono with settings switches and waits up to 60 s;
			// afterwards the stored password must differ from the plain text, yet a new Connection
			// still has to initialize with it.
			Process p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(WorkingThread).Assembly.Location + "\" -server 127.0.0.1 -database spz -user spz -pass spz") { UseShellExecute = false });
			Assert.True(p.WaitForExit(60000));
			Assert.NotEqual("spz", Settings.GetValue("password", 2));
			Assert.True(new Connection(false).Init());
		}

		[Fact]
		public void ServiceLogsAndAnswersOnItsPort()
		{
			Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log")));
			Assert.True(m_service.Call<bool>("SPZTSSTESTCONNECTION"));
			// The server's error returns in the answer and Call rethrows it as a plain Exception,
			// the exact type Assert.Throws requires.
			Assert.Throws<Exception>(() => m_service.Call("CustomExecuteNonQuery", "NOT SQL"));
		}

		[Fact]
		public void SettingsAreWrittenReadAndDeleted()
		{
			// Settings are stored under type 7 and the key "aa:bb"; deleting by the same pair
			// makes GetSettings fail.
			m_service.Call("WriteNewSettings", "<settings/>", 7, "aa:bb");
			GetSettingsMsg msg = m_service.Call<GetSettingsMsg>("GetSettings", 7, "", "aa:bb", "");
			Assert.True(msg.bRet);
			Assert.Equal("<settings/>", msg.m_settings);
			m_service.Call("DelFromSettingsFromSettings", "aa:bb", 7);
			Assert.False(m_service.Call<GetSettingsMsg>("GetSettings", 7, "", "aa:bb", "").bRet);
		}

		[Fact]
		public void TablesAreReadReplacedAndDeleted()
		{
			m_service.Call("CustomExecuteNonQuery", "DELETE FROM companies; INSERT INTO companies (id, name) VALUES (1, 'A'), (2, 'B')");
			GetTableMSG msg = m_service.Call<GetTableMSG>("GetTableAsDataset", "companies");
			DataTable dt = msg.GetDatatable();
			Assert.Equal(2, dt.Rows.Count);

			dt.Rows[0]["name"] = "A2";
			msg.SetDatatable(dt);
			Assert.True(m_service.Call<bool>("SetTableAsDataset", msg));
			Assert.Equal("A2", m_service.Call<GetTableMSG>("GetTableAsDatasetCustom", "SELECT name FROM companies WHERE id = 1").GetDatatable().Rows[0][0]);
			Assert.Equal(2L, m_service.Call<long>("GetCountofSelect", "SELECT * FROM companies"));

			// RemoveAt drops the row from the table itself, so the message sent holds only the
			// first row; the count must then fall to one.
			dt.Rows.RemoveAt(1);
			msg.SetDatatable(dt);
			Assert.True(m_service.Call<bool>("DelRowsFromTableAsDataset", msg));
			Assert.Equal(1L, m_service.Call<long>("GetCountofSelect", "SELECT * FROM companies"));
			// A failing query comes back as a null message, not as an error.
			Assert.Null(m_service.Call<GetTableMSG>("GetTableAsDatasetCustom", "SELECT * FROM nosuchtable"));
		}
	}
}
