/*
 * Tests WorkingThread's own jobs: applying main settings, the Barix display showing how many cars
 * are inside, relay commands, reaching a display that comes up late, the daily Excel export, and
 * log cleanup. Private members are reached by reflection, the m_barix field, the BarixComunicator
 * type and DeleteCTandExport, so these names must stay as they are. Barix traffic is read from the
 * socket the fixture accepted.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using ClosedXML.Excel;
using SPZCommons;
using Xunit;

namespace MainServer.Tests
{
	[Collection("service")]
	public class WorkingThreadTests
	{
		private Service m_service;

		public WorkingThreadTests(Service service)
		{
			m_service = service;
		}

		[Fact]
		public void MainSettingsAreAppliedAndMissingOnesKeepDefaults()
		{
			Assert.NotNull(m_service.m_barixClient);
			// The service creates the exp folder under the picture path from the settings.
			Assert.True(Directory.Exists(Path.Combine(m_service.m_pictures, "exp")));

			ServerInfo si = new ServerInfo();
			// Only barixIP is given, so the other fields must keep their defaults.
			si.ParseFromXml("<settings><barixIP>127.0.0.9</barixIP></settings>");
			Assert.Equal("127.0.0.9", si.m_BarixIP);
			Assert.Equal("{1:yyyyMMdd_HHmmss}_{0}", si.m_FileFormat);
			Assert.Equal("jpg", si.m_pictureFormat);
			Assert.Equal("00:00", si.m_newDay);
		}

		[Fact]
		public void BarixShowsTheCountOfCarsInside()
		{
			// A car is inside while it has an input and no output.
			const string inside = "SELECT id FROM carresults WHERE ticksinput != 0 AND ticksoutput = 0";
			m_service.Call("CustomExecuteNonQuery", "INSERT INTO carresults (plate, ticksinput) VALUES ('BARIX1', " + DateTime.Now.Ticks + ")");
			// The count is read from the database, not fixed, because other tests leave rows
			// behind.
			ExpectOnBarix(m_service.Call<long>("GetCountofSelect", inside));
			m_service.Call("CustomExecuteNonQuery", "UPDATE carresults SET ticksoutput = " + DateTime.Now.Ticks + " WHERE plate = 'BARIX1'");
			ExpectOnBarix(m_service.Call<long>("GetCountofSelect", inside));
		}

		[Fact]
		public void BarixRelayCommandEndsWithCarriageReturn()
		{
			object barix = typeof(WorkingThread).GetField("m_barix", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_service.m_thread);
			barix.GetType().GetMethod("SendData", new[] { typeof(int) }).Invoke(barix, new object[] { 3 });
			BinaryReader r = new BinaryReader(m_service.m_barixClient.GetStream());
			Assert.True(Service.Until(() =>
			{
				string command = "";
				// Starting from a space, each byte read is added, the closing carriage return
				// included, before the loop stops.
				for (char c = ' '; c != '\r'; command += c)
					c = (char)r.ReadByte();
				return command == "Setio,3,20\r";
			}));
		}

		[Fact]
		public void BarixUnreachableAtFirstGetsTheCountWhenItComesUp()
		{
			// Takes a free port and stops listening, so the first connection attempt fails.
			TcpListener display = new TcpListener(IPAddress.Loopback, 0);
			display.Start();
			int port = ((IPEndPoint)display.LocalEndpoint).Port;
			display.Stop();
			Type type = typeof(WorkingThread).Assembly.GetType("MainServer.BarixComunicator");
			object barix = Activator.CreateInstance(type);
			type.GetMethod("Connect", new[] { typeof(string), typeof(int) }).Invoke(barix, new object[] { "127.0.0.1", port });
			// Sent while nothing listens; it must still arrive once a listener opens on the same
			// port.
			type.GetMethod("SendData", new[] { typeof(byte[]) }).Invoke(barix, new object[] { Encoding.ASCII.GetBytes("2112311111005\r") });
			display = new TcpListener(IPAddress.Loopback, port);
			display.Start();
			Assert.True(Service.Until(display.Pending));
			TcpClient client = display.AcceptTcpClient();
			client.ReceiveTimeout = 15000;
			Assert.Equal("2112311111005\r", Encoding.ASCII.GetString(new BinaryReader(client.GetStream()).ReadBytes(14)));
			type.GetMethod("Disconect").Invoke(barix, null);
			display.Stop();
		}

		private void ExpectOnBarix(long count)
		{
			m_service.m_barixClient.ReceiveTimeout = 15000;
			BinaryReader r = new BinaryReader(m_service.m_barixClient.GetStream());
			// Skips 14-byte messages until the count appears as three digits before the carriage
			// return, e.g. 7 as "007"; the 15 s timeout throws if it never arrives.
			while (Encoding.ASCII.GetString(r.ReadBytes(14)) != "2112311111" + count.ToString("000") + "\r") { }
		}

		[Fact]
		public void DailyExportWritesTheDaysCarsAndEmptiesCarsToday()
		{
			// Cleanup at service startup must already have removed the old log.
			Assert.False(File.Exists(m_service.m_oldLog));
			long ticks = new DateTime(2026, 5, 4, 8, 30, 0).Ticks;
			// With all columns filled, the export shows eight headers; the second export, with
			// only plate and input ticks, must show only four.
			IXLWorksheet ws = Export("INSERT INTO carresults (plate, country, speed, ticksinput, ticksoutput, name, company, note) VALUES ('EXP1', 'SK', 50, " + ticks + ", 0, 'Jan', 'Firma', 'n')");
			Assert.Equal(new[] { "ŠPZ", "ŠTÁT", "PRÍCHOD", "ODCHOD", "POZNÁMKA", "MENO", "SPOLOČNOSŤ", "RÝCHLOSŤ" }, ws.Row(1).CellsUsed().Select(c => c.GetString()));
			// Arrival reads day.month.year, two spaces, then the time; a departure of 0 leaves the
			// cell empty.
			Assert.Equal(new[] { "EXP1", "SK", "04.05.2026  08:30:00", "", "n", "Jan", "Firma", "50" }, ws.Row(2).Cells(1, 8).Select(c => c.GetString()));
			// The export must also empty carstoday.
			Assert.Equal(0L, m_service.Call<long>("GetCountofSelect", "SELECT id FROM carstoday"));

			ws = Export("INSERT INTO carresults (plate, ticksinput) VALUES ('EXP2', " + ticks + ")");
			Assert.Equal(new[] { "ŠPZ", "PRÍCHOD", "ODCHOD", "POZNÁMKA" }, ws.Row(1).CellsUsed().Select(c => c.GetString()));
		}

		[Fact]
		public void LogCleanupWithoutLogsFolderDoesNothing()
		{
			// With the whole logs folder gone, cleanup must simply return.
			Directory.Delete(Path.GetDirectoryName(m_service.m_oldLog), true);
			new LogFile("Tests").RemoveLogsOlderThan(1);
			Logger.Log("logs folder made again"); // today's log, as ServiceLogsAndAnswersOnItsPort expects
		}

		private IXLWorksheet Export(string insert)
		{
			m_service.Call("CustomExecuteNonQuery", "DELETE FROM carstoday; " + insert);
			string[] before = Directory.GetFiles(Path.Combine(m_service.m_pictures, "exp"));
			// The export file is found as the one file that is new in exp.
			typeof(WorkingThread).GetMethod("DeleteCTandExport", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_service.m_thread, new object[] { true });
			string file = Directory.GetFiles(Path.Combine(m_service.m_pictures, "exp")).Except(before).Single();
			return new XLWorkbook(file).Worksheet(1);
		}
	}
}
