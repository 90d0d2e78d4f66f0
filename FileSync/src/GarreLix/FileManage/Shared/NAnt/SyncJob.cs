/*
 * Mirrors one or more source folder trees to a destination, which is either a Windows path or an
 * FTP server, and keeps a FileInfo table per configuration group holding each file's last write
 * time, size and a CheckIn flag. Main parses the command line, loads the job configurations and
 * starts one worker thread: scan and dbsync walk every configuration in rounds, and listen
 * installs file system watchers that react to single events. The transfer, path and database
 * helpers all read the static CurrentConfig and the lazily connected Ftp session, so CurrentConfig
 * must be set before any of them is called. A scan first clears CheckIn for the group and then
 * marks each file it sees or sends; unless the backup is incremental, it then deletes the
 * destination copies and records that are still unmarked. Records go through OleDb, or through the
 * Firebird client when DBType is FIREBIRD.
 */
namespace GarreLix.FileManage.Shared.NAnt {
	#region Imports



	using System;
	using System.Collections;
	using System.Data;
	using System.Data.OleDb;
	using System.Diagnostics;
	using System.IO;
	using System.Security;
	using System.Threading;
	using System.Xml.Serialization;
	using System.Configuration;

	using global::NAnt.Core;
	using global::NAnt.Core.Attributes;

	using GarreLix.Code.Generators;

	using FirebirdSql.Data.FirebirdClient;


	#endregion

	#region SyncJob class
	/// <summary>
	/// Every member is static, so one process runs one job, and the worker thread, the watcher
	/// handlers and Main share the fields below.
	/// </summary>
	public class SyncJob
	{
		/// <summary>
		/// Appended to the -f value when no file exists under the name as given, at each of the
		/// three places ParseCommandArgs looks.
		/// </summary>
		private const string JobFileExtension = ".syncjob";

	  /// <summary>
	  /// Help text appended to the error messages raised while reading the command line.
	  /// </summary>
	  private const string UsageInfo = "Usage: \r\n" +
		  "FileSync -f configfile -m operation mode -p passes -s yes/no\r\n"
		  +"  "
		+"-f configfile: configuration file with *.syncjob extention. \r\n  "
		+"-m operation modes: \r\n     "
		+"1) scan   -- perform a scan of the changed files belonging to directory tree\r\n     "
		+"2) dbsync -- sync database if the destination was sync via other means\r\n     "
		+"3) listen  -- watch the directory tree and reacts on file changes within\r\n  "
		+"-p passes : (optional) the number of scan passes, the default is 1, -1->infinite\r\n  "
		+"-s yes/no : (optional) scheduled (background) or not. If yes, log and error are re-directed to files. "
		+"The default is 'no' \r\n";

		/// <summary>
		/// Resolved job file path; ParseCommandArgs sets it and the first scan round logs it.
		/// </summary>
		static string config_path = "";

		/// <summary>
		/// Value of -m; only scan, listen and dbsync get past ParseCommandArgs, compared without
		/// regard to case.
		/// </summary>
		public static string mode;

		/// <summary>
		/// True in dbsync mode. UploadFile and the RemoveUnchecked methods then return at once, so
		/// the table is brought up to date with the source while the destination is left alone, and
		/// the scan loop stops after its first round.
		/// </summary>
		public static bool db_reload;

		/// <summary>
		/// Job configurations loaded from the resolved path; each item's Name is the group key used
		/// in the FileInfo table.
		/// </summary>
		public static	Configs Configs;

		/// <summary>
		/// Stop flag for the scan loop. Main sets it once the console has input or, in scheduled
		/// mode, after 5 seconds; the loop sets it itself when a round fails outside the
		/// per-configuration handling.
		/// </summary>
		private static bool done;

		/// <summary>
		/// Number of scan rounds started so far; compared with scan_pass to decide whether another
		/// round follows.
		/// </summary>
		private static int round;

		/// <summary>
		/// Backing field of Ftp; null means no session is held.
		/// </summary>
		public static ZenviRa.Net.FTP.Session	Ftp_ = null;

		/// <summary>
		/// Opens a session on the first read, with server, port, user, password and base folder all
		/// taken from CurrentConfig, so a session belongs to the configuration that was current
		/// when it opened. Assigning null closes a connected session and detaches the progress
		/// handler, and the next read connects again. Any other value is simply stored.
		/// </summary>
		public static ZenviRa.Net.FTP.Session Ftp {
			get	{
				if(Ftp_ == null) {
					// This assignment goes through the setter with a non-null value, which only
					// stores it in Ftp_, so the reads of Ftp further down this block return this
					// object instead of recursing.
					Ftp = new ZenviRa.Net.FTP.Session();
					Ftp.Server = CurrentConfig.FtpServer;
					Ftp.Port = CurrentConfig.FtpPort;
					string port = "";
					// The port appears in the log only when it differs from the standard FTP port
					// 21.
					if(Ftp.Port != 21) {
						port = ":" + Ftp.Port.ToString();
					}
					// The delegate is created once and reused, so the setter can remove exactly
					// the handler that was added.
					if(_delProgress == null) {
						_delProgress = new ZenviRa.Net.FTP.FtpFileEventHandler(OnProgress);
					}
					Ftp.FileTransferProgress += _delProgress;
					Log("Connecting to FTP server... Server=" + Ftp.Server + port);
					Ftp.Connect(CurrentConfig.FtpUsername, CurrentConfig.FtpPassword);
					Ftp.ControlChannel.CWD(CurrentConfig.FtpBaseFolder);
					Log("Connected successfully to FTP server.");

				}
				return Ftp_;
			}
			set {
				// Closing happens only when a connected session is dropped. Errors from Close are
				// swallowed, so dropping the session cannot fail.
				if(value == null && Ftp_ != null && Ftp_.IsConnected) {
					// Reading Ftp here returns Ftp_ unchanged, because it is not null.
					Ftp.FileTransferProgress -= _delProgress;
					try {
						Ftp_.Close();
					}
					catch {}
				}
				Ftp_ = value;
			}
		}

		private static ZenviRa.Net.FTP.FtpFileEventHandler	 _delProgress = null;

		/// <summary>
		/// When anything subscribes, Log and LogError hand their messages to it instead of to
		/// Trace.
		/// </summary>
		public static event LogHandler Logger;

		#region File Transfer Events
		private static double		lastPercent = 0;

		/// <summary>
		/// Prints one dot per 2 percent of progress. At 0, 1 and 5 percent it prints the header and
		/// then three dots (t = 0.00001, 2.00001, 4.00001), and lastPercent becomes 5. The state is
		/// reset when the transfer ends.
		/// </summary>
		private static void OnProgress(object sender, ZenviRa.Net.FTP.IFtpFileTransferArgs args) {
			double percentComplete = 100 * ((double)args.TotalBytesTransfered / args.TotalBytes);
			if(lastPercent == 0) {
				System.Console.Write("Total: " + args.TotalBytes + " bytes -> ");
				lastPercent += 0.00001;
			}
			if((percentComplete - lastPercent) > 2.0) {
				// Prints one dot for every 2 percent between the last printed point and now; from
				// 5.00001 to 11.3 the dots fall at t = 5.00001, 7.00001, 9.00001 and 11.00001, and
				// lastPercent becomes 11.3.
				for(double t  = lastPercent; t < percentComplete; t+= 2) {
					System.Console.Write('.');
				}
				lastPercent = percentComplete;
			}
			// The line ends with the transfer; an unknown total (0) ends it at every callback.
			if(args.TotalBytesTransfered >= args.TotalBytes) {
				System.Console.WriteLine();
				lastPercent = 0.0;
			}
		}
		#endregion

		#region Auxiliary Functions
		/// <summary>
		/// Supplies the connection string for both the OleDb and the Firebird calls. A string set
		/// on the current configuration wins. Otherwise the connectionString application setting is
		/// used with Provider= and the configuration's DbOleDriver in front, so driver P and
		/// setting Data Source=db give Provider=P;Data Source=db. With neither, the result is
		/// empty.
		/// </summary>
		private static string ConnectionString {
			get {
				if(CurrentConfig.connectionString != null)
					return CurrentConfig.connectionString;
				if(ConfigurationSettings.AppSettings["connectionString"] != null
					&& ConfigurationSettings.AppSettings["connectionString"] != "")
					return "Provider=" + CurrentConfig.DbOleDriver
						+ ";" + ConfigurationSettings.AppSettings["connectionString"];
				return "";
			}
		}

		/// <summary>
		/// Resets the run state to its defaults. Main calls it before reading the arguments, which
		/// may then change scheduled and scan_pass.
		/// </summary>
		public static void Init() {
			done = false;
			scheduled = false;
			round = 0;
			scan_pass = 1;
		}
		#endregion
		/// <summary>
		/// Entry point. It reads the arguments and configuration and starts the worker that matches
		/// the mode on its own thread. It then waits, interactively until the console has input and
		/// in scheduled mode for 5 seconds, sets done and joins the worker. The scan loop checks
		/// done only when a round ends, so the round in progress is always finished first.
		/// </summary>
		[STAThread]
		private static void Main(string[] args) {
			Init();

			// On failure ParseCommandArgs has already logged the error and waited for the user, so
			// Main just returns.
			if(!ParseCommandArgs(out mode, out config_path)) {
				return;
			}

			Log("Configuartion read successfully.");

			Thread t = null; db_reload = false;
			// Scan runs below normal priority; listen and dbsync run at normal priority.
			if(mode.ToLower() == "scan") {
				t = new Thread(new ThreadStart(SyncFilesScan));
				t.Priority = ThreadPriority.BelowNormal;
			}
			else if(mode.ToLower() == "listen") {
				t = new Thread(new ThreadStart(SyncFilesSpy));
				t.Priority = ThreadPriority.Normal;
			}
			else if(mode.ToLower() == "dbsync") {
				// dbsync runs the same scan worker, and db_reload makes it record files without
				// transferring or deleting anything and stop after one round.
				db_reload = true;
				t = new Thread(new ThreadStart(SyncFilesScan));
				t.Priority = ThreadPriority.Normal;
			}
			if(t != null) {
				t.Start();
				Log("--------File Syncronization thread started--------");
			}
			else {
				Log("--------File Syncronization failed to start--------");
			}

				// The loop ends once Console.In.Peek reports a character waiting.
				if(!scheduled) {
					Log("Press <RETURN> to end");
					do {} while (System.Console.In.Peek()==-1);
				}
			else {
				// In scheduled mode no key press is asked for, so the worker gets 5 seconds before
				// done is set.
				Thread.Sleep(5000);
			}
			// Set before Join so that the scan loop ends after its current round; the listen
			// worker instead returns when it sees console input itself.
			done = true;
			t.Join();


		}

		/// <summary>
		/// Fills mode and config_path from -m and -f, sets scan_pass from -p and scheduled from -s,
		/// and loads Configs. Any error is logged with the usage text. Unless the run is scheduled,
		/// the method then waits for console input, and it returns false.
		/// </summary>
		private static bool ParseCommandArgs(out string mode, out string config_path) {
			config_path = string.Empty;
			mode = string.Empty;
			try {
				// Element 0 is the executable path, used further down to look for the job file
				// next to the program.
				string[] cla = Environment.GetCommandLineArgs();
				// Only the executable path is present, so no arguments were given at all.
				if(cla.Length == 1)
					throw new Exception("Please supply required parameters.\r\n" + SyncJob.UsageInfo);
				// A missing -f or -m makes GetParamVal throw, which ends parsing here.
				config_path = SyncJob.GetParamVal(cla, "-f");

				mode = SyncJob.GetParamVal(cla, "-m");
				try {
					// -p is optional; when it is absent or not a number, one pass is used. A
					// negative value means endless rounds.
					SyncJob.scan_pass = int.Parse(SyncJob.GetParamVal(cla, "-p"));
				}
				catch(Exception) {
					SyncJob.scan_pass = 1;
				}
				try {
					// -s is optional. Only the exact value yes turns scheduled mode on, and an
					// absent flag leaves the value Init set.
					SyncJob.scheduled = SyncJob.GetParamVal(cla, "-s") == "yes";
				}
				catch(Exception ) {}

				if(!(mode.ToLower() == "scan"
					|| mode.ToLower() == "listen"
					|| mode.ToLower() == "dbsync")) {
					string errmsg = "Unkown mode : " + mode
						+ "????\r\nUsage: \r\n";
					errmsg += SyncJob.UsageInfo;
					throw new Exception(errmsg);
				}

				// The job file is searched in three places, each name tried as given and then with
				// .syncjob added: the path as given, the path under the executable's folder, and
				// that result with the current directory put in front. The first existing name
				// becomes config_path, and if none exists the search throws. For example, -f
				// nightly with only nightly.syncjob in the working directory is found at the
				// second check, and config_path becomes nightly.syncjob.
				if (!File.Exists(config_path)) {
					if(!File.Exists(config_path + SyncJob.JobFileExtension)) {
						string exePath = cla[0];
						// Only a path containing a backslash has a folder part to take; without
						// one, config_path stays as it was.
						if(exePath.IndexOf('\\') != -1) {
							string path = exePath.Substring(0, exePath.LastIndexOf('\\'));
							config_path = path + "\\" + config_path;
						}
						if(!File.Exists(config_path)) {
							if(!File.Exists(config_path + SyncJob.JobFileExtension)) {
								// The current directory, without its trailing backslash, is put in
								// front of config_path as it stands after the step above.
								string path = Directory.GetCurrentDirectory();
								path =	path.TrimEnd(new Char[]{'\\'});
								config_path = path + "\\" + config_path;
								if(!File.Exists(config_path)) {
									if(!File.Exists(config_path + SyncJob.JobFileExtension)) {
										throw new Exception("The specified *" + SyncJob.JobFileExtension + " file does not exists.\r\n" + SyncJob.UsageInfo);
									}
									config_path = config_path + SyncJob.JobFileExtension;
								}
							}
							else {
								config_path = config_path + SyncJob.JobFileExtension;
							}
						}
					}
					else {
						config_path = config_path + SyncJob.JobFileExtension;
					}
				}

				SyncJob.Log("Load : " + config_path);
				// Configs reads the job file, and any error it raises is handled by the catch
				// below like every other error here.
				SyncJob.Configs = new Configs(config_path);
				return true;

			}
			catch(Exception e) {
				SyncJob.LogError(e.Message);
				SyncJob.LogError(e.Source);
				SyncJob.LogError(e.StackTrace);
				SyncJob.Log("--------File Syncronization is about to terminate--------");
				SyncJob.Log("Press <RETURN> to end");

				// Only an interactive run waits for the key that the message above asks for.
				if(!SyncJob.scheduled) {
					do {} while (System.Console.In.Peek()==-1);
				}

				return false;
			}
		}

		/// <summary>
		/// Reads arguments as flag and value pairs starting at index 1, so only odd positions are
		/// checked as flags. For FileSync -f job -m scan, index 1 is -f with value job and index 3
		/// is -m with value scan. A flag matches when it occurs anywhere inside the argument, and
		/// the trimmed next argument is returned. When no pair matches, an exception listing the
		/// given arguments and the usage text is thrown.
		/// </summary>
		private static string GetParamVal(string[] cla, string name) {
			for (int i = 1; i < cla.Length; i+=2) {
				if (cla[i].IndexOf(name) != -1) {
					return cla[i+1].Trim();
				}
			}
			string errmsg = "Supplied parameters : " + string.Join(" ", cla)
				+ " are not what is required.\r\n";
			errmsg += SyncJob.UsageInfo;
			throw new Exception(errmsg);
		}
                  
		/// <summary>
		/// Runs the job on the caller's thread instead of through Main, so mode and Configs must
		/// already be set. It sets db_reload from mode itself, and for an unknown mode it does
		/// nothing.
		/// </summary>
		public static void Execute() {
			db_reload = mode.ToLower() == "dbsync";
			if(db_reload || mode.ToLower() == "scan") {
				SyncFilesScan();
			}
			else if(mode.ToLower() == "listen") {
				SyncFilesSpy();
			}
		}

		/// <summary>
		/// Set by -s yes. Console output then goes to filesync.log and filesync.error, a scan
		/// pauses 100 ms on each file, and no key press is waited for.
		/// </summary>
		private static bool scheduled = false;

		/// <summary>
		/// Number of scan rounds from -p: 1 by default and negative for no limit. dbsync stops
		/// after one round whatever this value is.
		/// </summary>
		private static int scan_pass = 1;

		/// <summary>
		/// Scan worker. In each round it visits every configuration in turn. For each one it makes
		/// the configuration current, drops the FTP session of the one before, clears CheckIn for
		/// the group, walks the source tree through ProcessFolder and, without IncrementalBackup,
		/// removes what stayed unchecked. An error inside one configuration is logged and the next
		/// configuration follows, while an error outside that handling ends the loop. Between
		/// rounds it sleeps, and it stops when done is set, after the dbsync round, or once round
		/// reaches a positive scan_pass.
		/// </summary>
		public static void SyncFilesScan() {

			System.IO.TextWriter	log = null;
			System.IO.TextWriter	error = null;
			System.IO.FileStream	output = null;
			System.IO.FileStream	err = null;
			System.IO.StreamWriter	sw_output = null;
			System.IO.StreamWriter	sw_error = null;

			// In scheduled mode, console output and errors are appended to filesync.log and
			// filesync.error in the working directory; the original writers are kept so they can
			// be put back when the loop ends.
			if(scheduled) {
				output	=	new System.IO.FileStream("filesync.log", FileMode.Append , FileAccess.Write);
				err  =	new System.IO.FileStream("filesync.error", FileMode.Append , FileAccess.Write);

				log	  =  System.Console.Out;
				error =  System.Console.Error;

				sw_output  =  new StreamWriter(output);
				sw_error =	new StreamWriter(err);
				System.Console.SetOut(sw_output);
				System.Console.SetError(sw_error);
			}

			while (!done) {


				round ++;



				if(round == 1) {
					Log("\r\n================@Configuration File: " + SyncJob.config_path
						+ " ====================\r\n\r\n"
						+ "---------------------Sync thread round No. "
						+ round
						+ "  --------");
				}
				else {
					Log("---------------------Sync thread round No. " + round + "  --------");
				}

				// Round totals, summed from the per-configuration counts further down.
				uint files_copied_count = 0;
				uint files_skipped_count= 0;
				uint bytes_copied = 0;

				uint current_files_copied_count = 0;
				uint current_files_skipped_count= 0;

				uint current_bytes_copied = 0;

				int cfg_count = 0;
				try { //to ensure Ftp gets killed
					foreach(Config cfg_itm in SyncJob.Configs.Items) {
						cfg_count ++;
						CurrentConfig = cfg_itm;
						// Closes the session of the previous configuration, because a session
						// carries the server and folder of the configuration it was opened for.
						Ftp = null;
						if(!CurrentConfig.Active) {
							Log("Skipping inactive configuration (configuration "
								+ cfg_count + " of " + Configs.Items.Length + ").");
							continue;
						}
						// Mark phase: every record of the group gets CheckIn=0, and each file
						// handled below sets its own record back to 1, so records left at 0
						// afterwards belong to files this pass did not check in.
						if(CurrentConfig.DBType.ToUpper() == "FIREBIRD") UncheckFileInfoFb(); else UncheckFileInfo();

						Log("Processing configuration "
							+ cfg_count + " of " + Configs.Items.Length + "...");
						try {
							DateTime process_start = DateTime.Now;
							Log("Processing folders/files...");
							current_files_copied_count = 0;
							current_files_skipped_count = 0;
							current_bytes_copied  = 0;
							// ProcessFolder adds to these counters by ref, for this configuration
							// only.
							ProcessFolder(CurrentConfig.SourceFolder, ref
								current_files_copied_count,
								ref current_files_skipped_count, ref current_bytes_copied);

							DateTime process_end = DateTime.Now;

							TimeSpan	process_duration = process_end - process_start;
							string log_message = "Folders/Files processed successfully.\n   ";
							log_message += "Total bytes copied: " + current_bytes_copied
								+ "\n   ";
							log_message += "Total time elapsed: " +
								process_duration.ToString() +"\n   ";

							log_message +=	"Total files copied: "
								+ current_files_copied_count + "\n   ";
							log_message += 	"Total files skipped: "
								+ current_files_skipped_count + "\n";


							Log(log_message);

							// Sweep phase: with IncrementalBackup off, the destination copies and
							// records of unmarked files are removed; with it on, they are kept.
							if(!CurrentConfig.IncrementalBackup) {
								if(CurrentConfig.DBType.ToUpper() == "FIREBIRD") RemoveUncheckedFileInfoFb(); else RemoveUncheckedFileInfo();
							}
						}
						catch(Exception e) {
							// A failing configuration is logged and the loop goes on with the next
							// one; whatever it counted before the error still adds to the round
							// totals.
							LogError(e.Message);
							LogError(e.Source);
							LogError(e.StackTrace);
						}
						files_copied_count  += current_files_copied_count;
						files_skipped_count += current_files_skipped_count;
						bytes_copied        += current_bytes_copied;
					}

				}
				catch(Exception e) {
					// An error outside the per-configuration handling sets done, so no further
					// round starts.
					LogError(e.Message);
					LogError(e.Source);
					LogError(e.StackTrace);
					done = true;
				}
				finally {
					Ftp = null;
				}


				// Another round follows after a sleep unless the job is stopping, running in
				// dbsync, or has reached scan_pass. With -p 3, rounds 1 and 2 sleep; in round 3
				// the test 3 > 3 fails and the check below breaks. With -p -1 only done ends the
				// loop. The sleep uses the RefreshInterval of the last configuration in the list,
				// which is still current after the loop.
				if(!done
					&& !db_reload
					&& (scan_pass < 0 || scan_pass > round)) {

					Log(Configs.Items.Length + " configurations processed successfully.");
					Log("Press <RETURN> to end");

					Thread.Sleep(CurrentConfig.RefreshInterval);
				}
				else {
					if(done && !scheduled) {
						Log("----Terminating the sync thread. Goodbye------");
						System.Console.Out.WriteLine("Press <RETURN> to end");
					}
				}

				// dbsync ends after one round, and a positive scan_pass ends the loop once that
				// many rounds have run.
				if(db_reload	|| (scan_pass > 0 && scan_pass <= round)) {
					Log("----Terminating the sync thread. Goodbye------");
					System.Console.Out.WriteLine("Press <RETURN> to end");
					break;
				}
			}

			// Puts the original console writers back and closes the log files.
			if(scheduled) {
				System.Console.SetOut(log);
				sw_output.Close();
				System.Console.SetError(error);
				sw_error.Close();
			}

		}


		/// <summary>
		/// Listen worker. It creates one watcher for each configuration in the list, without
		/// checking Active; each watcher covers the whole source tree including subfolders and
		/// reports created, changed, deleted and renamed entries to OnChanged and OnRenamed. The
		/// method then waits until the console has input and returns.
		/// </summary>
		public static void SyncFilesSpy() {
			ArrayList watchers = new ArrayList();
			foreach(Config cfg_itm in SyncJob.Configs.Items) {
				FileSystemWatcher watcher = new FileSystemWatcher();
				watcher.IncludeSubdirectories = true;
				watcher.Path = cfg_itm.SourceFolder;
				watcher.NotifyFilter =  NotifyFilters.FileName|
					NotifyFilters.DirectoryName|
					NotifyFilters.LastWrite|
					NotifyFilters.Size	;
				watcher.Filter = "*";
				// The handlers share CurrentConfig and the FTP session, so they run one at a time.
				watcher.Changed += delegate(object s, FileSystemEventArgs a) { lock(watchers) OnChanged(s, a); };
				watcher.Created += delegate(object s, FileSystemEventArgs a) { lock(watchers) OnChanged(s, a); };
				watcher.Deleted += delegate(object s, FileSystemEventArgs a) { lock(watchers) OnChanged(s, a); };
				watcher.Renamed += delegate(object s, RenamedEventArgs a) { lock(watchers) OnRenamed(s, a); };

				// Begin watching.
				watcher.EnableRaisingEvents = true;
				watchers.Add(watcher);
			}

			// Returning here ends the worker thread that Main joins.
			do {} while (System.Console.In.Peek()==-1);


		}

		/// <summary>
		/// Configuration that the file being handled belongs to, read by the transfer, path and
		/// database helpers. The scan loop sets it once per configuration, and GetCurrentConfig
		/// sets it once per watcher event.
		/// </summary>
		private static Config CurrentConfig;

		/// <summary>
		/// Picks the configuration whose SourceFolder is the longest substring of the path. For
		/// example, C:\src\web\a.txt matches C:\src\web rather than C:\src. CurrentConfig becomes
		/// null when nothing matches. Another configuration drops the FTP session of the last one.
		/// </summary>
		private	static void GetCurrentConfig(string fullpath) {
			int index	=	-1;
			int maxlen = -1;
			for(int  i=0; i < Configs.Items.Length; i++) {
				if(fullpath.IndexOf(Configs.Items[i].SourceFolder) != -1
					&&  Configs.Items[i].SourceFolder.Length > maxlen) {
					index = i;
					maxlen = Configs.Items[i].SourceFolder.Length;
				}
			}
			if(index == -1) {
				CurrentConfig  =  null;
				return;
			}
			if(CurrentConfig != Configs.Items[index]) Ftp = null;
			CurrentConfig  = Configs.Items[index];
		}



		/// <summary>
		/// Handles created, changed and deleted entries. A path that is not an existing file, on
		/// any event other than delete, is taken for a directory: a created directory is made at
		/// the destination, and other directory events are only logged. A file that changed or
		/// appeared goes through ProcessFile without forcing, so it is sent only when the table
		/// says it is new or different. For a delete the file is gone, so the table decides: a path
		/// with a record is a file and loses both record and destination copy, and any other path
		/// is removed as a destination directory. Errors are logged and not passed on.
		/// </summary>
		private static void OnChanged(object source, FileSystemEventArgs e) {

			try {
				if(!System.IO.File.Exists( e.FullPath)
					&& e.ChangeType != WatcherChangeTypes.Deleted) {
					Log("!!Directory: "	+ e.FullPath + " " + e.ChangeType);

					if(WatcherChangeTypes.Created == e.ChangeType) {
						GetCurrentConfig(e.FullPath);
						DestCreateDirectory(e.FullPath);
					}
					return;
				}

				uint bytes_copied = 0;
				Log("!!" + e.FullPath + " " + e.ChangeType);
				GetCurrentConfig(e.FullPath);

				if(e.ChangeType != WatcherChangeTypes.Deleted) {
					ProcessFile(e.FullPath, ref bytes_copied, false);
					Log("Total bytes copied: " + bytes_copied);

				}
				else {
					if(IsFileRecord(e.FullPath)) {
						if(CurrentConfig.DBType.ToUpper() == "FIREBIRD") DeleteFileInfoFb(e.FullPath, true); else DeleteFileInfo(e.FullPath, true);
					}
					else {
						DestDeleteDirectory(e.FullPath);
					}
				}
			}
			catch(Exception ext) {
				LogError(ext.Message);
				LogError(ext.Source);
				LogError(ext.StackTrace);
			}

		}

		/// <summary>
		/// Handles renames. The new path decides whether the entry is a directory, and the old path
		/// picks the configuration and, for files, is the path the include and exclude check runs
		/// on. The entry is renamed at the destination with the configured transfer. For a file,
		/// the new path is then recorded with its current write time and size, and the old record
		/// is removed. On an error the old record is checked in.
		/// </summary>
		private static void OnRenamed(object source, RenamedEventArgs e) {
			string message;
			bool isdir = false;

			if(!System.IO.File.Exists( e.FullPath)) {
				message = "!!Directory: "	+ e.OldFullPath + " " + e.ChangeType;
				Log(message);
				isdir = true;
			}

			GetCurrentConfig(e.OldFullPath);

			if (!isdir) {
				if(!CheckIncludeExclude(e.OldFullPath)) {
					return;
				}
			}

			if(!isdir) {
				message = "!!File: "	+ e.OldFullPath + " " + e.ChangeType;
				Log(message);
			}
			try {
				if(CurrentConfig.TransferMode == Config.TransferModeEnum.Ftp) {
					Rename_Ftp(e.OldFullPath, e.FullPath, !isdir);
				}
				else if(CurrentConfig.TransferMode == Config.TransferModeEnum.Windows) {
					Rename_Windows(e.OldFullPath, e.FullPath, !isdir);
				}
				if(!isdir) {
					if(CurrentConfig.DBType.ToUpper() == "FIREBIRD") SetUploadInfoFb(e.FullPath); else SetUploadInfo(e.FullPath);
					// false here because the destination already holds the new name, so only the
					// old record goes and no destination file is touched.
					if(CurrentConfig.DBType.ToUpper() == "FIREBIRD") DeleteFileInfoFb(e.OldFullPath, false); else DeleteFileInfo(e.OldFullPath, false);
				}
			}
			catch(Exception ext) {
				LogError(ext.Message);
				LogError(ext.Source);
				LogError(ext.StackTrace);

				if(CurrentConfig.DBType.ToUpper() == "FIREBIRD") CheckInFileInfoFb(e.OldFullPath); else CheckInFileInfo(e.OldFullPath);
			}
		}

		/// <summary>
		/// Walks base_folder. Each of its files goes through ProcessFile and is counted as copied
		/// when sent and as skipped otherwise, excluded files included; subfolders follow
		/// recursively when RecurseFolders is set. base_folder must lie under
		/// CurrentConfig.SourceFolder, since that prefix is cut off for the progress line. Each
		/// folder prints its relative path, then x for an excluded file, a dot for an unchanged
		/// one, and N plus a line break for each sent file.
		/// </summary>
		private static void ProcessFolder(string base_folder, ref uint files_copied_count,
			ref uint files_skipped_count, ref uint bytes_copied) {
			// Both lists are read before any file is handled, so entries added during the walk are
			// picked up in a later round.
			string[] files = System.IO.Directory.GetFiles(base_folder);
			string[] folders = System.IO.Directory.GetDirectories(base_folder);
			// SourceFolder C:\src with base_folder C:\src\web gives \web; the root itself gives an
			// empty string, which is shown as a backslash.
			string relFolder = base_folder.Substring(CurrentConfig.SourceFolder.Length, base_folder.Length - CurrentConfig.SourceFolder.Length);
			if(relFolder == "")
				relFolder = "\\";
			System.Console.Out.Write(relFolder + ":>");
			foreach(string file in files) {
				bool uploaded = ProcessFile(file, ref bytes_copied, false);
				if(uploaded)
					files_copied_count++;
				else
					files_skipped_count++;
			}
			System.Console.Out.Write("\r\n");
			if (CurrentConfig.RecurseFolders) {
				foreach(string folder in folders) {
					ProcessFolder(folder, ref files_copied_count,
						ref files_skipped_count, ref bytes_copied);
				}
			}
		}

		/// <summary>
		/// Decides whether one file must be sent, records the outcome and returns true only when
		/// the file was sent. Excluded files return false without touching the table, and forced or
		/// ForceUpload always send. Otherwise a file with no record, or whose record cannot be
		/// read, is sent; with a record, the file is sent when its write time is more than 2
		/// seconds after the recorded one or its size differs. With a record of 10:00:00 and 1200
		/// bytes, a file written at 10:00:02 with 1200 bytes is skipped and one written at 10:00:03
		/// is sent.
		/// </summary>
		private static bool ProcessFile(string filepath, ref uint bytes_copied, bool forced) {


			if(!CheckIncludeExclude(filepath)) {
				System.Console.Out.Write('x');
				return false;
			}

			// Throttles scheduled scans: each file that passes the filter waits 100 ms.
			if(scheduled && mode.ToLower() == "scan") {
				Thread.Sleep(100);
			}

			bool upload = false;
			if(CurrentConfig.ForceUpload || forced) {
				upload = true;
			}
			else {
				DateTime lastdate;
				ulong lastsize;
				if(CurrentConfig.DBType.ToUpper() == "FIREBIRD") {
					upload = ! GetLastUploadInfoFb(filepath, out lastdate, out lastsize);
				}
				else {
					upload = ! GetLastUploadInfo(filepath, out lastdate, out lastsize);
				}
				// When the GetLastUploadInfo methods find a record, they also set its CheckIn to
				// 1.
				if(!upload) {
					DateTime filetime = System.IO.File.GetLastWriteTime(filepath);
					if(lastdate.AddSeconds(2) < filetime) {
						upload = true;
					}
					else {
						ulong filesize = GetFileSize(filepath);
						upload = ! (filesize == lastsize);
					}
				}
			}

			if(upload) {
				System.Console.Out.Write("N\r\n");

				UploadFile(filepath);
				// The record is written only after the transfer, so a transfer that throws out of
				// UploadFile leaves the old record as it was.
				if(CurrentConfig.DBType.ToUpper() == "FIREBIRD") SetUploadInfoFb(filepath); else SetUploadInfo(filepath);
				// In dbsync UploadFile returns at once, yet the file is still recorded here and
				// counted as copied.
				bytes_copied	+= (uint) GetFileSize(filepath);
				return true;
			}
			else {
				System.Console.Out.Write('.');
				if(CurrentConfig.DBType.ToUpper() == "FIREBIRD") CheckInFileInfoFb(filepath); else CheckInFileInfo(filepath);
			}
			return false;
		}

		/// <summary>
		/// Sends one file with the configured transfer. In dbsync it returns at once, which leaves
		/// ProcessFile to record the file as if it had been sent. On an error the record is checked
		/// in, so a sweep keeps it and its destination copy, and the error goes on to the caller.
		/// </summary>
		private static void UploadFile(string filepath) {
			if(db_reload) return;
			try {
				if(CurrentConfig.TransferMode == Config.TransferModeEnum.Ftp) {
					UploadFile_Ftp(filepath);
				}
				else if(CurrentConfig.TransferMode == Config.TransferModeEnum.Windows) {
					UploadFile_Windows(filepath);
				}
			}
			catch(Exception ext) {
				if(CurrentConfig.DBType.ToUpper() == "FIREBIRD") CheckInFileInfoFb(filepath); else CheckInFileInfo(filepath);
				throw ext;
			}
		}

		#region Tools

		/// <summary>
		/// Creates the destination counterpart of a source directory with the configured transfer;
		/// any other TransferMode does nothing.
		/// </summary>
		private static void DestCreateDirectory(string dirpath) {
			if(CurrentConfig.TransferMode == Config.TransferModeEnum.Ftp) {
				CreateDirectory_Ftp(dirpath);
			}
			else if(CurrentConfig.TransferMode == Config.TransferModeEnum.Windows) {
				CreateDirectory_Windows(dirpath);
			}
		}

		/// <summary>
		/// Deletes the destination counterpart of a source directory with the configured transfer;
		/// any other TransferMode does nothing.
		/// </summary>
		private static void DestDeleteDirectory(string dirpath) {
			if(CurrentConfig.TransferMode == Config.TransferModeEnum.Ftp) {
				DeleteDirectory_Ftp(dirpath);
			}
			else if(CurrentConfig.TransferMode == Config.TransferModeEnum.Windows) {
				DeleteDirectory_Windows(dirpath);
			}
		}

		/// <summary>
		/// Removes the table row of a path, matching Path alone whatever the group, and with
		/// removeTarget also deletes its destination copy. A database error is logged and the
		/// target is still deleted. A failed target delete calls CheckInFileInfo and passes the
		/// error on.
		/// </summary>
		private static void DeleteFileInfo(string filepath, bool removeTarget) {
			OleDbConnection conn = new OleDbConnection(ConnectionString);
			OleDbCommand comm = new OleDbCommand();
			comm.Connection = conn;
			comm.CommandText = "Delete From FileInfo Where Path=?";
			comm.Parameters.Add("@Path", OleDbType.VarWChar, 350).Value = filepath;

			try {
				conn.Open();
				comm.ExecuteNonQuery();

			}
			catch(Exception e) {
				LogError(e.Message);
				LogError(e.Source);
				LogError(e.StackTrace);
			}
			finally {
				conn.Close();
			}

			if(removeTarget) {
				try {
					if(CurrentConfig.TransferMode == Config.TransferModeEnum.Ftp) {
						DeleteFile_Ftp(filepath);
					}
					else if(CurrentConfig.TransferMode == Config.TransferModeEnum.Windows) {
						DeleteFile_Windows(filepath);
					}
				}
				catch(Exception ext) {
					CheckInFileInfo(filepath);
					throw ext;
				}
			}
		}

		/// <summary>
		/// Same steps as DeleteFileInfo over the Firebird client, with the column name written in
		/// double quotes.
		/// </summary>
		private static void DeleteFileInfoFb(string filepath, bool removeTarget) {
			FbConnection conn = new FbConnection(ConnectionString);
			FbCommand comm = new FbCommand();
			comm.Connection = conn;
			comm.CommandText = "Delete From FileInfo Where \"Path\"=@Path";
			comm.Parameters.Add("@Path", FbDbType.VarChar, 350).Value = filepath;

			try {
				conn.Open();
				comm.ExecuteNonQuery();

			}
			catch(Exception e) {
				LogError(e.Message);
				LogError(e.Source);
				LogError(e.StackTrace);
			}
			finally {
				conn.Close();
			}

			if(removeTarget) {
				try {
					if(CurrentConfig.TransferMode == Config.TransferModeEnum.Ftp) {
						DeleteFile_Ftp(filepath);
					}
					else if(CurrentConfig.TransferMode == Config.TransferModeEnum.Windows) {
						DeleteFile_Windows(filepath);
					}
				}
				catch(Exception ext) {
					CheckInFileInfoFb(filepath);
					throw ext;
				}
			}
		}

		/// <summary>
		/// Sweep for the current group: it reads the paths whose CheckIn stayed 0, deletes their
		/// destination copies one by one and then deletes those rows. In dbsync nothing is removed.
		/// An error on any file ends the loop, skips the row delete and is logged, so the remaining
		/// rows stay in the table.
		/// </summary>
		private static void RemoveUncheckedFileInfo() {
			if(db_reload) return;
			OleDbConnection conn = new OleDbConnection(ConnectionString);
			OleDbCommand comm = new OleDbCommand();
			comm.Connection = conn;

			try {
				conn.Open();
				comm.CommandText = "Select Path From FileInfo Where [Group]=? ";
				comm.CommandText += "And CheckIn=0";
				comm.Parameters.Add("@Group", OleDbType.VarWChar, 100).Value = CurrentConfig.Name;
				OleDbDataReader dreader = comm.ExecuteReader();

				while(dreader.Read()) {
					string filepath = dreader["Path"].ToString();
					if(CurrentConfig.TransferMode == Config.TransferModeEnum.Ftp) {
						DeleteFile_Ftp(filepath);
					}
					else if(CurrentConfig.TransferMode == Config.TransferModeEnum.Windows) {
						DeleteFile_Windows(filepath);
					}
				}
				dreader.Close();
				// The @Group parameter stays for the delete, which takes the same group.
				comm.CommandText = "Delete From FileInfo Where [Group]=? And CheckIn=0";
				comm.ExecuteNonQuery();

			}
			catch(Exception e) {
				LogError(e.Message);
				LogError(e.Source);
				LogError(e.StackTrace);
			}
			finally {
				conn.Close();
			}
		}

		private static void RemoveUncheckedFileInfoFb() {
			if(db_reload) return;
			FbConnection conn = new FbConnection(ConnectionString);
			FbCommand comm = new FbCommand();
			comm.Connection = conn;

			try {
				conn.Open();
				comm.CommandText = "Select \"Path\" From FileInfo Where \"Group\"=@Group ";
				comm.CommandText += "And \"CheckIn\"=0";
				comm.Parameters.Add("@Group", FbDbType.VarChar, 100).Value = CurrentConfig.Name;
				FbDataReader dreader = comm.ExecuteReader();

				while(dreader.Read()) {
					string filepath = dreader["Path"].ToString();
					if(CurrentConfig.TransferMode == Config.TransferModeEnum.Ftp) {
						DeleteFile_Ftp(filepath);
					}
					else if(CurrentConfig.TransferMode == Config.TransferModeEnum.Windows) {
						DeleteFile_Windows(filepath);
					}
				}
				dreader.Close();
				comm.CommandText = "Delete From FileInfo Where \"Group\"=@Group And \"CheckIn\"=0";
				comm.ExecuteNonQuery();

			}
			catch(Exception e) {
				LogError(e.Message);
				LogError(e.Source);
				LogError(e.StackTrace);
			}
			finally {
				conn.Close();
			}
		}

		/// <summary>
		/// Maps a source path to the Windows destination by putting the part after SourceFolder
		/// under DestinationFolder. SourceFolder C:\src, DestinationFolder D:\dst\ and
		/// C:\src\web\a.txt give D:\dst\web\a.txt, with dest_folder D:\dst\web. For a directory
		/// path the result is the directory itself, and dest_folder is its parent.
		/// </summary>
		private static string GetDestPath(string filepath, out string dest_folder) {

			// The path must start with SourceFolder, because the prefix is cut by length, not
			// compared.
			string val = filepath.Substring(CurrentConfig.SourceFolder.Length);
			val = val.Replace("/", "\\");
			val = val.Trim(new Char[]{'\\'});
			string destpath = CurrentConfig.DestinationFolder;
			destpath = destpath.TrimEnd(new Char[]{'\\'});
			destpath = destpath + "\\" + val;
			// Backslashes become the platform separator, which LastIndexOf then searches for.
			destpath = destpath.Replace('\\', Path.DirectorySeparatorChar);
			dest_folder = destpath.Substring(0, destpath.LastIndexOf(Path.DirectorySeparatorChar));
			return destpath;
		}

		/// <summary>
		/// Creates the destination counterpart of a source directory; an existing one is left as it
		/// is and only logged.
		/// </summary>
		private static void CreateDirectory_Windows(string filepath) {
			EnsureWindowsPermissions();
			string destpath, dest_folder;
			destpath = GetDestPath(filepath, out dest_folder);

			if(!Directory.Exists(destpath)) {
				Log("Create directory '" + destpath + "' ...");
				CreateDestinationFolder_Windows(destpath);
			}
			else {
				Log("Tried to create directory '" + destpath + "', but it's already there.");
			}
		}

		/// <summary>
		/// Deletes the destination counterpart of a source directory together with everything it
		/// contains; a missing one is only logged.
		/// </summary>
		private static void DeleteDirectory_Windows(string filepath) {
			EnsureWindowsPermissions();
			string destpath, dest_folder;
			destpath = GetDestPath(filepath, out dest_folder);

			if(Directory.Exists(destpath)) {
				Log("Delete directory '" + destpath + "'...");
				Directory.Delete(destpath, true);
			}
			else {
				Log("Tried to delete directory '" + destpath + "', but it's not there.");
			}
		}

		/// <summary>
		/// Copies a file to its destination, overwriting any copy already there, after creating the
		/// destination folder when it is missing.
		/// </summary>
		private static void UploadFile_Windows(string filepath) {
			EnsureWindowsPermissions();
			string destpath, dest_folder;
			destpath = GetDestPath(filepath, out dest_folder);

			Log("Uploading file '" + filepath + "' to file '" + destpath + "'...");

			if(!Directory.Exists(dest_folder)) {
				CreateDestinationFolder_Windows(dest_folder);
			}

			// The plain copy is used unless GenDifference is set with Windows transfer and an
			// MSSQL database. An IO error is logged, the record kept as seen and the error passed
			// on, so the file is not recorded as sent.
			if((!CurrentConfig.GenDifference)
				|| (CurrentConfig.TransferMode != Config.TransferModeEnum.Windows)
				|| (CurrentConfig.DBType.ToUpper() != "MSSQL")) {
				try {
					File.Copy(filepath, destpath , true);
				}
				catch(IOException e) {
					LogException(e);
					if(CurrentConfig.DBType.ToUpper() == "FIREBIRD") CheckInFileInfoFb(filepath); else CheckInFileInfo(filepath);
					throw;
				}
			}
			else {
				GenDiffAndCopy(filepath, destpath);
			}

		}

		/// <summary>
		/// Reached only for Windows transfer with MSSQL and GenDifference set. The result of
		/// IsOfTextFile is not used; only an exception from it matters. Such an exception skips the
		/// copy and is logged but not passed on, so the caller goes on to record the file as sent.
		/// </summary>
		private static void GenDiffAndCopy(string origpath, string targetpath) {
			try {
				CurrentConfig.IsOfTextFile(targetpath);
			}
			catch(Exception e) {
				LogError(e.Message);
				LogError(e.Source);
				LogError(e.StackTrace);
				return;
			}
			System.IO.File.Copy(origpath, targetpath , true);
		}

		/// <summary>
		/// Mirrors a rename at the Windows destination. Any entry already at the new destination
		/// name is deleted first. If the old destination entry exists, it is moved to the new name;
		/// if not, the renamed source is sent in full, a file through ProcessFile with forced set
		/// and a directory through ProcessFolder, so either way the destination ends up under the
		/// new name.
		/// </summary>
		private static void Rename_Windows(string oldfilepath, string filepath, bool isfile) {
			EnsureWindowsPermissions();
			string destpath, oldpath, dest_folder;
			oldpath = GetDestPath(oldfilepath, out dest_folder);
			destpath = GetDestPath(filepath, out dest_folder);


			uint files_copied_count = 0;
			uint files_skipped_count= 0;
			uint bytes_copied = 0;
			DateTime start_time = DateTime.Now;

			if(isfile) {
				bool destExists = File.Exists(destpath);
				bool origExists = File.Exists(oldpath);

				if(destExists) {
					File.Delete(destpath);
				}
				if(!origExists) {
					Log("Uploading file '" + filepath + "' to file '" + destpath + "'...");
					// forced skips the table comparison but not the include and exclude check, and
					// ProcessFile records the new path itself.
					ProcessFile(filepath, ref bytes_copied, true);

					string log_message = "File processed successfully.\n   ";
					log_message += "Total bytes copied: " + bytes_copied
						+ "\n   ";


					Log(log_message);
				}
				else {
					Log("Renaming file '" + oldpath + "' to file '" + destpath + "'...");
					System.IO.File.Move(oldpath, destpath);
				}

				Log("Target file  '" + destpath + "' generated...");
			}
			else {

				bool destExists = Directory.Exists(destpath);
				bool origExists = Directory.Exists(oldpath);

				if(destExists) {
					Directory.Delete(destpath, true);
				}
				if(!origExists) {
					Log("Uploading directory '" + filepath + "' to directory '" + destpath + "'...");
					ProcessFolder(filepath, ref files_copied_count,
						ref files_skipped_count, ref bytes_copied);

					DateTime end_time = DateTime.Now;

					TimeSpan	total_duration = end_time - start_time;
					string log_message = "Folders/Files processed successfully.\n   ";
					log_message += "Total bytes copied: " + bytes_copied
						+ "\n   ";
					log_message += "Total time elapsed: " +
						total_duration.ToString() +"\n   ";

					log_message +=	"Total files copied: " + files_copied_count
						+ "\n   ";
					log_message += 	"Total files skipped: " + files_skipped_count
						+ "\n";


					Log(log_message);
				}
				else {
					Log("Renaming directory '" + filepath + "' to directory '" + destpath + "'...");
					System.IO.Directory.Move(oldpath, destpath);
				}
				Log("Target directory  '" + destpath + "' generated...");
			}


		}

		/// <summary>
		/// Deletes a file's destination copy; a missing copy is skipped without a message.
		/// </summary>
		private static void DeleteFile_Windows(string filepath) {
			EnsureWindowsPermissions();
			string destpath, dest_folder;
			destpath = GetDestPath(filepath, out dest_folder);

			if(File.Exists(destpath)) {
				Log("Delete file '" + destpath + "'...");
				File.Delete(destpath);
			}
		}

		/// <summary>
		/// Directory.CreateDirectory creates every missing folder on the path and does nothing when
		/// the path already exists.
		/// </summary>
		private static void CreateDestinationFolder_Windows(string path) {

			System.IO.Directory.CreateDirectory(path);
		}
		#endregion

		private static bool PermissionsGot = false;


		private static void EnsureWindowsPermissions() {
			if(PermissionsGot)
				return;

			PermissionsGot = true;
		}

		#region Ftp Functions

		/// <summary>
		/// Maps a source path to the FTP path under FtpFolder, using forward slashes. With
		/// SourceFolder C:\src, FtpFolder /pub and C:\src\web\a.txt, the rest web\a.txt becomes
		/// /pub\web\a.txt and then /pub/web/a.txt. When FtpFolder ends in a backslash, the doubled
		/// backslash this produces is collapsed first.
		/// </summary>
		private static string GetRemotePath(string locPath) {
			string remotepath;
			int startingPos = CurrentConfig.SourceFolder.Length;
			remotepath = locPath.Substring(startingPos, locPath.Length - startingPos);
			remotepath = remotepath.Trim(new Char[]{'\\', '/'});
			remotepath = CurrentConfig.FtpFolder + "\\" + remotepath;
			remotepath = remotepath.Replace("\\\\", "\\");
			remotepath = remotepath.Replace('\\', '/');
			return remotepath;
		}

		/// <summary>
		/// Creates the FTP counterpart of a source directory level by level and leaves the session
		/// in it. FTP errors are logged with their response code and not passed on; other errors
		/// are passed on.
		/// </summary>
		private static void CreateDirectory_Ftp(string dirpath) {
			string remotepath	=	GetRemotePath(dirpath);
			try {
				SyncJob.Log("Creating : '" + remotepath +"'....");
				SyncJob.Ftp.CurrentDirectory = CreateDestinationFolder_Ftp(remotepath);
				SyncJob.Log("'" + remotepath +"' created.");
			}
			catch(ZenviRa.Net.FTP.FtpException fe) {
				SyncJob.LogError("Create: " + remotepath + " failed.  Return code: "
					+ fe.ResponseCode);
			}
			catch(Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// Removes the FTP counterpart of a directory with RMD. FTP errors are logged with the
		/// response code and not passed on; other errors are passed on.
		/// </summary>
		private static void DeleteDirectory_Ftp(string dirpath) {
			string remotepath;
			remotepath = SyncJob.GetRemotePath(dirpath);
			try {
				SyncJob.Log("Deleting directory : '" + remotepath +"'....");
				SyncJob.Ftp.ControlChannel.RMD(remotepath);
				SyncJob.Log("'" + remotepath +"' is deleted.");
			}
			catch(ZenviRa.Net.FTP.FtpException fe) {
				SyncJob.LogError("Delete: " + remotepath
					+ " failed.  Return code: "
					+ fe.ResponseCode);
			}
			catch(Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// Sends one file by FTP. The remote folder is built from FtpFolder and the path below
		/// SourceFolder, created level by level where missing and made current, and PutFile uploads
		/// into it. SourceFolder C:\src, FtpFolder /pub/ and C:\src\web\a.txt give /pub/web/a.txt
		/// in the folder /pub/web. Errors are not caught here; UploadFile handles them.
		/// </summary>
		private static void UploadFile_Ftp(string filepath) {
			string remotepath, relpath;
			string val = filepath.Substring(CurrentConfig.SourceFolder.Length);
			val = val.Replace("\\", "/");
			val = val.Trim(new Char[]{'/'});
			string dest = CurrentConfig.FtpFolder;
			dest = dest.TrimEnd(new Char[]{'/'});
			dest = dest + "/" + val;
			remotepath = dest;
			relpath = dest.Substring(0, dest.LastIndexOf("/"));


			SyncJob.Log("Uploading file '" + filepath
				+ "' to file '" + remotepath + "'...");
			SyncJob.Ftp.CurrentDirectory = CreateDestinationFolder_Ftp(relpath);

			SyncJob.Ftp.CurrentDirectory.PutFile(filepath);

			SyncJob.Log("Upload: '" + remotepath + "' ok.");

		}

		/// <summary>
		/// Mirrors a rename on the FTP server by passing both remote paths to the session's Rename.
		/// FTP errors are written to the console with the response code and not passed on; other
		/// errors are passed on.
		/// </summary>
		private static void Rename_Ftp(string oldfilepath, string filepath, bool isfile) {
			string oldremotepath, remotepath;
			oldremotepath = SyncJob.GetRemotePath(oldfilepath);
			remotepath = SyncJob.GetRemotePath(filepath);

			try {
				SyncJob.Log("Renaming : '" + oldremotepath +"'....");
				SyncJob.Ftp.ControlChannel.Rename(remotepath, oldremotepath);
				SyncJob.Log("Rename: from '"
					+ oldremotepath + "' to '" + remotepath + "'");
			}
			catch(ZenviRa.Net.FTP.FtpException fe) {
				System.Console.Out.WriteLine("Rename: " + filepath
					+ " failed.  Return code: "
					+ fe.ResponseCode);
			}
			catch(Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// Deletes a file's FTP copy with DELE. FTP errors are written to the console and not
		/// passed on, so one failing file does not stop a sweep.
		/// </summary>
		private static void DeleteFile_Ftp(string filepath) {

			try {
				SyncJob.Log("Deleting remote file '" + SyncJob.GetRemotePath(filepath) + "'....");
				SyncJob.Ftp.ControlChannel.DELE(SyncJob.GetRemotePath(filepath));
				SyncJob.Log("Deleted !" );
			}
			catch(ZenviRa.Net.FTP.FtpException fe) {
				System.Console.Out.WriteLine("Delete file: " + filepath
					+ " failed.  Return code: "
					+ fe.ResponseCode);
			}
			catch(Exception e) {
				throw e;
			}
		}

		/// <summary>
		/// Walks a slash-separated path from the server root one level at a time, creating each
		/// level that CheckExistsSubdir does not find, and returns the deepest directory. /pub/web/
		/// is trimmed to pub/web and visits pub, then web. The session's current directory is set
		/// to each parent before that parent is searched.
		/// </summary>
		private static ZenviRa.Net.FTP.FtpDirectory CreateDestinationFolder_Ftp(string path) {

			string	ftpPath = path.Trim(new Char[] {'/'});
			string[] subs = ftpPath.Split(new Char[]{'/'});

			ZenviRa.Net.FTP.FtpDirectory dir = SyncJob.Ftp.RootDirectory;
			foreach(string s in subs) {
				SyncJob.Ftp.CurrentDirectory = dir;
				ZenviRa.Net.FTP.FtpDirectory dirChild = dir.CheckExistsSubdir(s);
				if(dirChild == null)
					dir = dir.AddSubdir(s);
				else
					dir = dirChild;
			}

			return dir;

		}

		#endregion

		#region Tools

		/// <summary>
		/// Filters a path. Exclusions come first and win: a case-insensitive substring from
		/// Excludes or a matching ExcludeItems entry rejects the path. If any Includes or
		/// IncludeItems exist, the path must then match one of them; with none, everything left
		/// passes. With Excludes \obj\ and Includes .cs, C:\src\obj\a.cs and C:\src\a.txt are
		/// rejected and C:\src\a.cs passes. The Matches methods of the items get the path in its
		/// original case.
		/// </summary>
		private static bool CheckIncludeExclude(string filepath) {

			string lowerPath = filepath.ToLower();
			foreach(string exclude in CurrentConfig.Excludes) {
				if(lowerPath.IndexOf(exclude.ToLower()) != -1)
					return false;
			}
			foreach(ConfigInExItem itm in CurrentConfig.ExcludeItems) {
				if(itm.Matches(filepath))
					return false;
			}
			if((CurrentConfig.Includes.Length > 0
				|| CurrentConfig.IncludeItems.Length > 0)) {
				bool found = false;
				foreach(string include in CurrentConfig.Includes) {
					if(lowerPath.IndexOf(include.ToLower()) != -1) {
						found = true;
						break;
					}
				}
				if(found == false) {
					foreach(ConfigInExItem itm in CurrentConfig.IncludeItems) {
						if(itm.Matches(filepath)) {
							found = true;
							break;
						}
					}
				}
				return found;
			}
			else {
				return true;
			}

		}

		/// <summary>
		/// Starts a scan's mark phase by setting CheckIn=0 on every record of the current group.
		/// Errors are only logged, so the scan continues, and the sweep then works on whatever
		/// flags the table holds.
		/// </summary>
		private static void UncheckFileInfo() {
			OleDbConnection conn = new OleDbConnection(ConnectionString);
			OleDbCommand comm = new OleDbCommand();
			comm.Connection = conn;

			comm.CommandText = "Update FileInfo Set CheckIn=0 Where [Group]=?";
			comm.Parameters.Add("@Group", OleDbType.VarWChar, 100).Value = CurrentConfig.Name;

			try {
				conn.Open();
				comm.ExecuteNonQuery();

			}
			catch(Exception e) {
				LogError(e.Message);
				LogError(e.Source);
				LogError(e.StackTrace);
			}
			finally {
				conn.Close();
			}
		}

		/// <summary>
		/// Firebird form of UncheckFileInfo.
		/// </summary>
		private static void UncheckFileInfoFb() {
			FbConnection conn = new FbConnection(ConnectionString);
			FbCommand comm = new FbCommand();
			comm.Connection = conn;

			comm.CommandText = "Update FileInfo Set "
				+ "\"CheckIn\"=0 Where \"Group\"=@Group";
			comm.Parameters.Add("@Group", FbDbType.VarChar, 100).Value = CurrentConfig.Name;

			try {
				conn.Open();
				comm.ExecuteNonQuery();

			}
			catch(Exception e) {
				LogError(e.Message);
				LogError(e.Source);
				LogError(e.StackTrace);
			}
			finally {
				conn.Close();
			}
		}

		/// <summary>
		/// Marks one record of the current group as seen, so that the sweep keeps it. It is used
		/// for unchanged files, and after a failed transfer or delete to keep the record. A path
		/// with no record still has none afterwards.
		/// </summary>
		private static void CheckInFileInfo(string filepath) {
			OleDbConnection conn = new OleDbConnection(ConnectionString);
			OleDbCommand comm = new OleDbCommand();
			comm.Connection = conn;

			comm.CommandText = "Update FileInfo Set "
				+ "CheckIn=1 Where Path=? And [Group]=?";
			comm.Parameters.Add("@Path", OleDbType.VarWChar, 350).Value = filepath;
			comm.Parameters.Add("@Group", OleDbType.VarWChar, 100).Value = CurrentConfig.Name;

			try {
				conn.Open();
				comm.ExecuteNonQuery();

			}
			catch(Exception e) {
				LogError(e.Message);
				LogError(e.Source);
				LogError(e.StackTrace);
			}
			finally {
				conn.Close();
			}
		}

		/// <summary>
		/// Firebird form of CheckInFileInfo.
		/// </summary>
		private static void CheckInFileInfoFb(string filepath) {
			FbConnection conn = new FbConnection(ConnectionString);
			FbCommand comm = new FbCommand();
			comm.Connection = conn;

			comm.CommandText = "Update FileInfo Set "
				+ "\"CheckIn\"=1 Where \"Path\"=@Path And \"Group\"=@Group";
			comm.Parameters.Add("@Path", FbDbType.VarChar, 350).Value = filepath;
			comm.Parameters.Add("@Group", FbDbType.VarChar, 100).Value = CurrentConfig.Name;

			try {
				conn.Open();
				comm.ExecuteNonQuery();

			}
			catch(Exception e) {
				LogError(e.Message);
				LogError(e.Source);
				LogError(e.StackTrace);
			}
			finally {
				conn.Close();
			}
		}

		/// <summary>
		/// Records a file as sent, storing its current write time and size with CheckIn=1 by
		/// updating the row for group and path or inserting one. OleDb binds ? markers by position,
		/// so parameters are added once per marker in the order the markers appear. That is why the
		/// MSSQL and Oracle batches, which update and then insert when no row changed, list all
		/// four values twice. Access gets an existence check first and then one of the two
		/// statements. Any other DBType throws a BuildException to the caller, while database
		/// errors are only logged.
		/// </summary>
		private static void SetUploadInfo(string filepath) {
			OleDbConnection conn = new System.Data.OleDb.OleDbConnection(ConnectionString);
			OleDbCommand comm = new System.Data.OleDb.OleDbCommand();
			comm.Connection = conn;
			string sql_string;
			if(CurrentConfig.DBType.ToUpper() == "MSSQL") {
				sql_string  =  "Update FileInfo Set LastUpload=?, [Size]=?, CheckIn=1 ";
				sql_string  +=  "Where [Group]=? AND Path= ? ";
				sql_string	+=	"If @@RowCount=0 " ;
				sql_string	+=	"Insert FileInfo (LastUpload,[Size],[Group],Path,CheckIn) Values " ;
				sql_string	+=	"(?,?,?,?,1) " ;

				comm.Parameters.Add("@LastUpload", System.Data.OleDb.OleDbType.DBTimeStamp).Value = System.IO.File.GetLastWriteTime(filepath);
				comm.Parameters.Add("@Size" , System.Data.OleDb.OleDbType.Integer).Value  =  GetFileSize(filepath);
				comm.Parameters.Add("@Group", System.Data.OleDb.OleDbType.VarWChar, 100).Value = CurrentConfig.Name;
				comm.Parameters.Add("@Path", System.Data.OleDb.OleDbType.VarWChar, 350).Value = filepath;

				comm.Parameters.Add("@LastUpload", System.Data.OleDb.OleDbType.DBTimeStamp).Value = System.IO.File.GetLastWriteTime(filepath);
				comm.Parameters.Add("@Size" , System.Data.OleDb.OleDbType.Integer).Value  =  GetFileSize(filepath);
				comm.Parameters.Add("@Group", System.Data.OleDb.OleDbType.VarWChar, 100).Value = CurrentConfig.Name;
				comm.Parameters.Add("@Path", System.Data.OleDb.OleDbType.VarWChar, 350).Value = filepath;
			}
			else if(CurrentConfig.DBType.ToUpper() == "ORACLE") {
				sql_string  =  "Update FileInfo Set LastUpload=?, [Size]=?, CheckIn=1 ";
				sql_string  +=  "Where [Group]=? AND Path= ? ";
				sql_string	+=	"If SQL%RowCount=0 " ;
				sql_string	+=	"Insert Into FileInfo (LastUpload,[Size],[Group],Path,CheckIn) Values " ;
				sql_string	+=	"(?,?,?,?,1) " ;

				comm.Parameters.Add("@LastUpload", System.Data.OleDb.OleDbType.DBTimeStamp).Value = System.IO.File.GetLastWriteTime(filepath);
				comm.Parameters.Add("@Size" , System.Data.OleDb.OleDbType.Integer).Value  =  GetFileSize(filepath);
				comm.Parameters.Add("@Group", System.Data.OleDb.OleDbType.VarWChar, 100).Value = CurrentConfig.Name;
				comm.Parameters.Add("@Path", System.Data.OleDb.OleDbType.VarWChar, 350).Value = filepath;

				comm.Parameters.Add("@LastUpload", System.Data.OleDb.OleDbType.DBTimeStamp).Value = System.IO.File.GetLastWriteTime(filepath);
				comm.Parameters.Add("@Size" , System.Data.OleDb.OleDbType.Integer).Value  =  GetFileSize(filepath);
				comm.Parameters.Add("@Group", System.Data.OleDb.OleDbType.VarWChar, 100).Value = CurrentConfig.Name;
				comm.Parameters.Add("@Path", System.Data.OleDb.OleDbType.VarWChar, 350).Value = filepath;
			}
			else if(CurrentConfig.DBType.ToUpper() == "ACCESS") {
				// CheckRecordExist opens conn and leaves it open, which is why the open further
				// down is conditional.
				if(CheckRecordExist(conn, filepath)) {
					sql_string = "Update FileInfo Set CheckIn=1, " ;
					sql_string = sql_string + "LastUpload=?, ";
					sql_string = sql_string + "[Size]=? ";
					sql_string += "Where Path=? And [Group]=?";

					comm.Parameters.Add("@LastUpload", System.Data.OleDb.OleDbType.Date).Value = System.IO.File.GetLastWriteTime(filepath);
					comm.Parameters.Add("@Size" , System.Data.OleDb.OleDbType.Integer).Value  =  GetFileSize(filepath);
					comm.Parameters.Add("@Path", System.Data.OleDb.OleDbType.VarWChar, 350).Value = filepath;
					comm.Parameters.Add("@Group", System.Data.OleDb.OleDbType.VarWChar, 100).Value = CurrentConfig.Name;
				}
				else {
					sql_string = "Insert Into FileInfo ([Group],Lastupload,Path,[Size],CheckIn) Values " ;
					sql_string = sql_string + "(?,?,";
					sql_string = sql_string + "?,?,1)";

					comm.Parameters.Add("@Group", System.Data.OleDb.OleDbType.VarWChar, 100).Value = CurrentConfig.Name;
					comm.Parameters.Add("@LastUpload", System.Data.OleDb.OleDbType.Date).Value = System.IO.File.GetLastWriteTime(filepath);
					comm.Parameters.Add("@Path", System.Data.OleDb.OleDbType.VarWChar, 350).Value = filepath;
					comm.Parameters.Add("@Size" , System.Data.OleDb.OleDbType.Integer).Value  =  GetFileSize(filepath);
				}
			}
			else {
				throw new global::NAnt.Core.BuildException("Database not specified.");
			}

			comm.CommandType = CommandType.Text;
			comm.CommandText = sql_string;
			try {
				if(conn.State == ConnectionState.Closed)
					conn.Open();
				comm.ExecuteNonQuery();
			}
			catch(Exception e) {
				LogError(e.Message);
				LogError(e.Source);
				LogError(e.StackTrace);
			}
			finally {
				conn.Close();
			}
		}

		/// <summary>
		/// Firebird form of SetUploadInfo: it passes the write time, size, group and path to the
		/// SETUPLOADINFO stored procedure, and errors are only logged.
		/// </summary>
		private static void SetUploadInfoFb(string filepath) {
			FbConnection conn = new FbConnection(ConnectionString);
			FbCommand comm = new FbCommand();
			comm.Connection = conn;

			comm.CommandType = CommandType.StoredProcedure;
			comm.CommandText = "SETUPLOADINFO";

			comm.Parameters.Add("@LastUpload", FbDbType.TimeStamp).Value = System.IO.File.GetLastWriteTime(filepath);
			comm.Parameters.Add("@Size" , FbDbType.Integer).Value  =  GetFileSize(filepath);
			comm.Parameters.Add("@Group", FbDbType.VarChar, 100).Value = CurrentConfig.Name;
			comm.Parameters.Add("@Path", FbDbType.VarChar, 350).Value = filepath;

			// The provider refuses a parameter name twice: the insert's values take names of their own.
			comm.Parameters.Add("@NewUpload", FbDbType.TimeStamp).Value = System.IO.File.GetLastWriteTime(filepath);
			comm.Parameters.Add("@NewSize" , FbDbType.Integer).Value  =  GetFileSize(filepath);
			comm.Parameters.Add("@NewGroup", FbDbType.VarChar, 100).Value = CurrentConfig.Name;
			comm.Parameters.Add("@NewPath", FbDbType.VarChar, 350).Value = filepath;

			try {
				if(conn.State == ConnectionState.Closed)
					conn.Open();
				comm.ExecuteNonQuery();
			}
			catch(Exception e) {
				LogError(e.Message);
				LogError(e.Source);
				LogError(e.StackTrace);
			}
			finally {
				conn.Close();
			}
		}

		/// <summary>
		/// Tells whether the current group has a record for the path, over the connection type that
		/// DBType selects. Database errors are not caught here.
		/// </summary>
		private static bool IsFileRecord(string filepath) {
			bool ret;

			if(CurrentConfig.DBType.ToUpper() == "FIREBIRD") {
				FbConnection conn = new FbConnection(ConnectionString);

				conn.Open();
				ret = CheckRecordExist(conn, filepath);
				conn.Close();
			}
			else {
				OleDbConnection conn = new OleDbConnection(ConnectionString);

				conn.Open();
				ret = CheckRecordExist(conn, filepath);
				conn.Close();
			}
			return ret;
		}

		/// <summary>
		/// True when at least one row of the current group has this path. It opens conn when closed
		/// and leaves it open, so closing it is up to the caller.
		/// </summary>
		private static bool CheckRecordExist(OleDbConnection conn, string filepath) {
			OleDbCommand comm = new OleDbCommand();
			comm.Connection = conn;
			comm.CommandText = "Select ID From FileInfo Where [Group]=? ";
			comm.CommandText += "And Path= ?";
			comm.Parameters.Add("@Group", OleDbType.VarWChar, 100).Value = CurrentConfig.Name;
			comm.Parameters.Add("@Path", OleDbType.VarWChar, 350).Value = filepath;

			if(conn.State == ConnectionState.Closed)
				conn.Open();
			OleDbDataReader dreader = comm.ExecuteReader();

			bool ret = dreader.Read();
			dreader.Close();
			return ret;
		}

		/// <summary>
		/// Firebird form of the row test above, with the same open-and-leave-open handling of conn.
		/// </summary>
		private static bool CheckRecordExist(FbConnection conn, string filepath) {
			FbCommand comm = new FbCommand();
			comm.Connection = conn;
			comm.CommandText = "Select ID From FileInfo Where \"Group\"=@Group ";
			comm.CommandText += "And \"Path\"= @Path";
			comm.Parameters.Add("@Group", FbDbType.VarChar, 100).Value = CurrentConfig.Name;
			comm.Parameters.Add("@Path", FbDbType.VarChar, 350).Value = filepath;

			if(conn.State == ConnectionState.Closed)
				conn.Open();
			FbDataReader dreader = comm.ExecuteReader();

			bool ret = dreader.Read();
			dreader.Close();
			return ret;
		}

		/// <summary>
		/// Reads the recorded write time and size of a file and returns true. It returns false when
		/// the group has no record or reading fails, leaving the outputs at MinValue and 0. A found
		/// record is also set to CheckIn=1. MSSQL does the select and the check-in in one batch,
		/// with each positional value given twice, while Oracle and Access first test for the row
		/// with CheckRecordExist. Any other DBType throws a BuildException.
		/// </summary>
		private static bool GetLastUploadInfo(string filepath, out DateTime last_upload, out ulong size) {
			last_upload = DateTime.MinValue;
			size = 0;
			OleDbConnection conn = new OleDbConnection(ConnectionString);
			OleDbCommand comm = new OleDbCommand();
			comm.Connection = conn;
			string	sql_string;
			if(CurrentConfig.DBType.ToUpper() == "MSSQL") {
				sql_string = "Select * From FileInfo Where [Group]=? ";
				sql_string += "AND Path= ? ";
				sql_string += "If @@RowCount!=0 ";
				sql_string += "  Update FileInfo Set CheckIn=1 Where [Group]=? ";
				sql_string += "AND Path= ?";
				comm.Parameters.Add("@Group", OleDbType.VarWChar, 100).Value = CurrentConfig.Name;
				comm.Parameters.Add("@Path", OleDbType.VarWChar, 350).Value = filepath;
				comm.Parameters.Add("@Group", OleDbType.VarWChar, 100).Value = CurrentConfig.Name;
				comm.Parameters.Add("@Path", OleDbType.VarWChar, 350).Value = filepath;

			}
			else if(CurrentConfig.DBType.ToUpper() == "ORACLE") {
				if(!CheckRecordExist(conn, filepath))
					return false;

				sql_string = "Select * From FileInfo Where [Group]=? ";
				sql_string += "AND Path= ?";
				comm.Parameters.Add("@Group", OleDbType.VarWChar, 100).Value = CurrentConfig.Name;
				comm.Parameters.Add("@Path", OleDbType.VarWChar, 350).Value = filepath;
			}
			else if(CurrentConfig.DBType.ToUpper() == "ACCESS") {
				if(!CheckRecordExist(conn,  filepath))
					return false;
				else {
					sql_string = "Select * From FileInfo Where [Group]=? ";
					sql_string += "AND Path= ?";
					comm.Parameters.Add("@Group", OleDbType.VarWChar, 100).Value = CurrentConfig.Name;
					comm.Parameters.Add("@Path", OleDbType.VarWChar, 350).Value = filepath;

				}
			}
			else {
				throw new global::NAnt.Core.BuildException("Database not specified.\r\n");
			}
			comm.CommandText = sql_string;
			try {
				if(conn.State == ConnectionState.Closed)
					conn.Open();
				OleDbDataReader dreader = comm.ExecuteReader();
				if(!dreader.Read()) {
					return false;
				}
				// Size is parsed from its text, so the numeric type of the column does not matter.
				last_upload = (DateTime) dreader["LastUpload"];
				size = ulong.Parse(dreader["Size"].ToString());
				dreader.Close();
				// At this point DBType can only be one of the three names above, so the check-in
				// below runs for every found record.
				if(CurrentConfig.DBType != "full") {
					comm.Parameters.Clear();
					comm.CommandText = "Update FileInfo Set CheckIn=1 Where [Group]=? ";
					comm.CommandText += "AND Path= ?";
					comm.Parameters.Add("@Group", OleDbType.VarWChar, 100).Value = CurrentConfig.Name;
					comm.Parameters.Add("@Path", OleDbType.VarWChar, 350).Value = filepath;
					comm.ExecuteNonQuery();
				}
			}
			catch(Exception e) {
				LogError(e.Message);
				LogError(e.Source);
				LogError(e.StackTrace);
				return false;
			}
			finally {
				conn.Close();
			}
			return true;
		}

		/// <summary>
		/// Firebird form of GetLastUploadInfo. It calls the GETLASTUPLOADINFO stored procedure with
		/// the group and path and reads LastUpload and Size from its first row. Then, on the same
		/// open connection, it sets CheckIn=1 with a new text command.
		/// </summary>
		private static bool GetLastUploadInfoFb(string filepath, out DateTime last_upload, out ulong size) {
			last_upload = DateTime.MinValue;
			size = 0;
			FbConnection conn = new FbConnection(ConnectionString);
			FbCommand comm = new FbCommand();
			comm.Connection = conn;

			comm.CommandType = CommandType.StoredProcedure;
			comm.CommandText = "GETLASTUPLOADINFO";

			comm.Parameters.Add("@CAT_NAME", FbDbType.VarChar, 100).Value = CurrentConfig.Name;
			comm.Parameters.Add("@F_PATH", FbDbType.VarChar, 350).Value = filepath;

			try {
				if(conn.State == ConnectionState.Closed)
					conn.Open();

				FbDataReader dreader = comm.ExecuteReader();

				if(!dreader.Read()) {
					return false;
				}
				last_upload = (DateTime) dreader["LastUpload"];
				size = ulong.Parse(dreader["Size"].ToString());
				dreader.Close();
				if(CurrentConfig.DBType != "full") {
					comm = new FbCommand();
					comm.Connection = conn;
					comm.CommandType = CommandType.Text;
					comm.CommandText = "Update FileInfo Set \"CheckIn\"=1 Where \"Group\"=@Group ";
					comm.CommandText += "AND \"Path\"= @Path";
					comm.Parameters.Add("@Group", FbDbType.VarChar, 100).Value = CurrentConfig.Name;
					comm.Parameters.Add("@Path", FbDbType.VarChar, 350).Value = filepath;
					comm.ExecuteNonQuery();
				}
			}
			catch(Exception e) {
				LogError(e.Message);
				LogError(e.Source);
				LogError(e.StackTrace);
				return false;
			}
			finally {
				conn.Close();
			}
			return true;

		}

		/// <summary>
		/// FileInfo.Length throws FileNotFoundException when the file is gone.
		/// </summary>
		private static ulong GetFileSize(string filepath) {

			System.IO.FileInfo info = new System.IO.FileInfo(filepath);

			return (ulong)info.Length;
		}



		#endregion

		#region Log Functions

		/// <summary>
		/// Writes a timestamped message to a Logger subscriber if there is one, otherwise to Trace
		/// when it has listeners, and in both cases to the console, which in scheduled runs is
		/// filesync.log.
		/// </summary>
		public static void Log(string message) {

			if(SyncJob.Logger != null) {
				SyncJob.Logger(LogLevel.Info, message);
			}
			else {
				if(Trace.Listeners.Count > 0) {
					Trace.WriteLine("[" + DateTime.Now.ToString() + "] \r\n   " + message);
				}
			}
			System.Console.Out.WriteLine("[" + DateTime.Now.ToString() + "] \r\n   " + message);
		}


		/// <summary>
		/// Error form of Log, with a different route. With a subscriber, the message goes only to
		/// it. Otherwise it goes to the error stream and also to Trace, or to the console output
		/// when Trace has no listeners.
		/// </summary>
		public static void LogError(string message) {

			if(SyncJob.Logger != null) {
				SyncJob.Logger(LogLevel.Error, message);
			}
			else {
				if(Trace.Listeners.Count > 0) {
					Trace.WriteLine("[" + DateTime.Now.ToString() + "]  Error:\r\n   " + message);
					Console.Error.WriteLine("[" + DateTime.Now.ToString() + "]  Error:\r\n   " + message);
				}
				else {
					Console.Out.WriteLine("[" + DateTime.Now.ToString() + "]  Error:\r\n   " + message);
					Console.Error.WriteLine("[" + DateTime.Now.ToString() + "]  Error:\r\n   " + message);
				}
			}
		}

		/// <summary>
		/// Logs the type, message, source and stack trace of an exception and of each inner
		/// exception in turn, all as one error message.
		/// </summary>
		public static void LogException(Exception e) {
			string error = "";
			while(e != null) {
				error += "Exception: " + e.GetType().Name	+ "\r\n";

				error += e.Message + "\r\n";

				error += e.Source + "\r\n";

				error += e.StackTrace + "\r\n";
				e = e.InnerException;
			}
			SyncJob.LogError(error);
		}
		#endregion
	}
	#endregion
}
