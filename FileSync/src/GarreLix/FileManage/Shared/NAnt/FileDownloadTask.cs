/*
 * Implements the NAnt downloader task, which fetches each listed source file from an FTP server
 * into a local folder that mirrors the remote relative path. For every source, ExecuteTask derives
 * the remote and local paths, creates the local folder, points the shared session at the remote
 * folder and downloads the file. The Ftp property connects lazily using the static currAcct, so
 * currAcct must be set before the first read; ExecuteTask does this per source. When the next
 * source is on another domain, assigning null to Ftp closes the session and clears the directory
 * cache, and the next read reconnects. OnProgress draws a dotted progress line per transfer.
 */
namespace GarreLix.FileManage.Shared.NAnt
{
    #region using
    using GarreLix.Code.Generators;
    using ZenviRa.Net.FTP;
    using global::NAnt.Core;
    using global::NAnt.Core.Attributes;
    using System;
    using System.Collections;
    using System.IO;
    using ValueType = GarreLix.Code.Generators.ValueType;
    #endregion

    [TaskName("downloader")]
    [LexicToken("___filedownload.remote.garrelix", DisplayName = "outdir")]
    public class FileDownloadTask: Task
    {
        #region Static
        /// <summary>
        /// Both fields are static, so every instance of this task in the process shares one session
        /// and one directory cache; currAcct, the session's account, is static with them.
        /// </summary>
        private static Session Ftp_ = null;
        private static Hashtable DirTable = new Hashtable();
        #endregion

        #region Members
        /// <summary>
        /// Percent already drawn for the current transfer; 0 means no header has been printed yet.
        /// </summary>
        double lastPercent = 0;
        static FtpAccountElement currAcct = null;
        private FtpFileEventHandler _delProgress;
        private string _outdir;
        private SourceFileElement[] _srcs;
        #endregion

        #region Methods
        /// <summary>
        /// Prints one dot per 2 percent step: after the header lastPercent is 0.00001, so at p=10
        /// the loop runs for i=0.00001, 2.00001, 4.00001, 6.00001, 8.00001, giving five dots, and
        /// lastPercent becomes 10.
        /// </summary>
        private void OnProgress(object sender, IFtpFileTransferArgs args)
        {
            double p = 100.0 * args.TotalBytesTransfered / args.TotalBytes;
            // lastPercent == 0 marks a new transfer. The tiny bump prints the header once without
            // counting as progress.
            if (lastPercent == 0)
            {
                Console.Write("Total: " + args.TotalBytes + " bytes -> ");
                lastPercent += 0.00001;
            }
            if (p - lastPercent > 2.0)
            {
                for (var i = lastPercent; i < p; i += 2.0)
                {
                    Console.Write('.');
                }
                lastPercent = p;
            }
            // At the end of the transfer the line is ended and lastPercent reset, so the next file
            // prints its own header. An unknown total (0) ends it at every callback.
            if (args.TotalBytesTransfered >= args.TotalBytes)
            {
                Console.WriteLine();
                lastPercent = 0;
            }
        }
        #endregion

        #region Properties
        public Session Ftp
        {
            get
            {
                if (Ftp_ == null)
                {
                    // Assigning through the property stores the new session in Ftp_, so every
                    // later read of Ftp in this block returns it without creating another.
                    Ftp = new Session();
                    Ftp.Server = currAcct.Domain;
                    Ftp.Port = currAcct.Port;
                    // The handler is built once per task instance and reused, so the setter can
                    // detach the same delegate it attached.
                    if (_delProgress==null)
                    {
                        _delProgress = new FtpFileEventHandler(OnProgress);
                    }
                    Ftp.FileTransferProgress += _delProgress;
                    String port =  "";
                    // The port is shown in the log only when it is not the standard FTP port 21.
                    if (Ftp.Port!=21)
                    {
                        port = ":" + Ftp.Port.ToString();
                    }
                    Log(Level.Info, "Connecting to FTP server... Server=" + Ftp.Server + port);
                    Ftp.Connect(currAcct.User, currAcct.Password);
                    // Compares with BaseDir normalized to a single trailing slash, e.g. "/pub" and
                    // "/pub/" both become "/pub/", and changes directory only when the server did
                    // not start there.
                    if (Ftp.CurrentDirectory.FullName != currAcct.BaseDir.TrimEnd(new char[] { '/' }) + "/")
                    {
                        Ftp.ControlChannel.CWD(currAcct.BaseDir);
                    }

                    // Build directory objects
                    DirTable[Ftp.CurrentDirectory.FullName] = Ftp.CurrentDirectory;
                    Log(Level.Info, "Connected successfully to FTP server.");
                }
                return Ftp_;
            }
            set
            {
                // Only assigning null to a connected session detaches the progress handler, clears
                // the directory cache and closes; errors from closing are ignored, and Ftp_
                // becomes null either way.
                if (value == null && Ftp_ != null && Ftp_.IsConnected)
                {
                    Ftp.FileTransferProgress -= _delProgress;
                    try
                    {
                        DirTable.Clear();
                        Ftp_.Close();
                    }
                    catch
                    {
                    }
                }
                Ftp_ = value;
            }
        }

        [TaskAttribute("outdir", Required = true)]
        [TokenAttribute("outdir", true, "", vType = ValueType.Normal, Probe = ProbeType.Folder,  Description = "The root folder of the operation.")]
        public string OutDir { get => _outdir; set => _outdir = value; }

        [BuildElementArray("source")]
        [ContextToken("source", "Source List", "+", TokenID = "___source.filesync.garrelix")]
        public SourceFileElement[] Sources { get => _srcs; set => _srcs = value; }
        #endregion

        #region Overrides
        protected override void ExecuteTask()
        {
            foreach (SourceFileElement srcFile in _srcs)
            {
                var baseDir = srcFile.GetBaseDir();
                // Example: RelPath "\sub\a.txt" with base dir "/data/" gives ftpRelPath
                // "sub/a.txt" and ftpFile "/data/sub/a.txt"; with outdir "C:\out\" the local file
                // is "C:\out\sub\a.txt".
                var ftpRelPath = srcFile.RelPath.Replace('\\', '/').TrimStart(new char[] { '/' });
                var ftpFile = baseDir.TrimEnd(new char[] { '/' }) + "/" + ftpRelPath;
                var localFile = _outdir.TrimEnd(new char[] { '\\' }) + "\\" + ftpRelPath.Replace('/', '\\');
                // The path is built with backslashes and then converted, so the same code yields
                // valid paths where the separator is '/'.
                localFile = localFile.Replace('\\', Path.DirectorySeparatorChar);

                // A source on a different domain drops the current session; the next read of Ftp
                // reconnects with the account set just below.
                if (currAcct != null && currAcct.Domain != srcFile.Ftp.Domain)
                {
                    Ftp = null;
                }
                currAcct = srcFile.Ftp.Account;

                // localFile always contains a separator because one is inserted after outdir, so
                // the index is never -1 here.
                int i = localFile.LastIndexOf(Path.DirectorySeparatorChar);
                var localDir = localFile.Substring(0, i);
                if (!Directory.Exists(localDir))
                {
                    Directory.CreateDirectory(localDir);
                }

                // With "/data/sub/a.txt" this splits into ftpDir "/data/sub/" (trailing slash
                // kept) and ftpLocalName "a.txt".
                i = ftpFile.LastIndexOf('/');
                var ftpDir = ftpFile.Substring(0, i + 1);
                var ftpLocalName = ftpFile.Substring(i + 1);

                // Index of the slash before the last folder name; for "/data/sub" it is 5, giving
                // parent "/data/" and folder "sub".
                i = ftpDir.TrimEnd(new char[] { '/' }).LastIndexOf('/');
                // The directory is switched only when the session is not already in the target
                // folder, so consecutive files in one folder skip the change.
                if (Ftp.CurrentDirectory.FullName != Ftp.RootDirectory.FullName + ftpDir.TrimStart(new char[] { '/' }))
                {
                    var ftpParent = ftpDir.Substring(0, i + 1);
                    var ftpLocalDir = ftpDir.Substring(i + 1).TrimEnd(new char[] { '/' });

                    // A cached directory object is reused when present; otherwise one is built
                    // from the parent path and folder name on the connected session.
                    if (DirTable[Ftp.RootDirectory + ftpDir.TrimStart(new char[] { '/' })] == null)
                    {
                        Ftp.CurrentDirectory = new FtpDirectory((SessionConnected)Ftp.State, ftpParent, ftpLocalDir);

                    }
                    else
                    {
                        Ftp.CurrentDirectory = DirTable[Ftp.RootDirectory + ftpDir.TrimStart(new char[] { '/' })] as FtpDirectory;
                    }
                }
                // Downloads the remote file ftpLocalName from the current directory into
                // localFile.
                Ftp.CurrentDirectory.GetFile(localFile, ftpLocalName);
                Log(Level.Info, "File: <" + localFile + "> retrieved ...");
            }
        }
        #endregion
    }
}
