namespace ZenviRa.Net.FTP
{
	/// <summary>
	///		A server's reply: its three-digit code and the text after it.
	/// </summary>
	public class FtpResponse : IFtpResponse
	{
		private readonly int m_code;
		private readonly string m_message;

		public int Code {get {return m_code;}}
		public string Message {get {return m_message;}}

		public override string ToString()
		{
			return m_code+" "+m_message;
		}

		public FtpResponse(int code,string message)
		{
			m_code=code;
			m_message=message;
		}
	}
}
