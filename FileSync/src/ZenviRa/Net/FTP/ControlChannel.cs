namespace ZenviRa.Net.FTP
{
	#region using
	using System;
	using System.IO;
	using System.Net.Sockets;
	using System.Text;
	#endregion

	/// <summary>
	///		ControlChannel: the command connection to the server.
	/// </summary>
	public class ControlChannel : IControlChannel
	{
		#region Members
		#region Private
		private readonly Session m_host;
		private string m_server;
		private int m_port;
		private TcpClient m_client;
		private StreamReader m_reader;
		private StreamWriter m_writer;
		private FtpResponse m_lastResponse;
		#endregion
		#endregion

		#region Public
		#region Properties
		public string Server {get {return m_server;} set {m_server=value;}}
		public int Port {get {return m_port;} set {m_port=value;}}
		/// <summary>
		///		The reply to the last command.
		/// </summary>
		public FtpResponse LastResponse {get {return m_lastResponse;}}
		#endregion

		#region Methods
		/// <summary>
		///		Opens the connection and reads the server's greeting.
		/// </summary>
		public void Connect()
		{
			m_client=new TcpClient(m_server,m_port);
			var encoding=new UTF8Encoding(false);
			m_reader=new StreamReader(m_client.GetStream(),encoding);
			m_writer=new StreamWriter(m_client.GetStream(),encoding) {NewLine="\r\n",AutoFlush=true};
			ReadResponse();
			if(m_lastResponse.Code!=220)
			{
				Close();
				throw new FtpException(m_lastResponse.ToString(),m_lastResponse);
			}
		}

		public void Close()
		{
			if(m_client!=null)
				m_client.Close();
			m_client=null;
		}

		/// <summary>
		///		Sends a command and reads its reply into LastResponse, whatever the reply is.
		/// </summary>
		public void FtpCommand(string command)
		{
			m_writer.WriteLine(command);
			ReadResponse();
		}

		public void CWD(string path)
		{
			Execute("CWD "+path);
		}

		public void RMD(string path)
		{
			Execute("RMD "+path);
		}

		public void DELE(string path)
		{
			Execute("DELE "+path);
		}

		/// <summary>
		///		Renames oldPath to newPath.
		/// </summary>
		public void Rename(string newPath,string oldPath)
		{
			Execute("RNFR "+oldPath);
			Execute("RNTO "+newPath);
		}
		#endregion
		#endregion

		#region Internal
		/// <summary>
		///		Sends a command; a reply of 400 or above throws FtpException.
		/// </summary>
		internal void Execute(string command)
		{
			FtpCommand(command);
			Check();
		}

		internal void Check()
		{
			if(m_lastResponse.Code>=400)
				throw new FtpException(m_lastResponse.ToString(),m_lastResponse);
		}

		/// <summary>
		///		Reads one reply; a multi-line reply ("123-" ... "123 ") is read whole.
		/// </summary>
		internal void ReadResponse()
		{
			string line=m_reader.ReadLine();
			if(line==null || line.Length<3)
				throw new IOException("The FTP server closed the connection.");
			string code=line.Substring(0,3);
			var message=new StringBuilder(line.Substring(Math.Min(4,line.Length)));
			if(line.Length>3 && line[3]=='-')
			{
				do
				{
					line=m_reader.ReadLine();
					if(line==null)
						throw new IOException("The FTP server closed the connection.");
					message.Append("\n").Append(line.StartsWith(code+" ") ? line.Substring(4) : line);
				} while(!line.StartsWith(code+" "));
			}
			m_lastResponse=new FtpResponse(int.Parse(code),message.ToString());
		}
		#endregion

		#region Constructors
		public ControlChannel(Session h)
		{
			m_host=h;
		}
		#endregion
	}
}
