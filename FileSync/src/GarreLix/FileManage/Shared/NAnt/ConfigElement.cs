/*
 * Defines the NAnt XML elements that describe one file group to synchronize: a named fileGroup
 * with settings, one source, one sink and include, exclude and text pattern lists. NAnt fills each
 * property from the attribute or child element named in its TaskAttribute or BuildElement, while
 * the LexicToken, TokenAttribute and ContextToken attributes attach metadata (display names, token
 * IDs, enum lists, descriptions) to the same members. ConfigSettingsElement nests a ConnStrElement
 * for the database connection. None of these classes act on the values; they only hold what was
 * parsed, with the defaults set in their fields.
 */
namespace GarreLix.FileManage.Shared.NAnt
{
    #region using
    using global::NAnt.Core.Attributes;
    using global::NAnt.Core;
    using GarreLix.Code.Generators;
    #endregion

    [ElementName("fileGroup")]
    [LexicToken("___config.filesync.garrelix", AcceptCommonAttrib = false, DisplayName = "name;id;refid")]
    public class ConfigElement : DataTypeBase
    {
        #region Attributes
        [TaskAttribute("name")]
        [TokenAttribute("name", true, "", Expand = true, vType = ValueType.Normal, Description = "The name of that identifies the file group. It should be unique for each source group and destination inside the backup database.")]
        public string GroupName
        {
            get
            {
                // Only a group with no usable refid must carry its own name; a whitespace-only
                // refid counts as missing.
                if (RefID == null || RefID.Trim() == "")
                {
                    // With refid "x" and no name, the getter returns "" without error; with no
                    // refid and no name it throws at the element's build-file location.
                    if (_name == "")
                    {
                        throw new BuildException("The file group should either has a unique name or refers to a file group that has a unique name!", this.Location);
                    }
                }
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        #endregion

        #region Attributes - Common

        [TaskAttribute("if")]
        [BooleanValidator]
        [TokenAttribute("if", "", vType = ValueType.Inherit, Description = "If true and not unless, the sync job item will be included. The default is true.")]
        public bool IfDefined { get { return _ifDefined; } set { _ifDefined = value; } }

        [TaskAttribute("unless")]
        [BooleanValidator]
        [TokenAttribute("unless", "", vType = ValueType.Inherit, Description = "If true or not if, the sync job item will be excluded. The default is false.")]
        public bool UnlessDefined { get { return _unlessDefined; } set { _unlessDefined = value; } }

        /// <summary>
        /// There is no TaskAttribute and no setter, and the getter always returns null, so this
        /// member carries only the token metadata for the id attribute.
        /// </summary>
        [TokenAttribute("id", false, "", vType = ValueType.Normal, IsID = true, LocalTops = "project", Description = "A unique id for the configuration that can be referenced to.")]
        public string __id { get { return null; } }

        /// <summary>
        /// Same pattern as __id, for the refid attribute; RefTo points the token at the id of
        /// another fileGroup.
        /// </summary>
        [TokenAttribute("refid", false, "", vType = ValueType.Reference, RefTo = "target:fileGroup@id", Description = "An id reference to a unique id of a configuration.")]
        public string __refid { get { return null; } }
        #endregion

        #region xmlElements
        [BuildElement("settings")]
        [ContextToken("settings", "Config Settings", "1", TokenID = "___settings.filesync.garrelix")]
        public ConfigSettingsElement Settings { set => _settings = value; get { return _settings; } }

        [BuildElement("source")]
        [ContextToken("source", "Source", "1", TokenID = "___localfiles.filesync.garrelix")]
        public LocalFileElement Source { set => _source = value; get { return _source; } }

        [BuildElement("sink")]
        [ContextToken("sink", "Sink", "1", TokenID = "___sink.filesync.garrelix")]
        public SinkFileElement Sink { set => _sink = value; get { return _sink; } }

        [BuildElementArray("includes")]
        [ContextToken("includes", "Included list", "*", TokenID = "___filepattern.filesync.garrelix")]
        public FilePatternElement[] IncludeList { set => _includes = value; get { return _includes; } }

        [BuildElementArray("excludes")]
        [ContextToken("excludes", "Excluded list", "*", TokenID = "___filepattern.filesync.garrelix")]
        public FilePatternElement[] ExcludeList { set => _excludes = value; get { return _excludes; } }

        [BuildElementArray("texts")]
        [ContextToken("texts", "Text file list", "*", TokenID = "___filepattern.filesync.garrelix")]
        public FilePatternElement[] TextList { set => _texts = value; get { return _texts; } }
        #endregion

        #region Members
        private ConfigSettingsElement _settings = null;
        private LocalFileElement _source = null;
        private SinkFileElement _sink = null;
        /// <summary>
        /// Includes and excludes start as empty arrays, so code reading them sees zero items rather
        /// than null when the build file has none.
        /// </summary>
        private FilePatternElement[] _includes = new FilePatternElement[0];
        private FilePatternElement[] _excludes = new FilePatternElement[0];
        /// <summary>
        /// Unlike the two lists above, TextList stays null when no texts element is given, so
        /// readers must check for null.
        /// </summary>
        private FilePatternElement[] _texts = null;
        /// <summary>
        /// An empty name is what GroupName treats as "no name" when deciding whether to throw.
        /// </summary>
        private string _name = "";
        /// <summary>
        /// The defaults give if=true and unless=false, so a group without either attribute is
        /// included.
        /// </summary>
        private bool _ifDefined = true;
        private bool _unlessDefined = false;
        #endregion
    }

    [ElementName("connStr")]
    [LexicToken("___connstr.filesync.garrelix", AcceptCommonAttrib = false, DisplayName = "database;server")]
    public class ConnStrElement : Element
    {
        #region Attributes
        [TaskAttribute("server")]
        [TokenAttribute("server", "", Description = "Name or IP address of the database server. The default is the local one.")]
        public string Server { set { _server = value; } get { return _server; } }

        /// <summary>
        /// Database is the only required attribute here; the others keep the field defaults below
        /// when omitted.
        /// </summary>
        [TaskAttribute("database", Required=true)]
        [TokenAttribute("database", true, "", Description = "Name of the database where backup information is stored.")]
        public string Database { set { _database = value; } get { return _database; } }

        [TaskAttribute("user")]
        [TokenAttribute("user", "", vType = ValueType.Normal, Description = "The user name used to access the database server. The default is 'sa'.")]
        public string User { set { _user = value; } get { return _user; } }

        [TaskAttribute("pwd")]
        [TokenAttribute("pwd", "", vType = ValueType.Normal, Description = "The password used to access the database server. The default is ''.")]
        public string Pwd { set { _pwd = value; } get { return _pwd; } }

        [TaskAttribute("persistSec")]
        [TokenAttribute("persistSec", "", vType = ValueType.Boolean, Description = "Whether or not to persist the security information. The default is false.")]
        public bool PersistSecInfo { set { _persist = value; } get { return _persist; } }
        #endregion

        #region Members
        private bool _persist = false;
        /// <summary>
        /// Server defaults to "(local)", user to "sa" and password to "", matching the token
        /// descriptions.
        /// </summary>
        private string _server = "(local)";
        private string _database;
        private string _user = "sa";
        private string _pwd = "";
        #endregion
    }

    [ElementName("settings")]
    [LexicToken("___settings.filesync.garrelix", AcceptCommonAttrib =false, DisplayName = "jobName")]
    public class ConfigSettingsElement : Element
    {
        #region Attributes
        [TaskAttribute("active", Required = false)]
        [TokenAttribute("active", "", vType = ValueType.Boolean, Description = "Whether or not the file group is active. Inactive groups are not processed. The default behaviour is 'active'.")]
        public bool IsActive { set { _active = value; } get { return _active; } }

        /// <summary>
        /// Required, and the token limits it to one of MSSQL, ORACLE, ACCESS or FIREBIRD.
        /// </summary>
        [TaskAttribute("dbType", Required = true)]
        [TokenAttribute("dbType", true, "", vType = ValueType.Enum, EnumList = "MSSQL;ORACLE;ACCESS;FIREBIRD", Description = "The type of the synchronization database.")]
        public string DBType { set { _dbType = value; } get { return _dbType; } }

        [BuildElement("dbConn")]
        [ContextToken("dbConn", "DB Connection", "1", TokenID = "___connstr.filesync.garrelix")]
        public ConnStrElement ConnectionStr { set => _connectionStr = value; get { return _connectionStr; } }

        [TaskAttribute("forceUpload", Required = false)]
        [TokenAttribute("forceUpload", "", vType = ValueType.Boolean, Description = "Whether or not to force transfer. The default is false.")]
        public bool ForceUpload { set { _forceUpload = value; } get { return _forceUpload; } }

        #region Members
        ConnStrElement _connectionStr;
        bool _forceUpload = false;
        /// <summary>
        /// Groups are active unless the build file sets active to false.
        /// </summary>
        bool _active = true;
        string _dbType;
        #endregion

        /// <summary>
        /// Incremental has no TaskAttribute, so the build file cannot set it; it stays true unless
        /// code assigns it.
        /// </summary>
        public bool Incremental { set { _incremental = value; } get { return _incremental; } }

        [TaskAttribute("recurs", Required = false)]
        [TokenAttribute("recurs", "", vType = ValueType.Boolean, Description = "Whether or not to scan the source recursively down to the sub folder tree. The default is true")]
        public bool Recurs { set { _recurs = value; } get { return _recurs; } }

        /// <summary>
        /// GetDiff likewise has no TaskAttribute and defaults to false.
        /// </summary>
        public bool GetDiff { set { _diff = value; } get { return _diff; } }
        #endregion

        #region Members
        bool _incremental = true;
        bool _diff = false;
        /// <summary>
        /// Recursive scanning is on by default.
        /// </summary>
        bool _recurs = true;
        #endregion
    }
}
