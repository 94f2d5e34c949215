/*
 * Tests custom parameters: the service connects to TCP devices listed in a CUSTOM_PARAM settings
 * XML and stores the values it reads as customparams rows for gate GATE-CP, and it also takes
 * answers handed in through ResponseFromTcpAcquired. Device() writes that configuration once,
 * through static fields, and returns the device socket the service connected to.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SPZCommons;
using Xunit;

namespace MainServer.Tests
{
	[Collection("service")]
	public class CustomParamTests
	{
		/// <summary>
		/// Static, since xUnit creates an instance per test but the configuration and device
		/// connection must be made once.
		/// </summary>
		private static TcpClient s_device;
		private static TcpListener s_unfilled = new TcpListener(IPAddress.Loopback, 0);
		private static TcpListener s_gateway = new TcpListener(IPAddress.Loopback, 0);
		private Service m_service;

		public CustomParamTests(Service service)
		{
			m_service = service;
		}

		// a CUSTOM_PARAM row: cp0 reads a loopback device, cp1 and cp4 a silent one and answers handed in by a gate server as <IN7>..</IN7>
		// and <IN8>..</IN8>, cp2 has no ;DATA; in its format, cp3 has tcpFill 0
		private TcpClient Device()
		{
			if (s_device != null)
				return s_device;
			TcpListener device = new TcpListener(IPAddress.Loopback, 0);
			device.Start();
			// All listeners run before the settings are written, because the service connects once
			// it reads them.
			s_gateway.Start();
			s_unfilled.Start();
			m_service.Call("CustomExecuteNonQuery", "DELETE FROM customparams WHERE gate = 'GATE-CP'");
			m_service.Call("WriteNewSettings", "<settings><customComponents>"
				+ Cp(0, 1, device, "W:;DATA;kg", "") + Cp(1, 1, s_gateway, "T=;DATA;C", "IN7") + Cp(2, 1, device, "W:", "") + Cp(3, 0, s_unfilled, "W:;DATA;kg", "")
				+ Cp(4, 1, s_gateway, "H=;DATA;%", "IN8") + "</customComponents></settings>", (int)GetSettingsMsg.eSType.CUSTOM_PARAM, "");
			// Waits up to 15 s for the service to connect to the device.
			Assert.True(Service.Until(device.Pending));
			return s_device = device.AcceptTcpClient();
		}

		private static string Cp(int n, int tcpFill, TcpListener l, string format, string inpId)
		{
			// The port comes from the listener bound to port 0, so the XML names the port the
			// system chose.
			return string.Format("<cp{0}><name>cp{0}</name><tcpFill>{1}</tcpFill><tcpIp>127.0.0.1</tcpIp><tcpPort>{2}</tcpPort><tcpFormat>{3}</tcpFormat>"
				+ "<inputName>GATE-CP</inputName><inputType>2</inputType><ifLast>true</ifLast><inp_id>{4}</inp_id></cp{0}>", n, tcpFill, ((IPEndPoint)l.LocalEndpoint).Port, format, inpId);
		}

		private long Rows(string where)
		{
			return m_service.Call<long>("GetCountofSelect", "SELECT * FROM customparams WHERE gate = 'GATE-CP' AND " + where);
		}

		[Fact]
		public void DeviceLineIsSavedAsParameter()
		{
			// Matched against cp0's "W:;DATA;kg" this gives value 1234 as param 0; cp2 on the same
			// device has no ;DATA; and must store nothing, and cp3 with tcpFill 0 must not
			// connect.
			byte[] line = Encoding.UTF8.GetBytes("W:1234kg\r\n");
			Device().GetStream().Write(line, 0, line.Length);
			Assert.True(Service.Until(() => Rows("param = 0 AND value = '1234' AND inputtype = 2 AND iflast = 1") == 1));
			Assert.Equal(0L, Rows("param = 2"));
			Assert.False(s_unfilled.Pending());
		}

		[Fact]
		public void AnswerHandedInOverRpcIsSavedAndCleared()
		{
			Device();
			// "T=21C" fits cp1's "T=;DATA;C" and gives 21; "H=40%" fits cp4's "H=;DATA;%" and
			// gives 40.
			m_service.Call("ResponseFromTcpAcquired", "<IN7>T=21C</IN7><IN8>H=40%</IN8>");
			Assert.True(Service.Until(() => Rows("param = 1 AND value = '21'") == 1 && Rows("param = 4 AND value = '40'") == 1));
			Assert.DoesNotContain("IN", new Connection(false).Get_ResponseFromTcpAcquired());
		}
	}
}
