/*
 * End-to-end tests that write a job file of configuration elements into a temporary folder, run
 * FileSync.exe on it in scan, dbsync or listen mode, and check the copied files, the FTP servers'
 * folders and the records kept in the database. Job creates the shared fileinfo.db only once per
 * folder but rewrites job.syncjob on every call, so a later call swaps the configurations and
 * keeps the records. Configuration builds one configuration element, and giving it ftpPort adds
 * FTP settings for a local server. The listen tests poll with Programs.WaitFor and end the process
 * by writing an empty line to its input.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>FileSync.exe on job files, run as its users run it.</summary>
public class ConsoleTests
{
    /// <summary>A job file of the given configurations, recorded in an ACCESS (SQLite) database.</summary>
    static string Job(TempDir dir, params string[] configurations)
    {
        // Because the database is created only when it is missing, records from earlier scans
        // survive a second Job call in the same folder. The incremental test relies on this to see
        // a deleted file's record.
        if (!File.Exists(dir["fileinfo.db"]))
            Records.CreateSqlite(dir["fileinfo.db"]);
        // The file is always job.syncjob. The returned "job" is the name handed to -f, without its
        // extension.
        File.WriteAllText(dir["job.syncjob"], "<configurations>" + string.Concat(configurations) + "</configurations>");
        return "job";
    }

    static string Configuration(string name, string settings, string files, string patterns = "",
        string db = "dbType=\"access\" connectionString=\"Data Source=fileinfo.db\"", string ftpPort = null)
    {
        return "<configuration><settings active=\"true\" name=\"" + name + "\" forceUpload=\"false\" " + db
            + " refresh_interval=\"1\" " + settings + " /><fileSettings recurseFolders=\"true\" " + files + ">"
            + patterns + "</fileSettings>" + (ftpPort == null ? "" : "<ftpSettings server=\"127.0.0.1\" port=\"" + ftpPort
            + "\" folder=\"/site\" username=\"user\" password=\"pass\" />") + "</configuration>";
    }

    /// <summary>A copy's record is written from the source file after the copy ends: a change made
    /// in between is taken as already sent, so the next change waits for that record.</summary>
    static void Settle()
    {
        System.Threading.Thread.Sleep(1000);
    }

    static void Touch(string file, string text)
    {
        File.WriteAllText(file, text);
        // Moving the write time a minute ahead makes the file newer than its recorded time, even
        // when the rewrite falls in the same second as the previous copy.
        File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void ScanToLocalFolder_CopiesChanges_SkipsUnchanged_RemovesDeleted_HonoursPatterns()
    {
        using (var dir = new TempDir())
        {
            dir.Write("src/a.txt", "a");
            dir.Write("src/sub/b.txt", "b");
            dir.Write("src/c.tmp", "c");
            dir.Write("src/d.BAK", "d");
            dir.Write("only/x.txt", "x");
            dir.Write("only/keep1.dat", "k");
            dir.Write("only/other.dat", "o");
            // c.tmp is excluded by the plain value ".TMP" and d.BAK by the pattern "\.bak$", so
            // both kinds of exclude match regardless of case. In "only", other.dat matches no
            // include item and stays behind.
            string job = Job(dir,
                Configuration("docs", "transferMode=\"windows\"", "sourceFolder=\"src\" destinationFolder=\"dst\"",
                    "<excludes><item value=\".TMP\" /><item value=\"\\.bak$\" isRx=\"true\" /></excludes>"),
                Configuration("only", "transferMode=\"windows\"", "sourceFolder=\"only\" destinationFolder=\"dst2\"",
                    "<includes><item value=\".txt\" /><item value=\"KEEP\\d\" isRx=\"true\" rxFlags=\"\" /><item value=\"keep\\d\" isRx=\"true\" /></includes>"));

            Programs.Scan(dir.Path, job);
            Assert.Equal("b", File.ReadAllText(dir["dst/sub/b.txt"]));
            Assert.True(File.Exists(dir["dst/a.txt"]));
            Assert.False(File.Exists(dir["dst/c.tmp"]));
            Assert.False(File.Exists(dir["dst/d.BAK"]));
            Assert.True(File.Exists(dir["dst2/x.txt"]));
            Assert.True(File.Exists(dir["dst2/keep1.dat"]));
            Assert.False(File.Exists(dir["dst2/other.dat"]));
            // Only the docs configuration's records are read, and the excluded files have none.
            Assert.Equal("src/a.txt=1;src/sub/b.txt=1;", Records.Sqlite(dir["fileinfo.db"], "docs"));

            string again = Programs.Scan(dir.Path, job);
            // Each of the two configurations prints its own summary, so a scan with no changes
            // yields the line twice.
            Assert.Equal(2, Regex.Matches(again, "Total files copied: 0").Count);

            // The newer a.txt is copied again. The deleted b.txt loses both its copy and its
            // record, unlike in the incremental backup below.
            Touch(dir["src/a.txt"], "changed");
            File.Delete(dir["src/sub/b.txt"]);
            Programs.Scan(dir.Path, job);
            Assert.Equal("changed", File.ReadAllText(dir["dst/a.txt"]));
            Assert.False(File.Exists(dir["dst/sub/b.txt"]));
            Assert.Equal("src/a.txt=1;", Records.Sqlite(dir["fileinfo.db"], "docs"));
        }
    }

    [Fact]
    public void IncrementalBackup_CopiesOnlyChangedFilesIntoTheVersionFolder_AndKeepsItsRecordsBesideAMirror()
    {
        using (var dir = new TempDir())
        {
            dir.Write("src/a.txt", "a");
            dir.Write("mirror/m.txt", "m");
            string settings = "transferMode=\"windows\" incrementalBackup=\"true\"";
            // versionDate="new" makes one folder beside the destination, named "dst (" plus the
            // date with underscores for colons and " GMT)".
            Programs.Scan(dir.Path, Job(dir, Configuration("inc", settings, "sourceFolder=\"src\" destinationFolder=\"dst\" versionDate=\"new\"")));
            string[] versions = Directory.GetDirectories(dir.Path, "dst (*");
            Assert.Single(versions);
            Assert.Matches(@"dst \(\d{4}-\d\d-\d\d \d\d_\d\d_\d\d GMT\)$", versions[0]);
            Assert.True(File.Exists(Path.Combine(versions[0], "a.txt")));

            dir.Write("src/b.txt", "b");
            File.Delete(dir["src/a.txt"]);
            // The extra spaces in versionDate vanish from the folder name: " 2024-01-02
            // 10:00:00" gives "dst (2024-01-02 10_00_00 GMT)". The mirror configuration added here
            // must leave the inc records and version folder unaffected.
            Programs.Scan(dir.Path, Job(dir, Configuration("inc", settings, "sourceFolder=\"src\" destinationFolder=\"dst\" versionDate=\" 2024-01-02   10:00:00\""),
                Configuration("mirror", "transferMode=\"windows\"", "sourceFolder=\"mirror\" destinationFolder=\"mirrored\"")));
            // The new version folder holds only b.txt. The unchanged and deleted a.txt is not
            // carried over.
            Assert.Equal(new[] { dir["dst (2024-01-02 10_00_00 GMT)/b.txt"] }, Directory.GetFiles(dir["dst (2024-01-02 10_00_00 GMT)"]));
            // In incremental mode the deleted a.txt keeps its record, flagged 0, while the new
            // b.txt is recorded with 1.
            Assert.Equal("src/a.txt=0;src/b.txt=1;", Records.Sqlite(dir["fileinfo.db"], "inc"));

            // The picker lists the versions beside a drive-letter path: here a folder of that name,
            // made by mkdir, as MONO_IOMAP in this process would split it at the backslashes.
            dir.Write("src/c.txt", "c");
            System.Diagnostics.Process.Start("mkdir", "-p \"" + dir["C:\\bak\\/dst (2020-01-02 03_04_05 GMT)"] + "\"").WaitForExit();
            Job(dir, Configuration("inc", settings, "sourceFolder=\"src\" destinationFolder=\"C:\\bak\\dst\" versionDate=\"ask\""));
            var process = Programs.Start(Programs.FileSync, "-f job -m scan -s yes", dir.Path);
            // The answer 5 is followed by a second prompt, as the two "Select a number" lines
            // show. The 1 then picks the 2020 version folder, which receives c.txt.
            process.StandardInput.Write("5\n1\n");
            Assert.True(process.WaitForExit(120000));
            // The timed wait proves the process ended. The untimed call returns only after the
            // redirected output has been read in full, so Output sees all of it.
            process.WaitForExit();
            Assert.Equal(2, Regex.Matches(Programs.Output(process), "Select a number").Count);
            Assert.True(File.Exists(dir["C:/bak/dst (2020-01-02 03_04_05 GMT)/c.txt"]));
        }
    }

    [Fact]
    public void DbSync_RecordsFilesWithoutCopying()
    {
        using (var dir = new TempDir())
        {
            dir.Write("src/a.txt", "a");
            // With the dbsync mode the file is recorded, but the destination folder is never
            // created.
            Programs.Scan(dir.Path, Job(dir, Configuration("db", "transferMode=\"windows\"", "sourceFolder=\"src\" destinationFolder=\"dst\"")), "dbsync");
            Assert.Equal("src/a.txt=1;", Records.Sqlite(dir["fileinfo.db"], "db"));
            Assert.False(Directory.Exists(dir["dst"]));
        }
    }

    [Fact]
    public void Listen_MirrorsFileAndFolderChangesUntilReturn()
    {
        using (var dir = new TempDir())
        {
            dir.Write("src/old.txt", "old");
            Directory.CreateDirectory(dir["other"]);
            string job = Job(dir, Configuration("watch", "transferMode=\"windows\"", "sourceFolder=\"" + dir["src"] + "\" destinationFolder=\"dst\""),
                Configuration("other", "transferMode=\"windows\"", "sourceFolder=\"" + dir["other"] + "\" destinationFolder=\"dst2\""));
            // The first scan copies old.txt, so deleting it during listen has a copy to remove.
            Programs.Scan(dir.Path, job);
            var process = Programs.Start(Programs.FileSync, "-f job -m listen", dir.Path);
            Programs.WaitFor(() => Programs.Output(process).Contains("Press <RETURN>"), "listen did not start");
            System.Threading.Thread.Sleep(1500);

            dir.Write("src/new.txt", "new");
            Programs.WaitFor(() => File.Exists(dir["dst/new.txt"]) && File.ReadAllText(dir["dst/new.txt"]) == "new", "created file");
            Settle();
            Touch(dir["src/new.txt"], "changed");
            Programs.WaitFor(() => File.ReadAllText(dir["dst/new.txt"]) == "changed", "changed file");
            // A rename must show up as the new name in dst and the removal of the old one.
            File.Move(dir["src/new.txt"], dir["src/renamed.txt"]);
            Programs.WaitFor(() => File.Exists(dir["dst/renamed.txt"]) && !File.Exists(dir["dst/new.txt"]), "renamed file");
            File.Delete(dir["src/old.txt"]);
            Programs.WaitFor(() => !File.Exists(dir["dst/old.txt"]), "deleted file");
            Directory.CreateDirectory(dir["src/folder"]);
            Programs.WaitFor(() => Directory.Exists(dir["dst/folder"]), "created folder");
            // The same listening process also watches the second configuration's folder.
            Directory.CreateDirectory(dir["other/folder2"]);
            Programs.WaitFor(() => Directory.Exists(dir["dst2/folder2"]), "created folder of the other configuration");

            // An empty line on standard input ends listen mode, and the test allows 20 seconds for
            // the exit.
            process.StandardInput.WriteLine();
            Assert.True(process.WaitForExit(20000), "RETURN did not end listen");
        }
    }

    [Fact]
    public void Arguments_UsageUnknownModeMissingFileAndPasses()
    {
        using (var dir = new TempDir())
        {
            int exitCode;
            // The exit codes are not checked. Each message is matched as FileSync prints it,
            // character for character.
            Assert.Contains("Please supply required parameters.", Programs.Run(Programs.FileSync, "", dir.Path, out exitCode));
            Assert.Contains("Unkown mode : copy", Programs.Run(Programs.FileSync, "-f job -m copy", dir.Path, out exitCode));
            Assert.Contains("The specified *.syncjob file does not exists.", Programs.Run(Programs.FileSync, "-f nothere -m scan", dir.Path, out exitCode));

            dir.Write("src/a.txt", "a");
            string job = Job(dir, Configuration("passes", "transferMode=\"windows\"", "sourceFolder=\"src\" destinationFolder=\"dst\""));
            // Deleting the log leaves only this run's lines in it. With -p 2 the log must reach
            // round 2 and not round 3.
            File.Delete(dir["filesync.log"]);
            Programs.Run(Programs.FileSync, "-f " + job + " -m scan -p 2 -s yes", dir.Path, out exitCode);
            string log = File.ReadAllText(dir["filesync.log"]);
            Assert.Contains("round No. 2", log);
            Assert.DoesNotContain("round No. 3", log);
        }
    }

    [Fact]
    public void FtpJob_ScanUploadsIntoTheFolder_SkipsUnchanged_DeletesRemoved_EachConfigurationToItsServer()
    {
        using (var ftp = new FtpServer())
        using (var ftp2 = new FtpServer())
        using (var dir = new TempDir())
        {
            dir.Write("src/a.txt", "a");
            dir.Write("src/sub/b.txt", "b");
            dir.Write("other/c.txt", "c");
            // Each configuration has its own server port. Files land in the configured /site
            // folder, which is read back through Root["site/..."].
            string job = Job(dir, Configuration("ftp", "transferMode=\"ftp\"", "sourceFolder=\"" + dir["src"] + "\"", ftpPort: ftp.Port.ToString()),
                Configuration("ftp2", "transferMode=\"ftp\"", "sourceFolder=\"" + dir["other"] + "\"", ftpPort: ftp2.Port.ToString()));

            // The scan output names the first server's address and port.
            Assert.Contains("Server=127.0.0.1:" + ftp.Port, Programs.Scan(dir.Path, job));
            Assert.Equal("b", File.ReadAllText(ftp.Root["site/sub/b.txt"]));
            Assert.Equal("a", File.ReadAllText(ftp.Root["site/a.txt"]));
            Assert.Equal("c", File.ReadAllText(ftp2.Root["site/c.txt"]));

            // Contains needs only one summary line to show no copies, where the local test above
            // counts two.
            Assert.Contains("Total files copied: 0", Programs.Scan(dir.Path, job));

            File.Delete(dir["src/sub/b.txt"]);
            Programs.Scan(dir.Path, job);
            // Removing the local b.txt deletes only that remote file; a.txt stays on the server.
            Assert.False(File.Exists(ftp.Root["site/sub/b.txt"]));
            Assert.True(File.Exists(ftp.Root["site/a.txt"]));
        }
    }

    [Fact]
    public void FtpJob_ListenMirrorsFilesAndFolders_EachConfigurationToItsServer()
    {
        using (var ftp = new FtpServer())
        using (var ftp2 = new FtpServer())
        using (var dir = new TempDir())
        {
            Directory.CreateDirectory(dir["src"]);
            Directory.CreateDirectory(dir["other"]);
            string job = Job(dir, Configuration("ftpwatch", "transferMode=\"ftp\"", "sourceFolder=\"" + dir["src"] + "\"", ftpPort: ftp.Port.ToString()),
                Configuration("ftpwatch2", "transferMode=\"ftp\"", "sourceFolder=\"" + dir["other"] + "\"", ftpPort: ftp2.Port.ToString()));
            var process = Programs.Start(Programs.FileSync, "-f " + job + " -m listen", dir.Path);
            Programs.WaitFor(() => Programs.Output(process).Contains("Press <RETURN>"), "listen did not start");
            System.Threading.Thread.Sleep(1500);

            dir.Write("src/a.txt", "a");
            Programs.WaitFor(() => File.Exists(ftp.Root["site/a.txt"]) && File.ReadAllText(ftp.Root["site/a.txt"]) == "a", "created file");
            Settle();
            Touch(dir["src/a.txt"], "changed");
            Programs.WaitFor(() => File.ReadAllText(ftp.Root["site/a.txt"]) == "changed", "changed file");
            File.Move(dir["src/a.txt"], dir["src/b.txt"]);
            Programs.WaitFor(() => File.Exists(ftp.Root["site/b.txt"]) && !File.Exists(ftp.Root["site/a.txt"]), "renamed file");
            File.Delete(dir["src/b.txt"]);
            Programs.WaitFor(() => !File.Exists(ftp.Root["site/b.txt"]), "deleted file");
            Directory.CreateDirectory(dir["src/folder"]);
            Programs.WaitFor(() => Directory.Exists(ftp.Root["site/folder"]), "created folder");
            Directory.Delete(dir["src/folder"]);
            // Deleting the local folder must also remove the remote one.
            Programs.WaitFor(() => !Directory.Exists(ftp.Root["site/folder"]), "deleted folder");
            dir.Write("other/c.txt", "c");
            Programs.WaitFor(() => File.Exists(ftp2.Root["site/c.txt"]) && File.ReadAllText(ftp2.Root["site/c.txt"]) == "c", "file of the other configuration");

            process.StandardInput.WriteLine();
            Assert.True(process.WaitForExit(20000), "RETURN did not end listen");
        }
    }

    [Fact]
    public void FirebirdJob_RecordsInTheServer()
    {
        using (var dir = new TempDir())
        {
            string conn = Records.CreateFirebird(dir);
            string job = Job(dir, Configuration("fb", "transferMode=\"windows\"", "sourceFolder=\"src\" destinationFolder=\"dst\"", "",
                "dbType=\"firebird\" connectionString=\"" + conn + "\""));
            // The scan is passed as a callback, so Records.FirebirdScans decides when it runs.
            Records.FirebirdScans(dir, conn, () => Programs.Scan(dir.Path, job));
        }
    }
}
