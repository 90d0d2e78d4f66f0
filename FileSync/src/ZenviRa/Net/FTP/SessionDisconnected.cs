namespace ZenviRa.Net.FTP
{
	#region using
    #endregion

    /// <summary>
    ///     SessionDisconnected.
    /// </summary>
	internal class SessionDisconnected : SessionState
	{
        #region Members
        #region Private
        private readonly Session m_host;
		private string m_server;
		private int m_port;
        #endregion
        #endregion

        #region Public
        #region Properties
		public override string Server {get {return m_server;} set {m_server=value;}}
		public override int Port {get {return m_port;} set {m_port=value;}}
        #endregion

        #region Methods
        /// <summary>
        ///     Connect to server.
        /// </summary>
        /// <param name="user">Username.</param>
        /// <param name="pass">Password.</param>
        public override void Connect(string user,string pass)
        {
            var c = new ControlChannel(m_host)
            {
                Server = m_server,
                Port = m_port
            };
            c.Connect();
            try
            {
                c.FtpCommand("USER "+user);
                // A 331 reply means the server wants a password. If USER is answered with 230
                // directly, PASS is never sent.
                if(c.LastResponse.Code==331)
                    c.FtpCommand("PASS "+pass);
                // Any final code other than 230 counts as a failed login, whichever command
                // produced it.
                if(c.LastResponse.Code!=230)
                    throw new FtpException("Failed to login.",c.LastResponse);
                // The host switches to the connected state before the root directory is read, so
                // InitRootDirectory runs against the new state.
                m_host.State=new SessionConnected(m_host,c);
                ((SessionConnected)m_host.State).InitRootDirectory();
            } catch {
                // Any failure after the channel opened closes it, and the host is disconnected
                // again. The bare throw keeps the original exception and stack.
                c.Close();
                m_host.State=this;
                throw;
            }
        }
        #endregion
        #endregion

	    #region Constructors
		internal SessionDisconnected(Session h)
		{
			// 21 is the standard FTP control port. It stays the default until Port is set.
			m_port=21;
			m_host=h;
		}
	    #endregion
    }
}
