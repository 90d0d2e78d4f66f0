namespace ZenviRa.Net.FTP
{
	#region using
	using System;
	#endregion

	/// <summary>
	///		Progress of a file transfer.
	/// </summary>
	public class FtpFileTransferArgs : EventArgs, IFtpFileTransferArgs
	{
		private readonly long m_total;
		private readonly long m_transfered;

		public long TotalBytes {get {return m_total;}}
		public long TotalBytesTransfered {get {return m_transfered;}}

		public FtpFileTransferArgs(long total,long transfered)
		{
			m_total=total;
			m_transfered=transfered;
		}
	}

	/// <summary>
	///		A command sent on the control channel.
	/// </summary>
	public class FtpCommandEventArgs : EventArgs
	{
	}

	/// <summary>
	///		A reply read from the control channel.
	/// </summary>
	public class FtpResponseEventArgs : EventArgs
	{
	}
}
