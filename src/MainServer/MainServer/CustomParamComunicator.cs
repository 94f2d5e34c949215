/*
 * Extracts custom parameter values from device text and saves them through a Connection. AddParam
 * splits a format at its ";DATA;" marker into a prefix and suffix. Start connects the inherited
 * socket and starts a 150 ms poll timer. Each tick reads the socket, or, if that returned nothing,
 * cuts <inp_id>...</inp_id> sections out of the Connection's response buffer. It then matches
 * every line against every parameter and passes the text between prefix and suffix to
 * SaveCustomParam.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Net.Sockets;
using SPZCommons;

namespace MainServer
{
  class CustomParamInfo
  {
    public string m_dataFormat = "";
    public string[] dataFormatParts = new string[2];
    public int dataPosition;
    public int m_paramID = -1;

    public string m_gateId = "";
    public ESPZInputType m_inputType = ESPZInputType.NIC;
    public bool m_bIfLast = false;

    public string inp_id
    {
      get;
      set;
    }

    public CustomParamInfo()
    {

    }
  }

  class CustomParamComunicator : BarixComunicator
  {
    private Connection m_connection;

    public void AddParam(string dataFormat, int paramId, string gateId, ESPZInputType inputType, bool bIfLast, string inpId)
    {
      try
      {
        CustomParamInfo cpi = new CustomParamInfo();
        cpi.m_paramID = paramId;
        cpi.m_gateId = gateId;
        cpi.m_bIfLast = bIfLast;
        cpi.m_inputType = inputType;
        cpi.m_dataFormat = dataFormat;
        cpi.inp_id = inpId;

        // Only formats containing ";DATA;" are kept; "T=;DATA;C" gives the parts "T=" and "C", and
        // a format without the marker is dropped.
        if (dataFormat.Contains(";DATA;"))
        {
          int i = dataFormat.IndexOf(";DATA;");
          if (i > 0)
            cpi.dataFormatParts[0] = dataFormat.Substring(0, i);
          else
            cpi.dataFormatParts[0] = "";

          // Skips the six characters of ";DATA;"; for "AB;DATA;" i goes from 2 to 8, equal to the
          // length, so the suffix is empty.
          i += 6;

          if (i >= dataFormat.Length)
            cpi.dataFormatParts[1] = "";
          else
            cpi.dataFormatParts[1] = dataFormat.Substring(i, dataFormat.Length - i);

          m_params.Add(cpi);
        }
        else
        {
          cpi.dataFormatParts[0] = "";
          cpi.dataFormatParts[1] = "";
          // NEPRIDA SA DO LISTU ~ nema format
        }
      }
      catch (Exception e)
      {
        System.Console.WriteLine(GetType().FullName + " EX>>>  " + e);
      }
    }

    List<CustomParamInfo> m_params;
    /// <summary>
    /// Hides the base class timer: this one drives parsing every 150 ms, while the inherited
    /// 5-second resend timer, started by the inherited Connect in Start, runs alongside it.
    /// </summary>
    System.Timers.Timer m_timer = null;
    public String m_ip = "";
    public int m_port = -1;

    public CustomParamComunicator(Connection connection, string ip, int port)
    {
      try
      {
        m_params = new List<CustomParamInfo>();
        m_timer = new System.Timers.Timer();
        m_timer.Interval = 150;
        m_timer.Elapsed += new ElapsedEventHandler(OnTimer);

        m_ip = ip;
        m_port = port;
        m_connection = connection;
      }
      catch
      {
        m_timer = null;
      }
    }

    void OnTimer(Object source, ElapsedEventArgs e)
    {
		try
		{
			// Stopped during the tick so parsing never overlaps; the finally block restarts it,
			// also after the early return when nothing was found.
			m_timer.Stop();
			try
			{
			  string inpIdBegin = "<22,B00>";
			  string inpIdEnd = "</22,B00>";

			  String s = ReceiveData();

			  if (s == "")
			  {
				List<String> zachovane = new List<String>();
				//string kam sa este musi pozriet
				foreach (CustomParamInfo param in m_params)
				{
                  inpIdBegin = "<" + param.inp_id + ">";
                  inpIdEnd = "</" + param.inp_id + ">";
				  // Fetched again for each parameter, so each one sees the buffer as left by
				  // Clear_ResponseFromTcpAcquired after earlier matches.
				  s = m_connection.Get_ResponseFromTcpAcquired();
				  if (!string.IsNullOrEmpty(param.inp_id) && s.Contains(inpIdBegin))
				  {
					bool bIdOk = false;
					bool bIdEndOk = false;

					int begIdxI = 0;
					int endIdxI = s.Length;

					// ID
					begIdxI = s.IndexOf(inpIdBegin);

					if (begIdxI >= 0) // ID
					{
					  bIdOk = true;
					  begIdxI += inpIdBegin.Length;
					  endIdxI = s.IndexOf(inpIdEnd, begIdxI); // ID
					  if (endIdxI >= 0)
					  {
						bIdEndOk = true;
					  }
					}


					if (bIdEndOk && bIdOk) // aj ID aj IDEND uzz najdene
					{
					  try
					  {
						//orez nam cast prikazu aby dalsi Param dal mohol pouzit 
						String zachova = s.Substring(begIdxI, endIdxI - begIdxI);
						// Example: for id "22,B00" in "x<22,B00>T=5C</22,B00>y", begIdxI is 9 and
						// endIdxI 13, so "T=5C" is kept and the range 1 to 22 covering both tags
						// is cleared.
						m_connection.Clear_ResponseFromTcpAcquired(begIdxI - inpIdBegin.Length, endIdxI + inpIdEnd.Length);
						zachovane.Add(zachova);
					  }
					  catch (Exception ex)
					  {
						System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
					  }
					}
				  }
				}
				s = String.Join("\n", zachovane);

				if (s == "")
				  return;
			  }

			  String[] lines = s.Split(new String[] { "\r\n", "\n" }, StringSplitOptions.None);

			  foreach (String line in lines)
			  {
				// Every parameter is tried on every line, so one line can yield values for several
				// parameters.
				foreach (CustomParamInfo param in m_params)
				{
				  int begIdxI = 0;

				  int endIdxI = line.Length; // Pozicia posledneho znaku v retazci

				  bool bStartOk = false;
				  bool bStopOk = false;

				  // START
				  if (param.dataFormatParts[0] == "")
					bStartOk = true;
				  else
					begIdxI = line.IndexOf(param.dataFormatParts[0]);

				  // An empty prefix leaves begIdxI at 0 and an empty suffix leaves endIdxI at the
				  // line length, so the value runs to the line's end; a prefix or suffix that is
				  // not found gives -1 and the line is skipped for this parameter.
				  if (begIdxI >= 0) // START
				  {
					bStartOk = true;
					begIdxI += param.dataFormatParts[0].Length;

					// STOP
					if (param.dataFormatParts[1] == "")
					  bStopOk = true;
					else
					  endIdxI = line.IndexOf(param.dataFormatParts[1], begIdxI); // STOP

					if (endIdxI >= 0)
					{
					  bStopOk = true;
					}
				  }

				  if (bStopOk && bStartOk) // aj START aj STOP uzz najdene
				  {
					try
					{
					  // For format "T=;DATA;C" and line "T=5C": begIdxI = 0 + 2 = 2, endIdxI =
					  // IndexOf("C", 2) = 3, so the saved value is "5".
					  String data = line.Substring(begIdxI, endIdxI - begIdxI);

					  m_connection.SaveCustomParam(data, param.m_gateId, param.m_paramID, (int)param.m_inputType, param.m_bIfLast);
					}
					catch (Exception ex)
					{
					  System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
					}
				  }
				}
			  }
			}
			catch (Exception ex)
			{
			  m_connection.logMain.Log(ex);
			}
		  
		}
		catch (Exception ex)
		{
		  System.Console.WriteLine(GetType().FullName + " EX>>>  " + ex);
		}
		finally
		{
			m_timer.Start();
		}
	}

    public void Start()
    {
      try
      {
        Connect(m_ip, m_port);
        m_timer.Start();
      }
      catch (Exception e)
      {
        System.Console.WriteLine(GetType().FullName + " EX>>>  " + e);
      }
    }

    public void Stop()
    {
      try
      {
        m_timer.Stop();
        Disconect();
      }
      catch (Exception e)
      {
        System.Console.WriteLine(GetType().FullName + " EX>>>  " + e);
      }
    }
  }
}
