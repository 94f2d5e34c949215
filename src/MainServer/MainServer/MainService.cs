/*
 * Runs the server as a Windows service. OnStart reports start-pending, launches a worker thread
 * and reports running without waiting for it. The thread creates and initializes a WorkingThread,
 * then blocks on a shutdown event. OnStop sets that event, waits up to 5 seconds for the thread
 * and reports stopped. TestStartupAndStop drives the same OnStart/OnStop pair from a console until
 * Enter is pressed.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using SPZCommons;

namespace MainServer
{
	/// <summary>
	/// Service MainServer
	/// </summary>
	public class MainService : ServiceBase
	{
	  protected ManualResetEvent m_shutdownEvent;		// control for the servicing thread
	  protected TimeSpan m_delay;						// working interval for the thread
	  protected Thread m_thread;							// thread for servicing

	  WorkingThread m_mainThrd = null; // Hlavny Thread

	  private System.ComponentModel.IContainer components = null;

	  /// <summary>
	  /// Konstruktor
	  /// </summary>
	  public MainService()
	  {
		try
		{
		  InitializeComponent();
		}
		catch (Exception e)
		{
		  System.Console.WriteLine(GetType().FullName + " EX>>>  " + e);
		}
	  }

	  /// <summary>
	  /// Uzitocna metoda
	  /// </summary>
	  /// <param name="args"></param>
	  public void TestStartupAndStop(string[] args)
	  {
		try
		{
		  this.OnStart(args);
		  Console.WriteLine("Press any key to stop service.");
		  Console.ReadLine();
		  this.OnStop();
		}
		catch (Exception e)
		{
		  System.Console.WriteLine(GetType().FullName + " EX>>>  " + e);
		}
	  }

	  protected override void OnStart(string[] args)
	  {
		// Points the working directory at the executable's folder so relative paths resolve there,
		// not in the service process's default directory.
		System.Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

		ServiceStatus serviceStatus = new ServiceStatus();
		serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
		serviceStatus.dwWaitHint = 100000;

		SetServiceStatus(ServiceHandle, ref serviceStatus);
		ThreadStart ts = new ThreadStart(ServiceMain);

		// Created before the thread starts, since ServiceMain waits on it.
		m_shutdownEvent = new ManualResetEvent(false);
		m_thread = new Thread(ts);
		m_thread.Start();

		// Indicate that service has started successfully
		serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
		SetServiceStatus(ServiceHandle, ref serviceStatus);
	  }

	  protected override void OnStop()
	  {
		ServiceStatus serviceStatus = new ServiceStatus();

		try
		{
		  serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
		  serviceStatus.dwWaitHint = 100000;
		  SetServiceStatus(ServiceHandle, ref serviceStatus);

		  // signal to end the thread
		  m_shutdownEvent.Set();

		  // wait until thread finishes
		  m_thread.Join(5000);
		}
		catch (Exception e)
		{
		  System.Console.WriteLine(GetType().FullName + " EX>>>  " + e);
		}
		// Indicate that service has stopped
		serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
		// Reported even if the join timed out or an earlier stop step threw.
		SetServiceStatus(ServiceHandle, ref serviceStatus);
	  }

	  protected override void OnCustomCommand(int command)
	  {
		base.OnCustomCommand(command);

		// Receives the codes Program sends through ServiceController.ExecuteCommand; both handled
		// values leave the switch with no further action.
		switch ((Defines.eCommands)command)
		{
		  case Defines.eCommands.SETTINGS_CHANGE:
			break;
		  case Defines.eCommands.CHECK_LICENSE:
			break;
		}
	  }

	  protected void ServiceMain()
	  {
		m_mainThrd = new WorkingThread();
		// If Init fails the thread ends at once; OnStop still works, since setting the event and
		// joining a finished thread return immediately.
		if (!m_mainThrd.Init())
		  return;
		m_shutdownEvent.WaitOne();
		m_mainThrd.Stop();
	  }

	  /// <summary>
	  /// Clean up any resources being used.
	  /// </summary>
	  protected override void Dispose(bool disposing)
	  {
		if (disposing && (components != null))
		{
		  components.Dispose();
		}

		base.Dispose(disposing);
	  }

	  private void InitializeComponent()
	  {
		components = new System.ComponentModel.Container();
		this.ServiceName = "MainService";
	  }

	  [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
	  private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

	}
}
