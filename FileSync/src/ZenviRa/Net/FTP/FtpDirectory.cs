namespace ZenviRa.Net.FTP
{
	#region using
	using System.IO;
	using System.Net.Sockets;
	using System.Text.RegularExpressions;
	#endregion

	/// <summary>
	///		FtpDirectory: a folder on the server, named by its full path.
	/// </summary>
	public class FtpDirectory : IFtpItem
	{
		#region Members
		#region Private
		private readonly SessionConnected m_session;
		private readonly string m_name;
		private readonly string m_fullName;
		#endregion
		#endregion

		#region Public
		#region Properties
		public string Name {get {return m_name;}}
		/// <summary>
		///		The full path, ending in '/'.
		/// </summary>
		public string FullName {get {return m_fullName;}}
		#endregion

		#region Methods
		public override string ToString()
		{
			return m_fullName;
		}

		/// <summary>
		///		Returns the subfolder, or null when there is none.
		/// </summary>
		public FtpDirectory CheckExistsSubdir(string name)
		{
			ControlChannel c=m_session.ControlChannel;
			c.FtpCommand("CWD "+m_fullName+name);
			if(c.LastResponse.Code>=400)
				return null;
			c.Execute("CWD "+m_session.CurrentDirectory.FullName);
			return new FtpDirectory(m_session,m_fullName,name);
		}

		public FtpDirectory AddSubdir(string name)
		{
			m_session.ControlChannel.Execute("MKD "+m_fullName+name);
			return new FtpDirectory(m_session,m_fullName,name);
		}

		/// <summary>
		///		Uploads a local file into this folder under its own name.
		/// </summary>
		public void PutFile(string localPath)
		{
			string name=localPath.Substring(localPath.LastIndexOfAny(new char[] {'/','\\'})+1);
			using(FileStream file=File.OpenRead(localPath))
			{
				Transfer("STOR "+m_fullName+name,file,file.Length,true);
			}
		}

		/// <summary>
		///		Downloads remoteName from this folder into localPath.
		/// </summary>
		public void GetFile(string localPath,string remoteName)
		{
			ControlChannel c=m_session.ControlChannel;
			c.FtpCommand("SIZE "+m_fullName+remoteName);
			long total=c.LastResponse.Code==213 ? long.Parse(c.LastResponse.Message.Trim()) : 0;
			using(FileStream file=File.Create(localPath))
			{
				Transfer("RETR "+m_fullName+remoteName,file,total,false);
			}
		}
		#endregion
		#endregion

		#region Private
		/// <summary>
		///		Runs command over a passive data connection, copying the local stream to it or
		///		from it, and reports progress.
		/// </summary>
		private void Transfer(string command,Stream local,long total,bool upload)
		{
			ControlChannel c=m_session.ControlChannel;
			c.Execute("PASV");
			// 227 Entering Passive Mode (h1,h2,h3,h4,p1,p2): the port is p1*256+p2.
			Match m=Regex.Match(c.LastResponse.Message,@"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
			int port=int.Parse(m.Groups[5].Value)*256+int.Parse(m.Groups[6].Value);
			using(TcpClient data=new TcpClient(c.Server,port))
			{
				c.Execute(command);
				Stream net=data.GetStream();
				Stream from=upload ? local : net;
				Stream to=upload ? net : local;
				byte[] buffer=new byte[8192];
				long done=0;
				int n;
				while((n=from.Read(buffer,0,buffer.Length))>0)
				{
					to.Write(buffer,0,n);
					done+=n;
					m_session.Host.OnFileTransferProgress(new FtpFileTransferArgs(total,done));
				}
			}
			c.ReadResponse();
			c.Check();
		}
		#endregion

		#region Constructors
		internal FtpDirectory(SessionConnected session,string parentPath,string name)
		{
			m_session=session;
			m_name=name;
			m_fullName=(parentPath.TrimEnd('/')+"/"+name).TrimEnd('/')+"/";
		}
		#endregion
	}
}
