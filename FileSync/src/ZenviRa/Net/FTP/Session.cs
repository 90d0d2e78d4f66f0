namespace ZenviRa.Net.FTP
{
	#region using
	#endregion

	/// <summary>
	///		Session: an FTP session, whose behaviour is that of its current state.
	/// </summary>
	public class Session
	{
		#region Members
		#region Private
		private SessionState m_state;
		#endregion
		#endregion

		#region Public
		#region Events
		/// <summary>
		///		Raised while a file is uploaded or downloaded.
		/// </summary>
		public event FtpFileEventHandler FileTransferProgress;
		#endregion

		#region Properties
		public string Server {get {return m_state.Server;} set {m_state.Server=value;}}
		public int Port {get {return m_state.Port;} set {m_state.Port=value;}}
		public bool IsConnected {get {return m_state is SessionConnected;}}
		/// <summary>
		///		Setting it changes the server's working folder.
		/// </summary>
		public FtpDirectory CurrentDirectory {get {return m_state.CurrentDirectory;} set {m_state.CurrentDirectory=value;}}
		public FtpDirectory RootDirectory {get {return m_state.RootDirectory;}}
		public ControlChannel ControlChannel {get {return m_state.ControlChannel;}}
		#endregion

		#region Methods
		public void Connect(string user,string pass)
		{
			m_state.Connect(user,pass);
		}

		public void Close()
		{
			m_state.Close();
		}
		#endregion
		#endregion

		#region Internal
		internal SessionState State {get {return m_state;} set {m_state=value;}}

		internal void OnFileTransferProgress(IFtpFileTransferArgs args)
		{
			if(FileTransferProgress!=null)
				FileTransferProgress(this,args);
		}
		#endregion

		#region Constructors
		public Session()
		{
			m_state=new SessionDisconnected(this);
		}
		#endregion
	}
}
