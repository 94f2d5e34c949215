/*
 * Entry point that either handles one administrative command-line option or runs the service.
 * ParseCommandLine returns true when it installed, removed, started, stopped or signalled the
 * service, or stored settings, and Main then exits. Otherwise an interactive session runs
 * MainService in the console, and a non-interactive one hands it to the service control manager.
 * Settings options write values through Settings.SetValue, then send SETTINGS_CHANGE to a running
 * service.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Diagnostics;
using System.Security.Permissions;
using SPZCommons;
using System.Reflection;

namespace MainServer
{
	static class Program
	{
	  /// <summary>
	  /// The main entry point for the application.
	  /// </summary>
	  [STAThread]
	  [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.AllFlags)]
	  static void Main(string[] args)
	  {
		// Registered first so exceptions escaping on any thread get logged.
		AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

		try
		{
		  if (ParseCommandLine(args))
		  {
		  }
		  else
		  {
			if (System.Environment.UserInteractive)
			{
			  MainService mts = new MainService();
			  mts.TestStartupAndStop(args);
			}
			else
			{
			  ServiceBase[] ServicesToRun;
			  ServicesToRun = new ServiceBase[]
			{
			  new MainService()
			};
			  ServiceBase.Run(ServicesToRun);
			}
		  }
		}
		catch (Exception e)
		{
		  SPZCommons.Logger.Log("PADLA NIEKTE V MAINE " + e);
		  System.Console.WriteLine("PADLA NIEKTE V MAINE");
		}
	  }

	  private static void SetRecoveryOptions(string serviceName)
	  {
		int exitCode;
		using (Process process = new Process())
		{
		  ProcessStartInfo startInfo = process.StartInfo;
		  startInfo.FileName = "sc";
		  startInfo.WindowStyle = ProcessWindowStyle.Hidden;

		  // tell Windows that the service should restart if it fails
		  startInfo.Arguments = string.Format("failure \"{0}\"  actions= restart/0/restart/0/restart/0 reset= 86400", "MainService");

		  process.Start();
		  process.WaitForExit();

		  exitCode = process.ExitCode;
		}

		// A non-zero sc exit code becomes an exception, which the -install branch catches and
		// prints.
		if (exitCode != 0)
		  throw new InvalidOperationException();
	  }

	  private static bool ParseCommandLine(string[] args)
	  {
		try
		{
		  string s = "";
		  IEnumerator e = args.GetEnumerator();
		  bool bMoreSettings = false;

		  while (e.MoveNext())
		  {
			s = e.Current.ToString();

			// Only arguments of at least two characters starting with '-' count as options; other
			// arguments and unknown options are ignored.
			if (s.Length >= 2 && (s[0] == '-'))
			{
			  switch (s)
			  {

				case "-install":
				  {
					try
					{
					  string directory = AppDomain.CurrentDomain.BaseDirectory;
					  directory += "MainServer.exe";
					  ManagedInstallerClass.InstallHelper(new string[] { directory });
					}
					catch (Exception ex)
					{
					  System.Console.WriteLine("Mainserver ParseCommandLine EX >>>  " + ex);
					}
					try
					{
					  //nastavi recovery options
					  String aFullName = System.Reflection.Assembly.GetExecutingAssembly().FullName;
					  // The first comma-separated part of the assembly's full name is its simple
					  // name.
					  string[] parts = aFullName.Split(new char[] { ',' });
					  if (parts.Length > 0)
						SetRecoveryOptions(parts[0]);
					}
					catch (Exception ex)
					{
					  System.Console.WriteLine("Mainserver ParseCommandLine EX 2>>>  " + ex);
					}
					// Returns at once, so later arguments are not processed; -remove, -start,
					// -stop and -test do the same.
					return true;
				  }


				case "-remove":
				  {
					try
					{
					  string directory = AppDomain.CurrentDomain.BaseDirectory;
					  directory += "MainServer.exe";
					  ManagedInstallerClass.InstallHelper(new string[] { "/u", directory });
					}
					catch (Exception ex)
					{
					  System.Console.WriteLine("Mainserver ParseCommandLine EX 3>>>  " + ex);
					}
					return true;
				  }

				case "-start":
				  {
					StartService();
					return true;
				  }

				case "-stop":
				  {
					StopService();
					return true;
				  }
				case "-user":
				  {
					// Takes the following argument as the value; if the option is last, reading
					// Current throws, the catch logs it and false is returned, so Main goes on to
					// run the service.
					e.MoveNext();
					ChangeSettings("user", e.Current.ToString());
					bMoreSettings = true;
				  }
				  break;

				case "-pass":
				  {
					e.MoveNext();
					string temp = "";
					// The password is stored only in the form Crypto.EncryptString writes into
					// temp.
					Crypto.EncryptString(ref temp, e.Current.ToString());
					ChangeSettings("password", temp);
					bMoreSettings = true;
				  }
				  break;

				case "-database":
				  {
					e.MoveNext();
					ChangeSettings("database", e.Current.ToString());
					bMoreSettings = true;
				  }
				  break;

				case "-server":
				  {
					e.MoveNext();
					ChangeSettings("server", e.Current.ToString());
					bMoreSettings = true;
				  }
				  break;

				case "-test":
				  {
					ChangeSettings("test", "");
					return true;
				  }



				default:
				  break;
			  }
			}
		  }
		  // Settings options can be combined; the service is notified once after all are stored.
		  if (bMoreSettings)
		  {
			ApplySettings();
			return true;
		  }
		}
		catch (Exception e)
		{
		  Logger.Log(e);
		}
		return false;
	  }

	  private static void StartService()
	  {
		ServiceController sc = new ServiceController("MainService");
		try
		{
		  // Waits at most 5 seconds for Running; any exception from starting or waiting is
		  // swallowed.
		  TimeSpan timeout = TimeSpan.FromMilliseconds(5000);
		  sc.Start();
		  sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
		}
		catch (Exception)
		{
		}
	  }

	  private static void StopService()
	  {
		ServiceController sc = new ServiceController("MainService");
		try
		{
		  TimeSpan timeout = TimeSpan.FromMilliseconds(5000);
		  sc.Stop();
		  sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
		}
		catch
		{
		}
	  }

	  /// <param name="sRegkey"></param>
	  /// <param name="sNewValue"></param>
	  private static void ChangeSettings(string sRegkey, string sNewValue)
	  {
		try
		{
		  if (sRegkey == "test")
		  {
			ServiceController sc = new ServiceController("MainService");
			// Sent only while the service is running or starting; otherwise nothing happens.
			if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending)
			  sc.ExecuteCommand((int)Defines.eCommands.SETTINGS_CHANGE);
			return;
		  }

		  Settings.SetValue(sRegkey, sNewValue, 2);
		}
		catch
		{
		}
	  }

	  private static void ApplySettings()
	  {
		try
		{
		  ServiceController sc = new ServiceController("MainService");
		  if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending)
			sc.ExecuteCommand((int)Defines.eCommands.SETTINGS_CHANGE);
		}
		catch
		{
		}
	  }

	  static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
	  {
		Logger.Log("UNHANDLED !!! " + e.ToString());
		Debug.WriteLine((e.ExceptionObject as Exception).Message);
	  }
	}
}
