/*
 * Implements the NAnt <fileSync> task: the verb attribute and the <group> child elements describe
 * the work, and ExecuteTask hands it to the static SyncJob. ExecuteTask first calls SyncJob.Init,
 * then GetConfig turns each enabled group into a Config, building its connection string, versioned
 * destination and pattern lists, and stores the array on SyncJob.Configs. Only then is the task's
 * handler attached to SyncJob.Logger and SyncJob.Execute called; OnLog forwards those messages to
 * NAnt's log at the matching level.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAnt.Core;
using NAnt.Core.Attributes;
using System.ComponentModel;

using System.Collections;
using System.Text.RegularExpressions;
using GarreLix.Code.Generators;

namespace GarreLix.FileManage.Shared.NAnt
{
    /// <summary>
    /// Synchronizes a local file set with its backup counterpart on a remote host by archiving
    /// new and changed items to the remote host depending on their status and shadow them by
    /// incremental date stamps using FTP or LAN protocol.
    /// </summary>
    [LexicToken("___filesync.garrelix", DisplayName = "verb")]
    [TaskName("fileSync")]
    public class FileSyncTask : global::NAnt.Core.Task
    {
        /// <summary>
        /// Stored in the static SyncJob.mode rather than on the task, so the value is shared with
        /// everything that reads SyncJob; the TokenAttribute lists scan, listen and dbsync as the
        /// choices.
        /// </summary>
        [TaskAttribute("verb", Required = true)] 
        [TokenAttribute("verb", true, "", vType = GarreLix.Code.Generators.ValueType.RunOption, EnumList = "scan;listen;dbsync", Description = "The action performed.")]       
        public string Verb
        {
            get { return SyncJob.mode;}
            set { SyncJob.mode = value;} 
        }


        ConfigElement[] _jobs = null;

        /// <summary>
        /// Each &lt;group&gt; child becomes one ConfigElement and, unless it is skipped, one
        /// Config.
        /// </summary>
        [BuildElementArray("group")]
        [ContextToken("group", "Sync job list", "+", TokenID = "___config.filesync.garrelix")]
        public ConfigElement[] Jobs
        {
            get { return _jobs; }
            set { _jobs = value; }
        }

        /// <summary>
        /// Fills Config fields directly instead of parsing XML, so the checks in Config(XmlNode),
        /// such as rejecting FTP with incremental backup, are not run here.
        /// </summary>
        void GetConfig()
        {
            ArrayList jobList = new ArrayList();

            Configs jobConfigs = new Configs();
            foreach (ConfigElement job in Jobs)
            {
                // A group is skipped when its if condition is false or its unless condition is
                // true.
                if (!job.IfDefined || job.UnlessDefined)
                {
                    this.Log(Level.Verbose, "Sync Job: <{0}> is ignored.", job.ID);
                    continue;
                }

                Config cfg = new Config();

                

                // The name must stay the same across runs: GroupName is used first, then ID, and
                // with neither the build fails.
                if (job.GroupName != "")
                {
                    cfg.Name = job.GroupName;
                }
                else if (job.ID != "")
                {
                    cfg.Name = job.ID;
                }
                else 
                    throw new BuildException("A fixed file group name should be assigned for referencing purposes in subsequent sessions.", Location);

                // Set to 10 as is; the XML constructor multiplies its attribute by 1000 instead.
                cfg.RefreshInterval = 10;

                cfg.DBType = job.Settings.DBType;
                cfg.GenDifference = job.Settings.GetDiff;
                cfg.ForceUpload = job.Settings.ForceUpload;
                cfg.Version = job.Sink.Version;
                // Incremental only when requested and the sink names a version; a blank version
                // turns it off.
                cfg.IncrementalBackup = job.Settings.Incremental && cfg.Version.Trim() != string.Empty;                
                cfg.Active = job.Settings.IsActive;
                cfg.RecurseFolders = job.Settings.Recurs;

                // Firebird gets a key=value string built here: user 'sa' maps to SYSDBA, an empty
                // password is replaced by a fixed default, and '(local)' becomes localhost,
                // followed by fixed port, dialect and pooling settings.
                if (cfg.DBType.ToUpper() == "FIREBIRD")
                {
                    if (job.Settings.ConnectionStr.User == "sa")
                        cfg._connectionString = "User=SYSDBA;";
                    else 
                        cfg._connectionString = "User=" + job.Settings.ConnectionStr.User + ";";
                    if (job.Settings.ConnectionStr.Pwd == "")
                        cfg._connectionString += "Password=masterkey;";
                    else 
                        cfg._connectionString += "Password=" + job.Settings.ConnectionStr.Pwd + ";";

                    // A database given as a drive path such as 'C:\data\site.fdb' must exist;
                    // names that do not match the pattern are passed on unchecked.
                    if (Regex.IsMatch(job.Settings.ConnectionStr.Database, @"[a-z]\:(?:\\[^\\]+)+", RegexOptions.IgnoreCase) && !File.Exists(job.Settings.ConnectionStr.Database))
                        throw new global::NAnt.Core.BuildException("The database file: <" + job.Settings.ConnectionStr.Database + "> does not exists");

                    cfg._connectionString += "DataBase=" + job.Settings.ConnectionStr.Database + ";";

                    if (job.Settings.ConnectionStr.Server == "(local)")
                        cfg._connectionString += "DataSource=localhost;";
                    else 
                        cfg._connectionString += "DataSource=" + job.Settings.ConnectionStr.Server + ";";

                    cfg._connectionString += "Port=3050;Dialect=3;Charset=NONE;Role=;Connection lifetime=15;Pooling=true;MinPoolSize=0;MaxPoolSize=50;Packet Size=8192;ServerType=0";
                }
                else
                {
                    // Other types get an OLE DB style string without a provider, e.g. 'Persist
                    // Security Info=False;Data Source=srv;Initial Catalog=db;User ID=u;Pwd=p' once
                    // the trailing ';' is trimmed; Config.connectionString adds the provider for
                    // mssql, access and oracle.
                    cfg._connectionString = "Persist Security Info=";
                    cfg._connectionString += job.Settings.ConnectionStr.PersistSecInfo ? "True;" : "False;";
                    cfg._connectionString += "Data Source=" + job.Settings.ConnectionStr.Server + ";";
                    cfg._connectionString += "Initial Catalog=" + job.Settings.ConnectionStr.Database + ";";
                    cfg._connectionString += "User ID=" + job.Settings.ConnectionStr.User + ";";
                    cfg._connectionString += "Pwd=" + job.Settings.ConnectionStr.Pwd + ";";
                    cfg._connectionString = cfg._connectionString.TrimEnd(';');
                }

                cfg.SourceFolder = job.Source.Root;
                cfg.SourceDomain = job.Source.Domain;
                cfg.SourceUsername = job.Source.User;
                cfg.SourcePassword = job.Source.Password;
                
                // Whitespace runs collapse to one space. If the version parses as a UTC date-time
                // (a 'Z' is appended for the check), its colons become underscores, so hh:mm:ss
                // turns into hh_mm_ss, and 'append' mode adds ' GMT'; an unparsable version is
                // kept as text, unlike the XML path, which replaces it with a new timestamp.
                if ( cfg.IncrementalBackup)
                {
                    try
                    {
                        cfg.Version = Regex.Replace ( cfg.Version , @"\s+" , " " ) ;
                        System.DateTime.Parse ( cfg.Version + "Z" ) ;
                        cfg.Version = cfg.Version.Replace ( ":" , "_" ) ;
                        if (job.Sink.VersionPath == "append")
                        {
                            cfg.Version += " GMT";
                        }
                    }
                    catch ( FormatException )
                    {
                        cfg.Version = Regex.Replace ( cfg.Version , @"\s+" , " " ) ;
                    }                
                }
                // FtpFolder loses its leading slashes and uses '/' throughout; with BaseDir
                // '\home\site\', root '\backup' and version V the result is '/home/site/backup
                // (V)' in append mode, '/home/site/backup/V' otherwise, and '/home/site/backup'
                // without incremental backup.
                if (job.Sink.Ftp != null )
                {
                    cfg.TransferMode = Config.TransferModeEnum.Ftp ;
                    cfg.FtpServer = job.Sink.Ftp.Account.Domain;
                    cfg.FtpBaseFolder = job.Sink.Ftp.Account.BaseDir.Replace('\\', '/');
                    cfg.FtpPort = job.Sink.Ftp.Account.Port;
                    cfg.FtpUsername = job.Sink.Ftp.Account.User;
                    cfg.FtpPassword = job.Sink.Ftp.Account.Password ;
                    cfg.FtpFolder = job.Sink.Ftp.Root.TrimStart(new char[] { '/', '\\'} ).Replace('\\', '/') ;
                    if (cfg.IncrementalBackup)
                    {
                        if (job.Sink.VersionPath == "append")
                        {
                            cfg.FtpFolder += " (" + cfg.Version + ")";
                        }
                        else
                        {
                            cfg.FtpFolder += "/" + cfg.Version;
                        }
                    }
                    // A blank base folder leaves FtpFolder relative to the account root.
                    if (cfg.FtpBaseFolder.Trim() != "")
                        cfg.FtpFolder = cfg.FtpBaseFolder.TrimEnd(new char[] { '/' }) + "/" + cfg.FtpFolder;
                }
                else
                {
                    // The local root gets ' (V)' appended in append mode, or '/V' as a subfolder
                    // otherwise.
                    cfg.TransferMode = Config.TransferModeEnum.Windows ;
                    cfg.DestinationFolder = job.Sink.Local.Root ;
                    if (cfg.IncrementalBackup)
                    {
                        if (job.Sink.VersionPath == "append")
                        {
                            cfg.DestinationFolder += " (" + cfg.Version + ")";
                        }
                        else
                        {
                            cfg.DestinationFolder += "/" + cfg.Version;
                        }
                    }
                    cfg.DestinationDomain = job.Sink.Local.Domain;
                    cfg.DestinationUsername = job.Sink.Local.User;
                    cfg.DestinationPassword = job.Sink.Local.Password;
                }
                ArrayList includes = new ArrayList();
                ArrayList includeRx = new ArrayList();
                ArrayList oftexts = new ArrayList();
                ArrayList excludeRx = new ArrayList();
                ArrayList excludes = new ArrayList();

                // A pattern attribute may hold several entries separated by ',' or ';'; each is
                // trimmed, blank ones are dropped, and regex ones are wrapped in ConfigInExItem
                // with the element's flags.
                foreach (FilePatternElement inc in job.IncludeList)
                {
                    foreach (string inc_val in inc.Pattern.Split(new char[]{',', ';'}))
                    {
                        string incval = inc_val.Trim();

                        if (incval == string.Empty)
                            continue;

                        if (inc.IsRegex)
                        {
                            ConfigInExItem item = new ConfigInExItem();

                            item.RxFlags = inc.Flags;
                            item.RxPattern = incval;
                            includeRx.Add(item);
                        }
                        else
                        {
                            includes.Add(incval);
                        }
                    }
                }

                // Excludes are split and sorted into plain and regex lists the same way as
                // includes.
                foreach (FilePatternElement exc in job.ExcludeList)
                {
                    foreach (string exc_val in exc.Pattern.Split(new char[] { ',', ';' }))
                    {
                        string excval = exc_val.Trim();
                        if (excval == string.Empty)
                            continue;

                        if (exc.IsRegex)
                        {
                            ConfigInExItem item = new ConfigInExItem();

                            item.RxFlags = exc.Flags;
                            item.RxPattern = excval;
                            excludeRx.Add(item);
                        }
                        else
                        {
                            excludes.Add(excval);
                        }
                    }
                }

                cfg.Includes = (string[])includes.ToArray(typeof(string));
                cfg.IncludeItems = (ConfigInExItem[])includeRx.ToArray(typeof(ConfigInExItem));
                cfg.Excludes = (string[])excludes.ToArray(typeof (string));
                cfg.ExcludeItems = (ConfigInExItem[])excludeRx.ToArray(typeof (ConfigInExItem));

                // OfTexts is assigned only when text patterns are given; Config.IsOfTextFile
                // compares them with extensions that include the dot, so entries need the leading
                // '.'.
                if (job.TextList != null && job.TextList.Length > 0)
                {
                    foreach (FilePatternElement oft in job.TextList)
                    {
                        foreach (string oftxt in oft.Pattern.Split(new char[] { ',', ';' }))
                        {
                            string txt = oftxt.Trim();
                            if (txt == string.Empty)
                                continue;

                            oftexts.Add(txt);
                        }
                    }

                    cfg.OfTexts = (string[])oftexts.ToArray(typeof(string));
                }
    
                jobList.Add(cfg);
            }

            // Handed to SyncJob through its static Configs before ExecuteTask calls
            // SyncJob.Execute.
            jobConfigs.Items = (Config[])jobList.ToArray(typeof(Config));
            SyncJob.Configs = jobConfigs;
        }
        
        /// <summary>
        /// Maps each SyncJob LogLevel to the NAnt Level of the same name; any other value is
        /// dropped without logging.
        /// </summary>
        private void OnLog(LogLevel lev, string msg)
        {
            Level tlev;
            switch (lev)
            {
                case LogLevel.None: tlev = Level.None; break;
                case LogLevel.Warning: tlev = Level.Warning; break;
                case LogLevel.Error: tlev = Level.Error; break;
                case LogLevel.Verbose: tlev = Level.Verbose; break;
                case LogLevel.Info: tlev = Level.Info; break;
                case LogLevel.Debug: tlev = Level.Debug; break;
                default: return;
            }
            this.Log(tlev, msg);
        }

        /// <summary>
        /// Runs the configured synchronization jobs.
        /// </summary>
        protected override void ExecuteTask()
        {
            LogHandler h = new LogHandler(OnLog);
            SyncJob.Init(); 
            GetConfig();
            // The handler is removed even if Execute throws, so it does not stay on the static Logger.
            SyncJob.Logger += h;
            try
            {
                SyncJob.Execute();
            }
            finally
            {
                SyncJob.Logger -= h;
            }
        }
    }
}
