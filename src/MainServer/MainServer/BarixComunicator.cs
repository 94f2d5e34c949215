/*
 * Keeps one TCP connection to a device and writes commands to it. A 5-second timer rewrites the
 * last block given to SendData(byte[]) and reconnects when that write fails. Connect(ip, port)
 * stores the address, opens the socket and starts the timer, and Disconect stops the timer and
 * closes the client. ReceiveData drains only what is already buffered.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Timers;

namespace MainServer
{
	class BarixComunicator
	{
	  string m_ipAddress;
	  int m_port;
	  NetworkStream m_stream = null;
	  TcpClient m_client = null;
	  int m_timeout;
	  System.Timers.Timer m_timer = null;
	  /// <summary>
	  /// Last block passed to SendData(byte[]); each timer tick resends it while it is non-null.
	  /// </summary>
	  byte[] m_actualData = null;

	  public BarixComunicator()
	  {
		m_port = SPZCommons.BarixInfo.defaultBarixPort;
		m_timeout = 5000; // 5 sekund
		m_timer = new System.Timers.Timer();
		m_timer.Interval = m_timeout;
		m_timer.Elapsed += new ElapsedEventHandler(OnTimer);
	  }

	  public bool Connect(String ip, int port)
	  {
		try
		{
		  m_timer.Stop();
		  m_ipAddress = ip;
		  m_port = port;
		  Connect();

		  m_timer.Start();
		}
		catch (Exception)
		{
		  return false;
		}
		return true;
	  }

	  public void Disconect()
	  {
		try
		{
		  m_timer.Stop();
		  m_client.Close();
		  m_stream = null;
		}
		catch
		{
		  m_stream = null;
		}
	  }

	  void OnTimer(Object source, ElapsedEventArgs e)
	  {
		try
		{
		  // Stopped while a tick runs, since System.Timers.Timer can raise Elapsed again on
		  // another thread before this handler returns.
		  m_timer.Stop();
		  if (m_actualData != null)
			m_stream.Write(m_actualData, 0, m_actualData.Length);
		  
		  m_timer.Start();
		}
		catch
		{
		  // A failed write, including one made while no stream exists, replaces the client with a
		  // new connection and keeps the timer going.
		  Connect();
		  m_timer.Start();
		}
	  }

	  bool Connect()
	  {
		try
		{
		  try
		  {
			m_stream = null;
			// On the first call no client exists yet, so Close throws; that is only logged and a
			// new client is still created.
			m_client.Close();
		  }
		  catch (Exception e)
		  {
			System.Console.WriteLine(GetType().FullName + " EX>>>  " + e);
		  }
		  m_client = new TcpClient(m_ipAddress, m_port);

		  m_stream = m_client.GetStream();

		}
		catch (Exception)
		{
		  return false;
		}
		return true;
	  }

	  public string ReceiveData()
	  {
		try
		{
		  String data = "";

		  if (m_stream == null)
		  {
			Connect();
		  }

		  if (m_stream.CanRead)
		  {
			// Read the stream into a byte array
			byte[] bytes = new byte[255];
			int numberOfBytesRead = 0;

			// DataAvailable ends the loop as soon as the socket buffer is empty, so it never
			// waits; an empty result means nothing was pending.
			while (m_stream.DataAvailable)
			{
			  numberOfBytesRead = m_stream.Read(bytes, 0, bytes.Length);
			  data += System.Text.Encoding.UTF8.GetString(bytes, 0, numberOfBytesRead);
			}
		  }

		  return data;
		}
		catch (Exception)
		{
		  return "";
		}
	  }

	  /// <summary>
	  /// Posle stringovy command na zariadenie cez tcp
	  /// </summary>
	  public void SendData(int rele)
	  {
		try
		{
		  if (m_stream == null)
			return;

		  // For rele 3 this gives "Setio,3,20\r"; the second field is always 20.
		  string s = string.Format("Setio,{0},{1}\r", rele, 20);

		  byte[] msgData = System.Text.Encoding.UTF8.GetBytes(s);

		  m_stream.Write(msgData, 0, msgData.Length);
		}
		catch (Exception e)
		{
		  System.Console.WriteLine(GetType().FullName + " EX>>>  " + e);
		}
	  }

	  /// <summary>
	  /// Posle bajty na zariadenie cez tcp
	  /// </summary>
	  public void SendData(byte[] dataToSend)
	  {
		try
		{
		  // Stored before the null check, so the timer retries it even while no stream exists.
		  m_actualData = dataToSend;
		  if (m_stream == null)
			return;

		  m_stream.Write(dataToSend, 0, dataToSend.Length);
		}
		catch (Exception e)
		{
		  System.Console.WriteLine(GetType().FullName + " EX>>>  " + e);
		}
	  }
	}
}
