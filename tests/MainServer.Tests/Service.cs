/*
 * A collection fixture that starts MainServer's WorkingThread once for every test class in the
 * "service" collection and gives them one RPC client. The constructor leaves an old log file for
 * cleanup to remove, listens as the Barix display, writes main-server settings through a
 * Connection with a temporary picture folder, starts the thread, and then connects to port 36363,
 * retrying. Call frames RpcMessage with a length prefix, as the server's read loop does.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MainServer;
using ProtoBuf;
using ProtoBufRemote;
using SPZCommons;
using Xunit;

namespace MainServer.Tests
{
	/// <summary>
	/// The running service: WorkingThread on its port, and an RPC client speaking RpcMessage to it
	/// </summary>
	public class Service : IDisposable
	{
		public readonly WorkingThread m_thread = new WorkingThread();
		public readonly string m_pictures = Path.Combine(Path.GetTempPath(), "spz-pictures-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// The log's name is dated long past, so startup cleanup is expected to delete it.
		/// </summary>
		public readonly string m_oldLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "2000-01-01.log");
		public TcpClient m_barixClient;
		private TcpListener m_barix = new TcpListener(IPAddress.Loopback, 1000);
		private TcpClient m_client;
		private int m_id;

		public Service()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(m_oldLog));
			File.WriteAllText(m_oldLog, "");
			m_barix.Start();
			Connection connection = new Connection(false);
			connection.Init();
			connection.WriteNewSettings("<settings><barixIP>127.0.0.1</barixIP><picturePath>" + m_pictures + "</picturePath>"
				+ "<pictureFormat>png</pictureFormat><writeIntoPicture>true</writeIntoPicture></settings>", (int)GetSettingsMsg.eSType.MAIN_SERVER, "");
			Assert.True(m_thread.Init());
			// Checked once, right after Init; if the service has not connected yet, m_barixClient
			// stays null.
			if (m_barix.Pending())
				m_barixClient = m_barix.AcceptTcpClient();
			// Tries about 52 times, 100 ms apart, before rethrowing.
			for (int i = 0; m_client == null; i++)
			{
				try { m_client = new TcpClient("127.0.0.1", 36363); }
				catch (SocketException) { if (i > 50) throw; Thread.Sleep(100); }
			}
		}

		public object Call(string method, params object[] args)
		{
			// One stream serves all tests, so a request and its answer must not interleave with
			// another thread's.
			lock (this)
			{
				RpcMessage call = new RpcMessage { Id = ++m_id, Method = method };
				call.Args.AddRange(args.Select(RpcMessage.Pack));
				Serializer.SerializeWithLengthPrefix(m_client.GetStream(), call, PrefixStyle.Base128, 0);
				RpcMessage answer = Serializer.DeserializeWithLengthPrefix<RpcMessage>(m_client.GetStream(), PrefixStyle.Base128, 0);
				Assert.Equal(call.Id, answer.Id);
				if (answer.Error != null)
					throw new Exception(answer.Error);
				// The result type comes from the IRPCService method of that name; for void methods
				// Unpack returns null.
				return RpcMessage.Unpack(answer.Result, typeof(IRPCService).GetMethod(method).ReturnType);
			}
		}

		public T Call<T>(string method, params object[] args)
		{
			return (T)Call(method, args);
		}

		// waits until the condition holds, as the service's threads work every 5 s
		public static bool Until(Func<bool> condition, int seconds = 15)
		{
			// Polls every 200 ms until the deadline, 15 s by default.
			for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
				if (condition())
					return true;
			return false;
		}

		public void Dispose()
		{
			m_client.Close();
			m_thread.Stop();
			m_barix.Stop();
		}
	}

	[CollectionDefinition("service")]
	public class ServiceCollection : ICollectionFixture<Service> { }
}
