/*
 * Defines NAnt build elements that describe where a file sync reads from and writes to: a local
 * folder with optional domain credentials, or an FTP folder whose login details come from a
 * required account child. Each class carries two attribute sets, one that NAnt uses to bind XML
 * attributes and child elements, and lexical tokens with ids, display names and descriptions for a
 * token-driven generator. Subclasses narrow their parents by overriding properties so they return
 * fixed empty values and drop assignments. A source holds one FTP location plus a relative path,
 * while a sink chooses between a local and an FTP location and carries version settings.
 */
using System;
using System.Resources;

using NAnt.Core;
using NAnt.Core.Attributes;

using GarreLix.Code.Generators;
using TokenValueType = GarreLix.Code.Generators.ValueType;

namespace GarreLix.FileManage.Shared.NAnt
{
    [ElementName("localFiles")]
    [LexicToken("___localfiles.filesync.garrelix", DisplayName = "folder", AcceptCommonAttrib = false)]
    public class LocalFileElement : Element
    {
        private string _root;
        private string _domain;

        /// <summary>
        /// Read-only; the value comes from _protocol, which starts as Local and is never reassigned
        /// in this class.
        /// </summary>
        public virtual FileProtocols Protocol
        {
            get { return _protocol; }
        }

        /// <summary>
        /// Required both by NAnt and by the token description, with a folder probe hint; the value
        /// is stored as given, without trimming or checks.
        /// </summary>
        [TokenAttributeAttribute("folder", true, "", vType = TokenValueType.String, Probe = ProbeType.Folder, Description = "The root folder of the operation.")]
        [TaskAttribute("folder", Required = true)]
        public string Root
        {
            get { return _root; }
            set { _root = value; }
        }

        [TaskAttribute("domain")]
        [TokenAttributeAttribute("domain", "", vType = TokenValueType.String, Description = "The of the source/sink. It is used in local area network only.")]
        public virtual string Domain
        {
            get { return _domain; }
            set { _domain = value; }
        }

        [TokenAttributeAttribute("user", "", vType = TokenValueType.String, Description = "User name to access the file system.")]
        [TaskAttribute("user")]
        public virtual string User
        {
            get { return _user; }
            set { _user = value; }
        }

        [TaskAttribute("password")]
        [TokenAttributeAttribute("password", "", vType = TokenValueType.String, Description = "Password to access the file system.")]
        public virtual string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Credentials default to empty strings rather than null, so an element without user or
        /// password attributes yields "".
        /// </summary>
        private string _user = "";
        private string _password = "";
        private FileProtocols _protocol = FileProtocols.Local;

        public LocalFileElement()
        {
        }
    }

    [LexicToken("___ftpfiles.filesync.garrelix", DisplayName = "folder", AcceptCommonAttrib = false)]
    [ElementName("ftpFiles")]
    public class FtpFileElement : LocalFileElement
    {
        private FtpAccountElement _acc;

        /// <summary>
        /// Returns this subclass's own private _protocol field (Ftp); the base field of the same
        /// name is private and separate, so each class reports its own protocol.
        /// </summary>
        public override FileProtocols Protocol
        {
            get { return _protocol; }
        }

        /// <summary>
        /// FTP locations discard domain, user and password: getters return empty strings and
        /// setters drop the value, leaving the Account child to carry login details.
        /// </summary>
        public override string Domain
        {
            get { return ""; }
            set { }
        }

        public override string User
        {
            get { return ""; }
            set { }
        }

        public override string Password
        {
            get { return ""; }
            set { }
        }

        /// <summary>
        /// Required child element; GetBaseDir on a source or sink reads its BaseDir, so a missing
        /// account fails there.
        /// </summary>
        [ContextToken("account", "Account Params", "1", TokenID = "___ftpacc.filesync.garrelix")]
        [BuildElement("account", Required = true)]
        public FtpAccountElement Account
        {
            get { return _acc; }
            set { _acc = value; }
        }

        private FileProtocols _protocol = FileProtocols.Ftp;

        public FtpFileElement()
        {
        }
    }

    [ElementName("source")]
    [LexicToken("___source.filesync.garrelix", AcceptCommonAttrib = false)]
    public class SourceFileElement : Element
    {
        private string _relpath;

        [TokenAttributeAttribute("path", true, "", Description = "The path (relative to the root) to the item. ")]
        [TaskAttribute("path")]
        public virtual string RelPath
        {
            get { return _relpath; }
            set { _relpath = value; }
        }

        /// <summary>
        /// Offered as a choice in the Source Info group and not required by NAnt, so it can stay
        /// null.
        /// </summary>
        [ContextToken("ftp", "Source Info", "1", AggrType = AggregateType.Choice, TokenID = "___ftpfiles.filesync.garrelix")]
        [BuildElement("ftp")]
        public virtual FtpFileElement Ftp
        {
            get { return _ftp; }
            set { _ftp = value; }
        }

        /// <summary>
        /// Joins the account base directory and this location's root with exactly one slash:
        /// BaseDir "/pub/" and Root "/data/" give "/pub" + "/" + "data" = "/pub/data". An empty
        /// Root leaves a trailing slash ("/pub/"). Throws if Ftp or its Account is null.
        /// </summary>
        public string GetBaseDir()
        {
            return _ftp.Account.BaseDir.TrimEnd('/') + "/" + _ftp.Root.Trim('/');
        }

        /// <summary>
        /// Protected so that SinkFileElement's Ftp override stores into this same field, which
        /// keeps GetBaseDir working for sinks.
        /// </summary>
        protected FtpFileElement _ftp = null;

        public SourceFileElement()
        {
        }
    }

    [LexicToken("___sink.filesync.garrelix", AcceptCommonAttrib = false)]
    [ElementName("sink")]
    public class SinkFileElement : SourceFileElement
    {
        private string _versionPath;

        /// <summary>
        /// A sink has no relative path: reads always give "" and writes are ignored.
        /// </summary>
        public override string RelPath
        {
            get { return ""; }
            set { }
        }

        [TokenAttributeAttribute("version", "", vType = TokenValueType.String, Description = "An overall version number used to identify the current scan. It can be empty.")]
        [TaskAttribute("version")]
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// The token offers only append or subpath, with subpath as its default value.
        /// </summary>
        [TokenAttributeAttribute("versionPath", "subpath", vType = TokenValueType.Enum, EnumList = "append;subpath", Description = "An overall version number used to identify the current scan. It can be empty.")]
        [TaskAttribute("versionPath")]
        public string VersionPath
        {
            get { return _versionPath; }
            set { _versionPath = value; }
        }

        /// <summary>
        /// Local and Ftp are both choices in the Sink Info group, so a sink names one kind of
        /// destination; GetBaseDir only uses the Ftp one.
        /// </summary>
        [ContextToken("local", "Sink Info", "1", AggrType = AggregateType.Choice, TokenID = "___localfiles.filesync.garrelix")]
        [BuildElement("local")]
        public LocalFileElement Local
        {
            get { return _local; }
            set { _local = value; }
        }

        [ContextToken("ftp", "Sink Info", "1", AggrType = AggregateType.Choice, TokenID = "___ftpfiles.filesync.garrelix")]
        [BuildElement("ftp")]
        public override FtpFileElement Ftp
        {
            get { return _ftp; }
            set { _ftp = value; }
        }

        /// <summary>
        /// Version starts as an empty string, which the token description allows.
        /// </summary>
        protected string _version = "";
        protected LocalFileElement _local = null;

        public SinkFileElement()
        {
        }
    }

    public delegate void LogHandler(LogLevel lev, string msg);
    /// <summary>
    /// Values returned by the Protocol properties: Local for LocalFileElement, Ftp for
    /// FtpFileElement.
    /// </summary>
    public enum FileProtocols { Local, Ftp}
    public enum LogLevel { None, Verbose, Info, Debug, Error, Warning }
}
