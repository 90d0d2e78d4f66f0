namespace ZenviRa.Net.FTP
{
	#region using
	using System.Text.RegularExpressions;
	#endregion

	/// <summary>
	///     SessionConnected: logged in on an open control channel.
	/// </summary>
	internal class SessionConnected : SessionState
	{
		#region Members
		#region Private
		private readonly Session m_host;
		private readonly ControlChannel m_channel;
		private FtpDirectory m_root;
		private FtpDirectory m_current;
		#endregion
		#endregion

		#region Public
		#region Properties
		public override string Server {get {return m_channel.Server;}}
		public override int Port {get {return m_channel.Port;}}
		public override FtpDirectory CurrentDirectory
		{
			get {return m_current;}
			set
			{
				m_channel.CWD(value.FullName);
				m_current=value;
			}
		}
		public override FtpDirectory RootDirectory {get {return m_root;}}
		public override ControlChannel ControlChannel {get {return m_channel;}}
		internal Session Host {get {return m_host;}}
		#endregion

		#region Methods
		/// <summary>
		///     Takes the login folder as root and current folder, and sets binary transfers.
		/// </summary>
		public void InitRootDirectory()
		{
			m_channel.Execute("PWD");
			// 257 "/home/user" is the current directory.
			string path=Regex.Match(m_channel.LastResponse.Message,"\"(.*)\"").Groups[1].Value.Replace("\"\"","\"");
			m_root=new FtpDirectory(this,path,"");
			m_current=m_root;
			m_channel.Execute("TYPE I");
		}

		/// <summary>
		///     Sends QUIT and goes back to the disconnected state.
		/// </summary>
		public override void Close()
		{
			try
			{
				m_channel.FtpCommand("QUIT");
			}
			finally
			{
				m_channel.Close();
				m_host.State=new SessionDisconnected(m_host) {Server=m_channel.Server,Port=m_channel.Port};
			}
		}
		#endregion
		#endregion

		#region Constructors
		internal SessionConnected(Session h,ControlChannel c)
		{
			m_host=h;
			m_channel=c;
		}
		#endregion
	}
}
