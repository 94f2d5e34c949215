/*
 * Drives the car-movement RPC methods through the shared Service fixture: input and output
 * records, completing a car without output, moving old rows to the mirror table, and the
 * waiting-car queue. Each test works on a plate built from the tick count, so rows left by other
 * tests or earlier runs don't match its counts. Results are checked by reading the database back
 * with GetCountofSelect.
 */
using System;
using System.Data;
using SPZCommons;
using Xunit;

namespace MainServer.Tests
{
	[Collection("service")]
	public class CarsTests
	{
		private Service m_service;
		/// <summary>
		/// xUnit builds a new instance per test, so each test gets its own plate of "P" and up to
		/// nine digits.
		/// </summary>
		private string m_plate = "P" + DateTime.Now.Ticks % 1000000000;

		public CarsTests(Service service)
		{
			m_service = service;
		}

		private long Count(string sql)
		{
			return m_service.Call<long>("GetCountofSelect", sql);
		}

		[Fact]
		public void InputThenOutputGivesOneCompleteRow()
		{
			PlateInfo plate = new PlateInfo { m_plate = m_plate, m_country = "SK", m_speed = 12 };
			// An input at ticks 100 through gate G1; the output candidate must point back to it.
			m_service.Call("WriteInput", 100L, plate, "in", 0, "Jan", "Firma", "", "G1", true, 0);
			OutputCandidateMsg candidate = m_service.Call<OutputCandidateMsg>("GetCandidateForOutput", m_plate);
			Assert.True(candidate.bRet);
			Assert.Equal(100L, candidate.m_ticksInput);
			Assert.Equal("G1", candidate.m_inputGate);

			// An output at 200 closes that input, leaving one carresults row for the plate and no
			// candidate.
			m_service.Call("WriteOutput", plate, 200L, "G2", 5, true, 0, "Jan", "Firma", "", 0);
			Assert.Equal(1L, Count("SELECT * FROM carresults NATURAL JOIN carstoday WHERE plate = '" + m_plate + "' AND ticksinput = 100 AND ticksoutput = 200 AND outputgate = 'G2'"));
			Assert.Equal(1L, Count("SELECT * FROM carresults WHERE plate = '" + m_plate + "'"));
			Assert.False(m_service.Call<OutputCandidateMsg>("GetCandidateForOutput", m_plate).bRet);

			// With no open input left, this output must make a row with ticksinput 0.
			m_service.Call("WriteOutput", plate, 300L, "G2", 0, true, 0, "", "", "", 0);
			Assert.Equal(1L, Count("SELECT * FROM carresults WHERE plate = '" + m_plate + "' AND ticksinput = 0 AND ticksoutput = 300"));
		}

		[Fact]
		public void CarWithoutOutputIsCompletedIntoCarResults()
		{
			// An id between 1000000 and 1999999, taken from the tick count so runs differ.
			int id = (int)(DateTime.Now.Ticks % 1000000) + 1000000;
			m_service.Call("InsertToCWOorCR", id, m_plate, "", "", "", 100L, "G1", "carswithoutoutput");
			Assert.True(m_service.Call<bool>("DelFromCWOandInsertToCarResults", id, id, m_plate, "Firma", "Jan", "n", 200L, "G2"));
			Assert.Equal(0L, Count("SELECT * FROM carswithoutoutput WHERE id = " + id));
			Assert.True(m_service.Call<bool>("UpdateRecord", new UpdateRecordStruct { m_table = "carresults", m_id = id, m_plate = m_plate, m_note = "upd" }));
			Assert.Equal(1L, Count("SELECT * FROM carresults NATURAL JOIN carstoday WHERE id = " + id + " AND ticksinput = 100 AND ticksoutput = 200 AND note = 'upd'"));
		}

		[Fact]
		public void MoveToMirrorMovesOnlyOlderRows()
		{
			// One row ten days old and one from now; with a first argument of 5 only the older row
			// may reach carresultsmirror.
			m_service.Call("CustomExecuteNonQuery", "INSERT INTO carresults (plate, ticksinput) VALUES ('" + m_plate + "', " + DateTime.Now.AddDays(-10).Ticks + "), ('" + m_plate + "', " + DateTime.Now.Ticks + ")");
			m_service.Call("MoveToMirror", 5, 365);
			Assert.Equal(1L, Count("SELECT * FROM carresultsmirror WHERE plate = '" + m_plate + "'"));
			Assert.Equal(1L, Count("SELECT * FROM carresults WHERE plate = '" + m_plate + "'"));
		}

		[Fact]
		public void WaitingCarIsReadFirstAndMovedToCdi()
		{
			// Emptied so GetFirstWaiting returns this test's car, written first.
			m_service.Call("CustomExecuteNonQuery", "DELETE FROM waitingcars");
			m_service.Call("WriteWaitingCar", 100L, new PlateInfo { m_plate = m_plate }, "G1", 1, new DriverInfo { m_name = "Jan" });
			m_service.Call("WriteWaitingCar", 200L, new PlateInfo { m_plate = "OTHER" }, "G1", 1, new DriverInfo());
			DataRow first = m_service.Call<GetTableMSG>("GetFirstWaiting", "waitingcars").GetDatatable().Rows[0];
			Assert.Equal(m_plate, first["plate"]);
			int id = (int)first["id"];
			Assert.True(m_service.Call<bool>("StillExistWaitingCar", id));

			m_service.Call("DelFromWCAndInsertToCDIorCDOafterInput", m_plate, "G1");
			Assert.False(m_service.Call<bool>("StillExistWaitingCar", id));
			Assert.Equal(1L, Count("SELECT * FROM cdi WHERE id = " + id + " AND name = 'Jan'"));
			// The car already moved to cdi can no longer be deleted; the test expects the second
			// car to hold the next id.
			Assert.False(m_service.Call<bool>("DeleteWaitingCar", id, 0, m_plate));
			Assert.True(m_service.Call<bool>("DeleteWaitingCar", id + 1, 0, "OTHER"));

			m_service.Call("WriteWaitingOrder", 100L, m_plate, 1);
			// The plate passed to WriteWaitingOrder is looked up in the gate column.
			Assert.Equal(1, m_service.Call<WaitingOrdersMsg>("GetWaitingOrders").GetDatatable().Select("gate = '" + m_plate + "'").Length);
			Assert.True(m_service.Call<bool>("DeleteWaitingOrder", m_plate));
		}
	}
}
