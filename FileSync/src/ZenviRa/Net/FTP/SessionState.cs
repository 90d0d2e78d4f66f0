namespace ZenviRa.Net.FTP
{
    #region using
    using System;
    #endregion

	/// <summary>
	///		SessionState.
	/// </summary>
	internal class SessionState
	{
		/// <summary>
		///		Gets the raw handle.
		/// </summary>
		public virtual IntPtr FtpHandle {get {throw new InvalidOperationException();}}
		/// <summary>
		///		FTP server name or IP address.
		/// </summary>
		public virtual string Server {get {return "";} set {throw new InvalidOperationException();}}
		/// <summary>
		///		FTP server port.
		/// </summary>
		public virtual int Port {get {throw new InvalidOperationException();} set {throw new InvalidOperationException();}}
		/// <summary>
		///		Current directory.
		/// </summary>
		public virtual FtpDirectory CurrentDirectory	{get {throw new InvalidOperationException();} set {throw new InvalidOperationException();}}
		/// <summary>
		///		Root directory.
		/// </summary>
		public virtual FtpDirectory RootDirectory	{get {throw new InvalidOperationException();}}
		/// <summary>
		///		Control channel.
		/// </summary>
		public virtual ControlChannel ControlChannel	{get {throw new InvalidOperationException();}}
		/// <summary>
		///		Are we in the process of passing data?
		/// </summary>
		public virtual bool IsBusy {get {throw new InvalidOperationException();}}

		/// <summary>
		///		Abort current transfer.
		/// </summary>
		public virtual void AbortTransfer()
		{
			// Every member of this base state throws InvalidOperationException unless a derived
			// state overrides it. Server returning "" and Close doing nothing are the exceptions:
			// both can be called in any state without throwing.
			throw new InvalidOperationException();
		}

		/// <summary>
		///		Connect to server.
		/// </summary>
		/// <param name="user">Username.</param>
		/// <param name="pass">Password.</param>
		public virtual void Connect(string user,string pass)
		{
			// Only SessionDisconnected, among the states shown, overrides this. Calling Connect on
			// any other state throws.
			throw new InvalidOperationException();
		}

		/// <summary>
		///		Close connection.
		/// </summary>
		public virtual void Close()
		{
		}
	}
}
