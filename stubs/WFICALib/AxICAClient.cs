// Stand-in for the Citrix ICA Client ActiveX control (AxWFICALib) and its type library (WFICALib),
// which can't be had here. It drives no remote session: Connect opens a plain TCP connection to
// Address:ICAPortNumber and raises the events that the probe listens to, on the calling thread.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Sockets;
using System.Windows.Forms;
using WFICALib;

namespace WFICALib
{
	public enum ICAWindowType { cdwTitle, cdwMenu, cdwStatusBar, cdwToolbar }

	public enum ICASoundQuality { SaudioQualityUnknown }

	public enum OutputMode { OutputModeNormal }
}

namespace AxWFICALib
{
	public class _IICAClientEvents_OnSessionAttachEvent { }

	public class _IICAClientEvents_OnSessionDetachEvent { }

	public delegate void _IICAClientEvents_OnSessionAttachEventHandler(object sender, _IICAClientEvents_OnSessionAttachEvent e);

	public delegate void _IICAClientEvents_OnSessionDetachEventHandler(object sender, _IICAClientEvents_OnSessionDetachEvent e);

	public class AxICAClient : Control, ISupportInitialize
	{
		private TcpClient connection;
		private List<ICAWindowType> hiddenWindows = new List<ICAWindowType>();
		private Dictionary<string, string> props = new Dictionary<string, string>();

		public event EventHandler OnConnect;
		public event EventHandler OnConnectFailed;
		public event EventHandler OnLogon;
		public event EventHandler OnLogonFailed;
		public event EventHandler OnLogoffFailed;
		public event EventHandler OnDisconnect;
		public event EventHandler OnDisconnectFailed;
		public event _IICAClientEvents_OnSessionAttachEventHandler OnSessionAttach;
		public event _IICAClientEvents_OnSessionDetachEventHandler OnSessionDetach;

		public AxHost.State OcxState { get; set; }
		public string Address { get; set; }
		public string Username { get; set; }
		public string Domain { get; set; }
		public int ICAPortNumber { get; set; }
		public bool CDMAllowed { get; set; }
		public bool COMAllowed { get; set; }
		public bool CPMAllowed { get; set; }
		public bool TransportReconnectEnabled { get; set; }
		public bool UpdatesAllowed { get; set; }
		public bool VSLAllowed { get; set; }
		public bool AutoLogonAllowed { get; set; }
		public bool AudioDuringDetach { get; set; }
		public ICASoundQuality AudioBandwidthLimit { get; set; }
		public bool AutoScale { get; set; }
		public bool ClientAudio { get; set; }
		public bool Launch { get; set; }
		public OutputMode OutputMode { get; set; }
		public bool SessionCacheEnable { get; set; }
		public bool UIActive { get; set; }

		public void BeginInit() { }

		public void EndInit() { }

		public void HideWindow(ICAWindowType window)
		{
			hiddenWindows.Add(window);
		}

		public void SetProp(string name, string value)
		{
			props[name] = value;
		}

		public void Startup() { }

		public void Connect()
		{
			try
			{
				connection = new TcpClient(Address, ICAPortNumber);
			}
			catch (SocketException)
			{
				OnConnectFailed?.Invoke(this, EventArgs.Empty);
				return;
			}
			OnConnect?.Invoke(this, EventArgs.Empty);
			// Logon is reported as soon as the TCP connect succeeds and Username is non-null, even
			// if it is empty, with no password or server check here; the real client signs on to a
			// remote session before it reports a logon.
			if (Username != null) OnLogon?.Invoke(this, EventArgs.Empty);
			else OnLogonFailed?.Invoke(this, EventArgs.Empty);
		}

		public bool IsConnected()
		{
			return connection != null && connection.Connected;
		}

		public void Logoff()
		{
			OnDisconnect?.Invoke(this, EventArgs.Empty);
		}

		public void Disconnect()
		{
			connection?.Close();
			connection = null;
			OnDisconnect?.Invoke(this, EventArgs.Empty);
		}
	}
}
