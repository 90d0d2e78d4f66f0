/*
 * Builds one sync job's settings, either field by field from the NAnt task or from a
 * <configuration> XML node, which the constructor validates and reads in order: general settings,
 * FTP, source and destination folders, transfer mode, then include, exclude and text-extension
 * lists. For incremental backups the destination folder gets a version suffix, which may come from
 * a console picker that lists existing version folders beside the destination; the picker keeps
 * its state in the static verList. The connectionString property adds an OLE DB provider prefix
 * chosen by DBType, and IsOfTextFile checks a file's extension against OfTexts.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Text.RegularExpressions;
using NAnt.Core;

namespace GarreLix.FileManage.Shared.NAnt
{
	public class Config
	{
		/// <summary>
		/// Number of versions the picker shows per page; with 5 versions the pages hold entries
		/// 1-2, 3-4 and 5.
		/// </summary>
		const int	pageSize = 2 ;
        
		public	bool				Active ;
		public	string				Name ;
        public  bool                ForceUpload;
        public	bool				IncrementalBackup;
        public  bool				GenDifference;
		/// <summary>
		/// Filled only as a side effect of reading connectionString.
		/// </summary>
		public	string				DbOleDriver ;
        /// <summary>
        /// Raw connection string without a provider; read it through connectionString, which adds
        /// the provider for mssql, access and oracle.
        /// </summary>
        public  string              _connectionString;
        public  int                 RefreshInterval ;
		public	string				FtpServer ;
		public	int					FtpPort ;
		public	string				FtpBaseFolder ;
		public	string				FtpFolder ;
		public	string				FtpUsername ;
		public	string				FtpPassword ;
		public	bool				RecurseFolders ;
		public	string				SourceFolder ;
		public	string				SourceUsername ;
		public	string				SourcePassword ;
		public	string				SourceDomain ;
		public	string				DestinationFolder ;
		public	string				DestinationUsername ;
		public	string				DestinationPassword ;
		public	string				DestinationDomain ;
		public	string				Version ;		
		public	string[]			Excludes ;
		public	string[]			Includes ;
        public  string[]            OfTexts;
		public	ConfigInExItem[]	ExcludeItems ;
		public	ConfigInExItem[]	IncludeItems;
		public  enum                TransferModeEnum { Windows , Ftp } ;
        
		public	TransferModeEnum	TransferMode ;
        /// <summary>
        /// Lowercased when read from XML; connectionString compares it in upper case, so either
        /// casing matches.
        /// </summary>
        public  string              DBType = "";

		public Config()
		{}

		/// <summary>
		/// Required attributes are read through .Value directly, so each must be present: indexing
		/// a missing attribute gives null and reading its Value throws.
		/// </summary>
		public Config ( XmlNode config_node )
		{
			XmlNode settings_node = config_node.SelectSingleNode ( "settings" ) ;
			XmlNode ftp_settings_node = config_node.SelectSingleNode ( "ftpSettings" ) ;
			XmlNode file_settings_node = config_node.SelectSingleNode ( "fileSettings" ) ;
			XmlNodeList excludes_node_list = config_node.SelectNodes ( "fileSettings/excludes/item" ) ;
			XmlNodeList includes_node_list = config_node.SelectNodes ( "fileSettings/includes/item" ) ;
            XmlNodeList oftexts_node_list = config_node.SelectNodes("fileSettings/oftexts/item");
			
			// settings and fileSettings are mandatory here; ftpSettings is optional and is only
			// checked later, when the transfer mode is ftp.
			if ( settings_node == null || file_settings_node == null || ( excludes_node_list == null && includes_node_list == null ) )
			{
				throw new Exception ( "Configuration file is incorrect (missing nodes)." ) ;                
			}
            
			Active = Convert.ToBoolean ( settings_node.Attributes["active"].Value ) ;
			Name = settings_node.Attributes["name"].Value ;
			ForceUpload = Convert.ToBoolean ( settings_node.Attributes["forceUpload"].Value ) ;
			// Optional booleans default to false when absent; Convert.ToBoolean accepts only
			// true/false in any case and throws FormatException on other text.
			IncrementalBackup = settings_node.Attributes["incrementalBackup"] == null ? false : Convert.ToBoolean ( settings_node.Attributes["incrementalBackup"].Value ) ;
            // A missing connectionString stays null, and connectionString then returns null for
            // every DBType.
            _connectionString = settings_node.Attributes["connectionString"] != null ? settings_node.Attributes["connectionString"].Value : null;
			if ( settings_node.Attributes["dbType"] != null )
			{
				DBType = settings_node.Attributes["dbType"].Value.ToLower ( ) ;
			}
			else
			{
				throw new Exception ( "Database is not specified." ) ;
			}
            // The attribute is multiplied by 1000, so refresh_interval="5" gives 5000.
            RefreshInterval = 1000 * int.Parse(settings_node.Attributes["refresh_interval"].Value);
			if ( ftp_settings_node != null )
			{
				FtpServer = ftp_settings_node.Attributes["server"].Value ;
				// The folder is taken from the root of the FTP account.
				FtpBaseFolder = "/" ;
				// Defaults to 21 when the port attribute is absent.
				FtpPort = ftp_settings_node.Attributes["port"] == null ? 21 : int.Parse ( ftp_settings_node.Attributes["port"].Value ) ;
				FtpFolder = ftp_settings_node.Attributes["folder"].Value ;
				FtpUsername = ftp_settings_node.Attributes["username"].Value ;
				FtpPassword = ftp_settings_node.Attributes["password"].Value ;
			}

			RecurseFolders = Convert.ToBoolean ( file_settings_node.Attributes["recurseFolders"].Value ) ;
			// Trailing backslashes are removed so the version suffix and the LastIndexOf('\\')
			// below act on the folder name itself: 'D:\Backup\' becomes 'D:\Backup'.
			SourceFolder = file_settings_node.Attributes["sourceFolder"].Value.TrimEnd ( '\\' ) ;
			SourceUsername = AttributeValueIfNotNull ( file_settings_node.Attributes["sourceUsername"] ) ;
			SourcePassword = AttributeValueIfNotNull ( file_settings_node.Attributes["sourcePassword"] ) ;
			SourceDomain = AttributeValueIfNotNull ( file_settings_node.Attributes["sourceDomain"] ) ;
			// Optional here and "" when absent; Windows mode rejects an empty destination further
			// down.
			DestinationFolder = AttributeValueIfNotNull ( file_settings_node.Attributes["destinationFolder"] ).TrimEnd ( '\\' ) ;
			Version = AttributeValueIfNotNull ( file_settings_node.Attributes["versionDate"] ).Trim ( ) ;

            // Only incremental jobs with a destination get a version suffix: 'new' takes a fresh
            // UTC timestamp, 'ask' runs the console picker, and any other value is treated as a
            // timestamp.
            if ( IncrementalBackup && DestinationFolder != "")
            {
			    if ( Version.ToLower ( ) == "new" )
			    {
				    // Underscores stand for the colons, which are not allowed in Windows folder names,
				    // so 12:30:05 becomes 12_30_05; the date reads the same in every culture.
				    DestinationFolder += " (" + DateTime.UtcNow.ToString("yyyy-MM-dd HH_mm_ss") + " GMT)";
			    }
			    else if ( Version.ToLower() == "ask" )
			    {
				    // target is the parent folder with its trailing backslash, e.g.
				    // 'D:\Backup\Site' gives 'D:\Backup\'; with no backslash index is -1, target
				    // is empty, and the picker reports the folder as undeterminable.
				    int index = DestinationFolder.LastIndexOf ( "\\" ) ;
				    string target = DestinationFolder.Substring ( 0 , index + 1 ) ;

				    // Emptied so the picker can write the chosen version into it by ref.
				    Version = "" ;

				    System.Console.Out.WriteLine ( "Setup '" + SourceFolder + "'. Please select the version..." ) ;
				    // False means the target could not be determined or the user chose not to
				    // continue; both cases fall back to a fresh timestamp.
				    if ( GetExistingVersion ( ref Version, target ) == true )
				    {
					    DestinationFolder = DestinationFolder + " (" + Version + " GMT)" ;
				    }
				    else
				    {
					    Version = DateTime.UtcNow.ToString ( "yyyy-MM-dd HH_mm_ss" ) ;
					    DestinationFolder = DestinationFolder + " (" + Version + " GMT)" ;
				    }
			    }
			    else
			    {
				    // Runs of whitespace collapse to a single space before the parse check.
				    Version = System.Text.RegularExpressions.Regex.Replace ( Version , @"\s+" , " " ) ;
                    
				    try
				    {
                        // Underscores become colons only for this check, so '12_30_05' parses as a
                        // time, while the folder name keeps underscores; an unparsable value is
                        // replaced by the current UTC timestamp.
                        System.DateTime.Parse ( Version.Replace ( "_" , ":" ) ) ;
					    DestinationFolder = DestinationFolder + " (" + Version.Replace ( ":" , "_" ) + " GMT)" ;
				    }
				    catch ( FormatException )
				    {
					    Version = DateTime.UtcNow.ToString ( "yyyy-MM-dd HH_mm_ss" ) ;
					    DestinationFolder = DestinationFolder + " (" + Version + " GMT)" ;
				    }
                }
            }
            else if (IncrementalBackup)
            {
                throw new System.Exception("Local (LAN) destination folder is not specified for this incremental backup configuration.");
            } 
            // Optional; false when absent.
            GenDifference = file_settings_node.Attributes["genDifference"] == null ? false : Convert.ToBoolean(file_settings_node.Attributes["genDifference"].Value); 
            DestinationUsername = AttributeValueIfNotNull ( file_settings_node.Attributes["destinationUsername"] ) ;
			DestinationPassword = AttributeValueIfNotNull ( file_settings_node.Attributes["destinationPassword"] ) ;
			DestinationDomain = AttributeValueIfNotNull ( file_settings_node.Attributes["destinationDomain"] ) ;
            // Required and matched case-insensitively; only 'ftp' and 'windows' are accepted.
            string Mode = settings_node.Attributes["transferMode"].Value;
            switch (Mode.ToLower()) 
            {
                case "ftp" :
                    TransferMode = TransferModeEnum.Ftp;
                    // FTP mode combined with incremental backup is rejected here.
                    if (IncrementalBackup)
                        throw new BuildException("Configuration options (transferMode, incrementalBackup) combination not supported.");
                    break;
                case "windows" :
                    TransferMode = TransferModeEnum.Windows;
                    break;
                default:
				    throw new BuildException ( "Transfer mode option " + Mode + " is not supported." ) ;
            }
			// Checks that the destination needed by the chosen mode was configured.
			switch ( TransferMode )
			{
				case TransferModeEnum.Windows :
					// AttributeValueIfNotNull returns "" for a missing attribute.
					if ( DestinationFolder == "" )
					{
						throw new BuildException ( "Windows destination settings incomplete/missing." ) ;
					}
					break ;

				case TransferModeEnum.Ftp :
					// FtpServer stays null without an ftpSettings node, because that branch is the
					// only place it is set.
					if ( FtpServer == null || FtpUsername == null )
					{
						throw new BuildException ( "FTP settings incomplete/missing." ) ;
					}
					break ;

				default :
					throw new BuildException ( "Unknown transmission mode." ) ;
			}
			
            ArrayList excludes_list = new ArrayList ( ) ;
			ArrayList includes_list = new ArrayList ( ) ;
            ArrayList oftexts_list = new ArrayList();
            ArrayList exitems_list = new ArrayList();
            ArrayList initems_list = new ArrayList();

			// Items without isRx go to the plain list as their raw value, which is null when the
			// value attribute is absent; regex items default to the flag string 'i'.
			foreach ( XmlNode ex in excludes_node_list )
			{
				string val = ex.Attributes["value"] != null ? ex.Attributes["value"].Value : null ;
				bool isRx = ex.Attributes["isRx"] != null ? Convert.ToBoolean ( ex.Attributes["isRx"].Value ) : false ;
				string rxCfg = ex.Attributes["rxFlags"] != null ? ex.Attributes["rxFlags"].Value : "i";

                if (!isRx)
                {
                    excludes_list.Add(val);
                }
                else
                {
                    ConfigInExItem item = new ConfigInExItem();

                    item.RxPattern = val;
                    item.RxFlags = rxCfg;

                    exitems_list.Add(item);
                }
			}
            
			// Includes split into plain and regex entries the same way as excludes.
			foreach ( XmlNode inc in includes_node_list )
			{
                string val = inc.Attributes["value"] != null ? inc.Attributes["value"].Value : null;
                bool isRx = inc.Attributes["isRx"] != null ? Convert.ToBoolean(inc.Attributes["isRx"].Value) : false;
                string rxCfg = inc.Attributes["rxFlags"] != null ? inc.Attributes["rxFlags"].Value : "i";

                if (!isRx)
                {
                    includes_list.Add(val);
                }
                else
                {
                    ConfigInExItem item = new ConfigInExItem();

                    item.RxPattern = val;
                    item.RxFlags = rxCfg;
                    
                    initems_list.Add(item);
                }
			}
            
            // Entries are compared by IsOfTextFile with a file's extension, dot included.
            if (oftexts_node_list != null)
                foreach (XmlNode oftext in oftexts_node_list)
                {
                    string val = oftext.Attributes["value"] != null ? oftext.Attributes["value"].Value : null;
                    oftexts_list.Add(val);
                }

            // All five arrays are assigned here, empty when no items were found.
            Excludes = (string[])excludes_list.ToArray(typeof(string));
            Includes = (string[])includes_list.ToArray(typeof(string));
            OfTexts = (string[])oftexts_list.ToArray(typeof(string));
            ExcludeItems = (ConfigInExItem[])exitems_list.ToArray(typeof(ConfigInExItem));
            IncludeItems = (ConfigInExItem[])initems_list.ToArray(typeof(ConfigInExItem));
		}

		/// <summary>
		/// Static, so all Config instances share it; each picker call clears and refills it with
		/// one VerItem per distinct version.
		/// </summary>
		static ArrayList verList = null ;
		
		/// <summary>
		/// Reduces the folder to its last path segment and adds it to the VerItem whose trimmed
		/// version matches, creating one if none does; 'D:\Backup\Site' and 'D:\Backup\Docs' with
		/// the same version share one entry.
		/// </summary>
		private static void AddVersion ( string version , string folder )
		{
			if ( verList == null )
			{
				verList = new ArrayList ( ) ;
			}
			int 	pos = folder.LastIndexOf ( '\\' ) ;
			folder = folder.Substring ( pos + 1, folder.Length-pos-1 ) ;
			
			foreach ( VerItem verItem in verList )
			{				
				if ( verItem.version.Trim ( ) == version.Trim ( ) )
				{
					verItem.folders.Add ( folder ) ;
					return ;
				}				
			}

			VerItem item = new VerItem ( ) ;
			item.version = version ;
			item.folders.Add ( folder ) ;			
			verList.Add ( item ) ;		
		}

		/// <summary>
		/// Lists subfolders of target whose names carry the ' (yyyy-MM-dd HH_mm_ss GMT)' suffix,
		/// groups them by version and lets the user page through them on the console. Returns true
		/// with oldver set to the chosen version or a new UTC timestamp, and false when target has
		/// no drive path or the user declines to continue.
		/// </summary>
		private static bool GetExistingVersion ( ref string	oldver , string target )
		{
			int index ;

			index = target.IndexOf ( ":\\" ) ;
			if ( index == -1 )
			{
				System.Console.Out.WriteLine ( "Target folder can not be determined... " ) ;
				return false ;
			}

			// Keeps the text from the drive letter on, e.g. ' D:\Backup\' becomes 'D:\Backup\'.
			target = target.Substring ( index - 1 , target.Length - index + 1 ) ;
			string [] folders = Directory.GetDirectories ( target ) ;
			
			if ( verList != null )
				{
					verList.Clear ( ) ;
				}
			foreach ( string folder in folders )
			{
				// The name must end in a word, a space and the parenthesized timestamp with
				// underscores for colons, the form the constructor writes.
				if ( Regex.IsMatch ( folder.Trim ( ) , @"\w+\s\(\s*\d{4}-\d{1,2}-\d{1,2}\s+\d{1,2}_\d{1,2}_\d{1,2} GMT\s*\)" , RegexOptions.IgnoreCase | RegexOptions.Singleline ) )
				{
					// ver is the text after the first '(', fold the path before it.
					index = folder.IndexOf ( '(' ) ;
					string ver = folder.Substring ( index + 1 , folder.Length - index - 1 ) ;
					string fold = folder.Substring ( 0 , index ).Trim ( ) ;

					index = ver.IndexOf ( "GMT" ) ;
					// index - 1 also drops the space before 'GMT', leaving only the timestamp.
					ver = ver.Substring ( 0 , index - 1 ).Trim ( ) ;
					AddVersion ( ver , fold ) ;
				}
			}
			
			// verList is null only if no matching folder has been seen in any call so far; then a
			// fresh timestamp is returned without prompting.
			if ( verList == null )
				{
					oldver = DateTime.UtcNow.ToString ( "yyyy-MM-dd HH_mm_ss" ) ;
					return true ;
				}
			// VerItem.CompareTo sorts in descending order, so the newest timestamps are listed
			// first.
			verList.Sort ( ) ;
			
			int pos = 1 ;
			bool finish = false ;
			int choose = 0 ;
			int page = 0 ;
			while ( finish == false ) 
			{
				choose = 0 ;
				page = 0 ;				
				while ( finish == false ) 
				{
					string padding = "" ;
					int i ;
					// Three spaces, the same padding the loop below gives one-digit numbers (4 -
					// 1), so the '0' entry lines up with them.
					for ( i = 1 ; i < 4 ; i++ )
					{
						padding += ' ' ;
					}
					
					System.Console.Out.WriteLine ( "Choose from the following existing versions inside the target folder: " ) ; 
					System.Console.Out.WriteLine ( "   0" + padding + ")   new " ) ;
					
					pos = 1 ;
					foreach ( VerItem verItem in verList )
					{
						// Only entries whose zero-based index lies in [pageSize*page,
						// pageSize*(page+1)) are printed; page 1 shows entries 3 and 4.
						if ( pos - 1 >= pageSize * page && pos - 1 < pageSize * ( page + 1 ) )
						{
							padding = "" ;
							for ( i = pos.ToString ( ).Length ; i < 4 ; i++ )
							{
								padding += ' ' ;
							}

							System.Console.Out.WriteLine ( "   " + pos + padding + ")   " + verItem.version ) ;
							
							foreach ( string folder in verItem.folders )
							{
								System.Console.Out.WriteLine ( "                   " + folder ) ;
							}
						}
						pos ++ ;
					}
					// Page commands are offered only when the versions do not fit on one page.
					if ( verList.Count > pageSize )
					{
						if ( page == 0 )
						{
							System.Console.Out.Write ( "Select a number or n/l (next/last page) : " ) ;
						}
						else if ( pageSize * ( page + 1 ) >= verList.Count )
						{
							System.Console.Out.Write ( "Select a number or f/p (fist/previous page) : " ) ;
						}
						else
						{
							System.Console.Out.Write ( "Select a number or f/p/n/l (first/previous/next/last page) : " ) ;
						}
					}
					else
					{
						System.Console.Out.Write ( "Select a number : " ) ;
					}

					string txt = System.Console.In.ReadLine ( ) ;
					try
					{
						// Entry 0, "new", becomes -1 after the decrement and selects a fresh UTC
						// timestamp. A number above the list size asks again.
						choose = int.Parse ( txt ) - 1 ;
						// finish is true for any number up to the list size; 0 or less gives a
						// negative choose, which selects a fresh timestamp below.
						finish = choose < verList.Count ;
					}
					catch ( FormatException )
					{
						// Any other text asks whether to continue; 'n' returns false, and anything
						// else redraws the current page.
						if ( txt != "f" && txt != "n" && txt != "p" && txt != "l" )
						{
							System.Console.Out.WriteLine ( "Please specify a number or change page from the above list! Continue? (y/n)" ) ;
							string isCont = System.Console.In.ReadLine ( ).Trim ( ) ;
							if ( isCont == "n" )
							{
								return false ;
							}
						}
						else
						{
							if ( txt == "f" )
							{
								page = 0 ;
							}
							else if ( txt == "n" )
							{
								// 'n' stays put on the last page; 'l' jumps to (Count - 1) /
								// pageSize, so 5 versions give page 2.
								page = pageSize * ( page + 1 ) >= verList.Count ? page : page + 1 ;
							}
							else if ( txt == "p")
							{
								page = page == 0 ? 0 : page - 1 ;
							}
							else if ( txt == "l" )
							{
								page = ( verList.Count - 1 ) / pageSize ;
							}
							continue ;
						}
                    }
				}
			}
			
			// choose indexes the sorted list, matching the numbers printed above minus one.
			oldver = choose >= 0 ? ((VerItem)verList[choose]).version : DateTime.UtcNow.ToString ( "yyyy-MM-dd HH_mm_ss" ) ;
			return true ;
		}

        /// <summary>
        /// True only for an existing file whose extension, taken from the last '.' and including
        /// it, equals an OfTexts entry ignoring case and surrounding spaces; 'C:\a\b.TXT' matches
        /// '.txt'.
        /// </summary>
        public bool IsOfTextFile(string filepath)
        {
            if (!File.Exists(filepath))
                return false;

            int pos = filepath.LastIndexOf('.');

            if (pos == -1)
                return false;

            string ext = filepath.Substring(pos, filepath.Length-pos);

            foreach (string item in OfTexts)
            {
                if (item.ToLower().Trim() == ext.ToLower().Trim())
                    return true;
            }

            return false;
        }

		/// <summary>
		/// Returns "" for a missing attribute, so the Trim and TrimEnd calls on optional attributes
		/// always have a string to work on.
		/// </summary>
		private string AttributeValueIfNotNull ( System.Xml.XmlAttribute a )
		{
			if ( a != null )
			{
				return a.Value ;
			}
			else
			{
				return "" ;
			}
		}

        /// <summary>
        /// DBType is uppercased before matching. For mssql, access and oracle the provider is
        /// stored in DbOleDriver and prefixed, e.g. 'Data Source=x' becomes 'Provider=SQLOLEDB;Data
        /// Source=x'; any other type, such as firebird, gets the raw string.
        /// </summary>
        public string connectionString
        {
            get
            {
                switch (DBType.ToUpper())
                {
                    case "MSSQL":
                        DbOleDriver = "SQLOLEDB";
                        return _connectionString == null ? null : "Provider=" + DbOleDriver + ";" + _connectionString;
                    case "ACCESS":
                        DbOleDriver = "Microsoft.Jet.OLEDB.4.0";
                        return _connectionString == null ? null : "Provider=" + DbOleDriver + ";" + _connectionString;
                    case "ORACLE":
                        DbOleDriver = "MSDAORA";
                        return _connectionString == null ? null : "Provider=" + DbOleDriver + ";" + _connectionString;
                    default: return _connectionString;
                }
                
            }
        }
		
	}
}
