/*
 * Declares the FTP library's transfer enumerations, event delegate signatures and small read-only
 * interfaces for items, files, server responses, the command channel and transfer progress, plus a
 * COM collection contract.
 */
using System;
using System.Runtime.InteropServices;  // for GUID

namespace ZenviRa.Net.FTP
{
	// Type Library Structures/Enumerations
	public enum TransferMode 
	{
		Ascii				= 0,
		Binary				= 1,
		Unknown				= 2
	}
	public enum TransferDirection 
	{
		Upload				= 0,
		Download			= 1
	}
	public delegate void FtpCommandEventHandler(object sender, FtpCommandEventArgs args);
	public delegate void FtpFileEventHandler(object sender, IFtpFileTransferArgs args);
	public delegate void FtpResponseEventHandler(object sender, FtpResponseEventArgs args);
	/// <summary>
	/// Fixed COM interface id; members are matched by their DispId values, and -4 is the standard
	/// id COM uses to fetch an enumerator.
	/// </summary>
	[GuidAttribute("A4C46780-499F-101B-BB78-00AA00383CBB")]
	public interface IVBCollection 
	{
		[DispId(0)]
		object Item([In] ref object Index);
		[DispId(1)]
		void Add([In] ref object Item, [Optional, In] ref object Key, [Optional, In] ref object Before, [Optional, In] ref object After);
		[DispId(2)]
		int Count();
		[DispId(3)]
		void Remove([In] ref object Index);
		[DispId(-4)]
		[return:MarshalAs(UnmanagedType.IUnknown)]
		object _NewEnum();
	}
	public interface IFtpFile : IFtpItem
	{
		long Size { get; }
	}
	public interface IFtpResponse 
	{
		string Message{ get; }
		int Code{ get; }
	}
	public interface IControlChannel 
	{
		void FtpCommand(string command);
		FtpResponse LastResponse{ get; }
	}
	public interface IFtpItem 
	{
		string Name{ get; }
		string FullName{ get; }
	}
	public interface IFtpFileTransferArgs 
	{
		/// <summary>
		/// Progress is TotalBytesTransfered out of TotalBytes.
		/// </summary>
		long TotalBytes{ get; }
		long TotalBytesTransfered{ get; }
	}
}
