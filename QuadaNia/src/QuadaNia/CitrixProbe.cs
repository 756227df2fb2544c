/*
 * Hides the form, reads ERRLOG, DEXID, PORT and HOST from the command line, and exchanges the
 * dexID ticket with the service for the session parameters. It then configures the ICA client
 * control and connects. Two timers bound the run: opLogout starts an orderly shutdown after the
 * probe seconds, and DropDead exits without a report 20 seconds later. ICA events drive a shutdown
 * state machine held in eShutdownState (LOGOFF, then CLOSE, then EXIT), where bLoggedIn and
 * bConnected decide whether a step waits for an event or skips ahead. The timestamped event log is
 * reported to the service once, either on logon or at exit.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;
using System.Security.Principal;
using CommandLine.Utility;

using AxWFICALib;
using WFICALib;
using System.Timers;
using ReqRespDNClient;

/// <summary>
/// The numeric order matters: InitShutdown and the disconnect handlers move to the next step by
/// adding 1, so DOALL=0, LOGOFF=1, CLOSE=2 and EXIT=3.
/// </summary>
enum ShutdownState { DOALL, LOGOFF, CLOSE, EXIT };

namespace QuadaNia
{
	/// <summary>
	/// Values start at 1 and are sent as integers in the report, so eSTARTED is 11 and eLOGGED_ON
	/// is 7; inserting a member renumbers the ones after it.
	/// </summary>
	public enum eventID { eGET_PARAM_FAILED = 1, eINIT_FAILED, eTIMEOUT, eMISSING_PARAMS, eBAD_COMMANDLINE,
							eLOGON_FAILED, eLOGGED_ON, eCONNECTED, eCONNECT_FAILED, eEXCEPTION, eSTARTED,
							eCANT_RESOLVE_TICKET, eCANT_LAUNCH_PROBE, eTIMED_OUT_WAITING_FOR_PROBE, eCANT_CONTACT_SERVICE };

	public class CitrixMonitorApp : System.Windows.Forms.Form
	{
		/// <summary>
		/// Request codes passed to SendRequest, one to report the logon log and one to resolve the
		/// ticket into arguments.
		/// </summary>
		private const uint REQUEST_REPORT_COLOGON		= 34;
		private const uint REQUEST_RESOLVE_COTICKETARGS	= 35;

		private System.ComponentModel.Container components = null;

		private System.Timers.Timer opLogout = null;
		private System.Timers.Timer DropDead = null;

		private TimeLog LogEvents = new TimeLog(); // record the events as they happen.

		private ShutdownState eShutdownState = ShutdownState.LOGOFF;
		private bool bLoggedIn = false;
		private bool bConnected = false;
		private string dexID = "";

		private string user = null;
		private string domain = null;
		private string password = null;
		private string targetComputer = null;
        private AxWFICALib.AxICAClient axICAClient;
		/// <summary>
		/// These are defaults that TARGETPORT and PROBESECONDS from the resolved ticket can
		/// override.
		/// </summary>
		ushort targetPort = 1494;
		uint maxSecondsToProbe = 30;
		/// <summary>
		/// Makes ReportStatus send at most once per process.
		/// </summary>
		bool ReportedAlready = false;

		#region CreateHandle
		public CitrixMonitorApp() 	
		{
			Hide(); // Have to do this here so Form doesn't display before initializations complete.

			InitializeComponent();

			// The second Hide follows InitializeComponent, which builds the form set to minimized.
			Hide();

			try
			{
				// do this first.
				if( GetParametersUsingTicket() == true )
				{
					LogEvents.LogThisAction( eventID.eSTARTED );

					SetEventHandlers();

					axICAClient.HideWindow(WFICALib.ICAWindowType.cdwTitle);
					axICAClient.HideWindow(WFICALib.ICAWindowType.cdwMenu);
					axICAClient.HideWindow(WFICALib.ICAWindowType.cdwStatusBar);
					axICAClient.HideWindow(WFICALib.ICAWindowType.cdwToolbar);

					if( CitrixInit() == true )
					{
						if( maxSecondsToProbe == 0 ) maxSecondsToProbe = 180;	// wait max 180 sec watching for ICAClient_OnLogon before giving up.
						// With 30 probe seconds opLogout fires at 30 s and DropDead at 50 s.
						uint DropDeadSeconds = maxSecondsToProbe + 20; // assume LogoffTimeoutMS is 10 sec, opLogout will bail on itself after 10 more sec.

						// Because SynchronizingObject is the form, Elapsed runs on the UI thread
						// alongside the ICA event handlers.
						opLogout = new System.Timers.Timer(maxSecondsToProbe*1000);
						opLogout.AutoReset = false;
						opLogout.SynchronizingObject = this;
						opLogout.Elapsed +=new ElapsedEventHandler(opLogout_Elapsed);
						opLogout.Start();

						// No SynchronizingObject is set, so this fires on a thread-pool thread
						// even if the UI thread is blocked.
						DropDead = new System.Timers.Timer(DropDeadSeconds*1000);
						DropDead.Elapsed +=new ElapsedEventHandler(DropDead_Elapsed);
						DropDead.Start();

						// The return value is ignored, because the outcome arrives through
						// OnConnect or OnConnectFailed.
						CitrixConnect();
					}
					else
					{
						InitShutdown( ShutdownState.EXIT, true );
					}
				}
				else
				{
					InitShutdown( ShutdownState.EXIT, true );
				}
			}
			catch( Exception ex )
			{
				// This also catches FormatException or OverflowException from the Convert calls on
				// bad PORT, TARGETPORT or PROBESECONDS values. Shutdown begins at LOGOFF, and
				// since nothing is logged in or connected yet, it runs straight through to EXIT.
				StringBuilder sbReport = new StringBuilder();
				sbReport.AppendFormat("Exception: Msg={0}, Source={1}, Stack={2}", ex.Message, ex.Source, ex.StackTrace);
				Request.RecordErrMsg( "QuadaNia", sbReport.ToString() );
				LogEvents.LogThisAction( eventID.eEXCEPTION );
				InitShutdown( ShutdownState.LOGOFF, true );

			}
		}
		#endregion

		#region GetParametersUsingTicket
		/// <summary>
		/// Returns false, after logging the reason, if port, dexID or host is missing, if the
		/// ticket can't be resolved, or if the resolved arguments lack TARGET, USER, a nonzero port
		/// or nonzero probe seconds. StringDictionary keys are case-insensitive, so -dexid and
		/// -DEXID both match.
		/// </summary>
		private bool GetParametersUsingTicket()
		{
			string[] CommandLineArgs = Environment.GetCommandLineArgs();

			// The first element is the executable path; Arguments drops it as a value with no key
			// waiting.
			CommandLine.Utility.Arguments cl_Tmp	= new CommandLine.Utility.Arguments(CommandLineArgs);
			if( cl_Tmp["ERRLOG"]	!= null )											Request.sLogFilePath = cl_Tmp["ERRLOG"];
			if( cl_Tmp["DEXID"]		!= null )											dexID								= cl_Tmp["DEXID"];
			if( cl_Tmp["PORT"]		!= null )											Request.sPort						= Convert.ToUInt16( cl_Tmp["PORT"] );

			if( Request.sPort == 0 || dexID.Length == 0 )
			{
				Request.RecordErrMsg( "QuadaNia", "Bad param - missing port or dexID" );
				LogEvents.LogThisAction( eventID.eBAD_COMMANDLINE );
				return false;
			}

			if( cl_Tmp["HOST"] != null ) Request.sHostServer = cl_Tmp["HOST"];
			else
			{
				Request.RecordErrMsg( "QuadaNia", "Bad param - missing host" );
				LogEvents.LogThisAction( eventID.eBAD_COMMANDLINE );
				return false;
			}

			Request	myRequest		= new Request();
			string myResponse		= "";
			uint retCode			= 0;

			// retrieve the actual parameters using the dexID ticket.
			if( myRequest.SendRequest( REQUEST_RESOLVE_COTICKETARGS,
				string.Format("<DEXID>{0}</DEXID>", dexID), ref myResponse, ref retCode,
				true, "QuadaNia-GetData" ) == false ) 
			{
				Request.RecordErrMsg( "QuadaNia", "can't retrieve params with dexID" );
				LogEvents.LogThisAction( eventID.eCANT_RESOLVE_TICKET );
				return false;
			}

			char[]		delimiters		= new char []    {' '};
			// A response such as "-TARGET=srv -USER=bob -PROBESECONDS=45" splits on single spaces
			// into tokens. Arguments then maps each token to a key and value, so here
			// maxSecondsToProbe becomes 45.
			string[]		sLogonParams		= myResponse.Split( delimiters );
			Arguments	cl				= new Arguments(sLogonParams);
			targetComputer	= cl["TARGET"];
			user			= cl["USER"];
			password		= cl["PASSWORD"];
			domain			= cl["DOMAIN"];
			if( cl["TARGETPORT"]	!= null )			targetPort				= Convert.ToUInt16(cl["TARGETPORT"]);
			if( cl["PROBESECONDS"]	!= null )			maxSecondsToProbe		= Convert.ToUInt32(cl["PROBESECONDS"]);

			if( targetComputer == null || user == null || targetPort == 0 || maxSecondsToProbe == 0)
			{
				Request.RecordErrMsg( "QuadaNia", "missing params" );
				LogEvents.LogThisAction( eventID.eMISSING_PARAMS );
				return false;
			}
			return true;
		}
		#endregion

		#region SetEventHandlers
		private void SetEventHandlers()
		{
			// setup ICAClient event handlers.
			axICAClient.OnConnect += new System.EventHandler( axICAClient_OnConnect );
			axICAClient.OnLogoffFailed += new System.EventHandler( axICAClient_OnLogoffFailed );
			axICAClient.OnDisconnect += new System.EventHandler( axICAClient_OnDisconnect );
			axICAClient.OnDisconnectFailed += new System.EventHandler( axICAClient_OnDisconnectFailed );
			axICAClient.OnConnectFailed += new System.EventHandler( axICAClient_OnConnectFailed );
			axICAClient.OnLogon += new System.EventHandler( axICAClient_OnLogon );
			axICAClient.OnLogonFailed += new System.EventHandler( axICAClient_OnLogonFailed );
			axICAClient.OnSessionAttach += new AxWFICALib._IICAClientEvents_OnSessionAttachEventHandler( axICAClient_OnSessionAttach );
			axICAClient.OnSessionDetach += new AxWFICALib._IICAClientEvents_OnSessionDetachEventHandler( axICAClient_OnSessionDetach );
		}
		#endregion

		#region init/connect
		/// <summary>
		/// Returns true on every path. An exception thrown by the control goes to the constructor's
		/// catch instead. Null or empty user, domain and password are not assigned, so the control
		/// keeps its own values.
		/// </summary>
		private bool CitrixInit()
		{
			axICAClient.Address	= targetComputer;
			if (user != null && user != "") axICAClient.Username	= user;
			if (domain != null && domain != "") axICAClient.Domain	= domain;
			if (password != null && password != "") axICAClient.SetProp("Password", password);
			axICAClient.ICAPortNumber						= targetPort;
			axICAClient.CDMAllowed							= false;
			axICAClient.COMAllowed							= false;
			axICAClient.CPMAllowed							= false;
			axICAClient.TransportReconnectEnabled			= false;		// for flakey networks.
			axICAClient.UpdatesAllowed						= false;
			axICAClient.VSLAllowed							= false;
			axICAClient.AutoLogonAllowed					= true;
			axICAClient.AudioDuringDetach					= false;
			axICAClient.AudioBandwidthLimit					= WFICALib.ICASoundQuality.SaudioQualityUnknown;
			axICAClient.AutoScale							= true;
			axICAClient.ClientAudio							= false;
			axICAClient.SetProp("ClientAudio", "False");
			axICAClient.Launch								= false;
			axICAClient.OutputMode							= WFICALib.OutputMode.OutputModeNormal;
			axICAClient.SessionCacheEnable					= false;
			axICAClient.UIActive							= true;
			axICAClient.Startup();

			return true;
		}

		private bool CitrixConnect()
		{
			axICAClient.Connect();

			return axICAClient.IsConnected();
		}
		#endregion

		#region ReportStatus ( report to probing service )
		/// <summary>
		/// Because of ReportedAlready, a report made at logon suppresses the one shutdown would
		/// send, and events logged after that first report are never sent. Sample payload:
		/// &lt;DEXID&gt;x&lt;/DEXID&gt;&lt;DATA&gt;3,11|420,8|&lt;/DATA&gt;.
		/// </summary>
		private void ReportStatus()
		{
			if( ReportedAlready ) return;
			ReportedAlready = true;

			if( Request.sPort == 0 || dexID.Length == 0 )
			{
				Request.RecordErrMsg( "QuadaNia", "can't report back -- no port or dexID" );
				return;
			}

			string myResponse		= "";
			uint retCode			= 0;
			Request myRequest		= new Request();

			// Send log back - return ignoring response, SendRequest RecordsError itself.
			myRequest.SendRequest( REQUEST_REPORT_COLOGON,
				string.Format("<DEXID>{0}</DEXID><DATA>{1}</DATA>", dexID, LogEvents.LogListToString() ), 
				ref myResponse, ref retCode,
				true, "QuadaNia-PutData" );					
		}
		#endregion

		#region InitShutdown/Timer callbacks
		/// <summary>
		/// Example with state LOGOFF and bLoggedIn true: Logoff is called, eShutdownState stays
		/// LOGOFF, and the later blocks are skipped until OnDisconnect re-enters with CLOSE. With
		/// bLoggedIn and bConnected both false, the state steps from LOGOFF to CLOSE to EXIT in a
		/// single call. A thrown exception sets the local state to DOALL, so every later block
		/// runs.
		/// </summary>
		private void InitShutdown( ShutdownState state, bool give_report )
		{
			eShutdownState = state;	// initial setting is LOGOFF.
			
			// go through the steps 
			// if user calls InitShutdown w Logoff, it starts here..
			
			if( eShutdownState == ShutdownState.LOGOFF || state == ShutdownState.DOALL)
			{
				try
				{
					if( bLoggedIn ) axICAClient.Logoff();
					else eShutdownState += 1;
				}
				catch( Exception )
				{
					// if any step fails, switch to DOALL to finish.
					// DOALL bypasses any paths and does all steps.
					state				= ShutdownState.DOALL;
				}
			}

			if( eShutdownState == ShutdownState.CLOSE || state == ShutdownState.DOALL)
			{
				try
				{
					if( bConnected ) axICAClient.Disconnect();
					else eShutdownState += 1;
				}
				catch( Exception )
				{
					// if any step fails, switch to DOALL to finish.
					// DOALL bypasses any paths and does all steps.
					state				= ShutdownState.DOALL;
				}
			}

			if( eShutdownState == ShutdownState.EXIT || state == ShutdownState.DOALL)
			{
				// reporting must be last.
				try
				{
					if( give_report )	ReportStatus();
				}
				catch( Exception )
				{
				
				}

				// Ends the process from whichever thread got here, DropDead's timer thread included, with
				// exit code 1 on every path, success too.
				System.Environment.Exit(1);
			}
		}

		/// <summary>
		/// Runs once, on the form's thread, after maxSecondsToProbe.
		/// </summary>
		private void opLogout_Elapsed(object sender, ElapsedEventArgs e)
		{
			// LogoffTimeoutMS is 10000 == 10sec.
			InitShutdown( ShutdownState.LOGOFF, true );
		}

		/// <summary>
		/// Last resort: goes straight to EXIT without Logoff, Disconnect or a report.
		/// </summary>
		private void DropDead_Elapsed(object sender, ElapsedEventArgs e)
		{
			InitShutdown( ShutdownState.EXIT, false );
		}
		#endregion

		#region ICAClient event handlers, primary function for timing when citrix session can be established.
		/// <summary>
		/// Nothing is connected, so the CLOSE step advances to EXIT, reports and exits.
		/// </summary>
		private void axICAClient_OnConnectFailed(object sender, EventArgs e)
		{
			LogEvents.LogThisAction( eventID.eCONNECT_FAILED );
			InitShutdown( ShutdownState.CLOSE, true );
		}

		private void axICAClient_OnConnect(object sender, EventArgs e)
		{
			LogEvents.LogThisAction( eventID.eCONNECTED );

			bConnected		= true;
		}

		/// <summary>
		/// Prefix ++ advances the field and passes the new step. After a logoff, only bLoggedIn is
		/// cleared, so the CLOSE step still calls Disconnect while bConnected holds. From CLOSE,
		/// both flags are cleared and the call goes on to EXIT.
		/// </summary>
		private void axICAClient_OnDisconnect(object sender, EventArgs e)
		{
			if( eShutdownState == ShutdownState.LOGOFF ) 
			{
				bLoggedIn	= false;
			}
			else
			{
				bLoggedIn	= false;
				bConnected	= false;
			}
			InitShutdown( ++eShutdownState, true );
		}
		
		/// <summary>
		/// Clearing bConnected means a re-entered CLOSE step skips Disconnect and falls through to
		/// EXIT.
		/// </summary>
		private void axICAClient_OnDisconnectFailed(object sender, EventArgs e)
		{
			bConnected	= false;

			InitShutdown( ++eShutdownState, true );
		}

		private void axICAClient_OnLogoffFailed(object sender, EventArgs e)
		{
			bLoggedIn	= false;
			// Postfix ++ passes the current step, and InitShutdown writes it back. With bLoggedIn
			// now false, a LOGOFF step advances itself to CLOSE.
			InitShutdown( eShutdownState++, true );
		}

		private void axICAClient_OnLogonFailed(object sender, EventArgs e)
		{
			LogEvents.LogThisAction( eventID.eLOGON_FAILED );
			InitShutdown( ShutdownState.CLOSE, true );
		}

		/// <summary>
		/// Success is reported immediately. The session then stays open until opLogout starts
		/// shutdown, and that later report is suppressed.
		/// </summary>
		private void axICAClient_OnLogon(object sender, EventArgs e)
		{
			LogEvents.LogThisAction( eventID.eLOGGED_ON );
			bLoggedIn							= true;

			// this is success
			ReportStatus();
		}

		private void axICAClient_OnSessionAttach(object sender, AxWFICALib._IICAClientEvents_OnSessionAttachEvent e)
		{
		
		}

		private void axICAClient_OnSessionDetach(object sender, AxWFICALib._IICAClientEvents_OnSessionDetachEvent e)
		{
		
		}
		#endregion

		#region Dispose, InitializeComponent, Main
		/// <summary>
		/// Disposes the designer container only when called with disposing true, then lets the form
		/// release the rest.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null ) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        /// <summary>
        /// The form starts minimized and out of the taskbar. The control's saved state is loaded
        /// from the form's resources.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CitrixMonitorApp));
            this.axICAClient = new AxWFICALib.AxICAClient();
            ((System.ComponentModel.ISupportInitialize)(this.axICAClient)).BeginInit();
            this.SuspendLayout();
            //
            // axICAClient
            //
            this.axICAClient.Enabled = true;
            this.axICAClient.Location = new System.Drawing.Point(16, 8);
            this.axICAClient.Name = "axICAClient";
            this.axICAClient.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axICAClient.OcxState")));
            this.axICAClient.Size = new System.Drawing.Size(496, 392);
            this.axICAClient.TabIndex = 0;
            //
            // CitrixMonitorApp
            //
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(520, 406);
            this.Controls.Add(this.axICAClient);
            this.Name = "CitrixMonitorApp";
            this.ShowInTaskbar = false;
            this.Text = "Form1";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            ((System.ComponentModel.ISupportInitialize)(this.axICAClient)).EndInit();
            this.ResumeLayout(false);

        }

		/// <summary>
		/// The ICA client is an ActiveX control, which needs a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Activate Exception Handler
			Request.EnableExceptionHandling();

			// The process normally ends through Environment.Exit in InitShutdown, not by the form
			// closing.
			Application.Run( new CitrixMonitorApp() );
		}
		#endregion
	}
}
