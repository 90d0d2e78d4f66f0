namespace ZenviRa.Net.FTP
{
	#region using
	using System;
	#endregion

	/// <summary>
	///		A refused command or login, with the server's reply.
	/// </summary>
	public class FtpException : Exception
	{
		private readonly FtpResponse m_response;

		public int ResponseCode {get {return m_response.Code;}}

		public FtpException(string message,FtpResponse response) : base(message)
		{
			m_response=response;
		}
	}
}
