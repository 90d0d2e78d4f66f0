/*
 * Runs the fileSync and downloader build tasks from build files written into a temporary folder,
 * either in process through Project or as a separate NAnt run whose exit code and output are
 * checked. Build wraps a fragment in a project that loads the tasks' assembly. Group writes one
 * group element with settings, a src source and a sink. RunBuild runs the file and asserts the
 * exit code. The tests then inspect the Config objects SyncJob received, the files copied to local
 * folders or FTP servers, and the records kept in SQLite or Firebird databases.
 */
using System;
using System.IO;
using System.Linq;
using GarreLix.FileManage.Shared.NAnt;
using NAnt.Core;
using Xunit;

/// <summary>The fileSync and downloader tasks in build files, through the NAnt stand-in.</summary>
public class NAntTests
{
    /// <summary>
    /// Every call writes to the same test.build in dir, replacing the previous file; the default
    /// target main only matters for bodies that declare it.
    /// </summary>
    static string Build(TempDir dir, string body)
    {
        File.WriteAllText(dir["test.build"], "<project default=\"main\"><loadtasks assembly=\"" + Programs.FileSync + "\" />"
            + body + "</project>");
        return dir["test.build"];
    }

    /// <summary>
    /// name is inserted verbatim, so callers pass whole attributes such as name="x" if="false", or
    /// an empty string for no name. sink starts with '&gt;' or with extra sink attributes followed
    /// by '&gt;'. settings must close its own start tag; by default it does so and adds an Access
    /// dbConn pointing at fileinfo.db.
    /// </summary>
    static string Group(string name, string sink, string more = "", string settings = "dbType=\"ACCESS\"><dbConn server=\"fileinfo.db\" database=\"f\" />")
    {
        return "<group " + name + "><settings " + settings + "</settings><source folder=\"src\" /><sink" + sink + "</sink>" + more + "</group>";
    }

    static string RunBuild(TempDir dir, string body, int expectedExit = 0)
    {
        int exitCode;
        // Runs in a separate process with dir as the working directory, so relative folders such
        // as src and dst resolve inside dir.
        string output = Programs.Run(Programs.NAnt, Build(dir, body), dir.Path, out exitCode);
        // Passing the output as the message means a wrong exit code prints the build log.
        Assert.True(expectedExit == exitCode, output);
        return output;
    }

    [Fact]
    public void GroupsBecomeTheConfigurationsHandedToSyncJob()
    {
        using (var dir = new TempDir())
        {
            Directory.CreateDirectory(dir["src"]);
            // Every group in this test uses these settings, with active set to false; the test
            // only inspects SyncJob.Configs afterwards.
            const string inactive = "dbType=\"ACCESS\" active=\"false\"><dbConn database=\"f\" />";
            // Runs in process so SyncJob.Configs can be read afterwards; the project-level
            // fileGroup is brought in by refid.
            new Project(Build(dir,
                "<fileGroup id=\"declared\" name=\"referenced\"><settings " + inactive + "</settings><source folder=\"declared\" /><sink><local folder=\"dst\" /></sink></fileGroup>"
                + "<target name=\"main\"><fileSync verb=\"scan\">"
                + Group("name=\"plain\"", "><local folder=\"dst\" />",
                    "<includes pattern=\"a.txt, b.txt;;c.txt\" /><excludes pattern=\"^x.*$;y\" isRegex=\"true\" regexFlags=\"im\" />", inactive)
                + Group("name=\"appended\"", " version=\"2024-01-02  10:00:00\" versionPath=\"append\"><local folder=\"dst\" />", "", inactive)
                + Group("name=\"subpath\"", " version=\"v1\" versionPath=\"subpath\"><local folder=\"dst\" />", "", inactive)
                + Group("name=\"ftp\"", "><ftp folder=\"/site\"><account domain=\"127.0.0.1\" port=\"2121\" baseFolder=\"\\upload\\\" user=\"u\" password=\"p\" /></ftp>", "", inactive)
                + Group("name=\"leftOutByIf\" if=\"false\"", "><local folder=\"dst\" />", "", inactive)
                + Group("name=\"leftOutByUnless\" unless=\"true\"", "><local folder=\"dst\" />", "", inactive)
                + "<group refid=\"declared\" /></fileSync></target>")).Run();

            Config[] items = SyncJob.Configs.Items;
            // Groups left out by if="false" or unless="true" are dropped, order follows the
            // document, and the referenced group takes its name attribute, not its id.
            Assert.Equal(new[] { "plain", "appended", "subpath", "ftp", "referenced" }, items.Select(c => c.Name));

            // Includes split on commas and semicolons, with spaces trimmed and empty items
            // dropped; regex excludes split on semicolons and keep their flags.
            Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, items[0].Includes);
            Assert.Equal(new[] { "^x.*$", "y" }, items[0].ExcludeItems.Select(i => i.RxPattern));
            Assert.Equal("im", items[0].ExcludeItems[0].RxFlags);
            Assert.Equal(Config.TransferModeEnum.Windows, items[0].TransferMode);
            Assert.Equal("dst", items[0].DestinationFolder);
            Assert.False(items[0].IncrementalBackup);

            Assert.True(items[1].IncrementalBackup);
            // In append mode the version goes in parentheses, with the double space collapsed,
            // colons turned into underscores and GMT added: "2024-01-02  10:00:00" becomes "dst
            // (2024-01-02 10_00_00 GMT)". Subpath mode gives dst/v1 instead.
            Assert.Equal("dst (2024-01-02 10_00_00 GMT)", items[1].DestinationFolder);
            Assert.Equal("dst/v1", items[2].DestinationFolder);

            Assert.Equal(Config.TransferModeEnum.Ftp, items[3].TransferMode);
            Assert.Equal("/upload/site", items[3].FtpFolder);
            Assert.Equal(2121, items[3].FtpPort);

            // The referenced group keeps the source folder it was declared with, not the src that
            // Group writes.
            Assert.Equal("declared", items[4].SourceFolder);
        }
    }

    [Fact]
    public void MissingRequiredPartsFailTheBuild()
    {
        using (var dir = new TempDir())
        {
            // Each case exits with code 1 and prints its reason: a missing verb, a group without a
            // name, and a refid that names no declared group.
            Assert.Contains("'verb' is a required attribute of <fileSync ... />.",
                RunBuild(dir, "<fileSync>" + Group("name=\"g\"", "><local folder=\"dst\" />") + "</fileSync>", 1));
            Assert.Contains("The file group should either has a unique name",
                RunBuild(dir, "<fileSync verb=\"scan\">" + Group("", "><local folder=\"dst\" />") + "</fileSync>", 1));
            Assert.Contains("BUILD FAILED", RunBuild(dir, "<fileSync verb=\"scan\"><group refid=\"none\" /></fileSync>", 1));
        }
    }

    [Fact]
    public void FileSync_ScanCopiesAndRecords_DbsyncOnlyRecords_VersionedSinkUsesTheVersionFolder()
    {
        using (var dir = new TempDir())
        {
            // The default group settings point at fileinfo.db, so the database is created before
            // the first scan.
            Records.CreateSqlite(dir["fileinfo.db"]);
            dir.Write("src/a.txt", "a");
            dir.Write("src/sub/b.txt", "b");
            // Braces in a file name check that names reach both the copy and the record unchanged.
            dir.Write("src/{c}.txt", "c");
            string scan = "<target name=\"main\"><fileSync verb=\"scan\">" + Group("name=\"local\"", "><local folder=\"dst\" />")
                + Group("name=\"versioned\"", " version=\"2024-01-02 10:00:00\" versionPath=\"append\"><local folder=\"ver\" />") + "</fileSync></target>";

            RunBuild(dir, scan);
            Assert.Equal("b", File.ReadAllText(dir["dst/sub/b.txt"]));
            Assert.Equal("c", File.ReadAllText(dir["dst/{c}.txt"]));
            // The local group's records list each source path relative to dir in the form path=1;
            // in path order.
            Assert.Equal("src/a.txt=1;src/sub/b.txt=1;src/{c}.txt=1;", Records.Sqlite(dir["fileinfo.db"], "local"));
            Assert.True(File.Exists(dir["ver (2024-01-02 10_00_00 GMT)/sub/b.txt"]));

            // A second scan with nothing changed copies no file.
            Assert.Contains("Total files copied: 0", RunBuild(dir, scan));

            // A copy that fails (the destination held open) is not recorded as sent: the next scan copies it.
            File.WriteAllText(dir["src/a.txt"], "changed");
            // The write time is set a minute ahead so the source clearly counts as newer than its
            // copy.
            File.SetLastWriteTime(dir["src/a.txt"], DateTime.Now.AddMinutes(1));
            string cwd = Environment.CurrentDirectory;
            // The in-process run resolves relative folders against the current directory, so the
            // test switches it to dir and restores it in finally even if the run throws.
            Environment.CurrentDirectory = dir.Path;
            try
            {
                // FileShare.None makes the copy over dst/a.txt fail during this run, whose outcome
                // is not asserted.
                using (new FileStream(dir["dst/a.txt"], FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    new Project(Build(dir, scan)).Run();
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            // Once the file is released, an ordinary scan has to copy the changed text.
            RunBuild(dir, scan);
            Assert.Equal("changed", File.ReadAllText(dir["dst/a.txt"]));

            // dbsync writes records for its group but creates no destination folder.
            RunBuild(dir, "<fileSync verb=\"dbsync\">" + Group("name=\"dbonly\"", "><local folder=\"dbdst\" />") + "</fileSync>");
            Assert.Equal("src/a.txt=1;src/sub/b.txt=1;src/{c}.txt=1;", Records.Sqlite(dir["fileinfo.db"], "dbonly"));
            Assert.False(Directory.Exists(dir["dbdst"]));
        }
    }

    [Fact]
    public void FileSync_FtpSinkUploadsUnderTheAccountsBaseFolder()
    {
        using (var ftp = new FtpServer())
        using (var dir = new TempDir())
        {
            Records.CreateSqlite(dir["fileinfo.db"]);
            // Only the base folder is created beforehand; site and sub beneath it come from the
            // upload.
            Directory.CreateDirectory(ftp.Root["upload"]);
            dir.Write("src/sub/b.txt", "b");
            RunBuild(dir, "<fileSync verb=\"scan\">" + Group("name=\"ftp\"", "><ftp folder=\"site\"><account domain=\"127.0.0.1\" port=\""
                + ftp.Port + "\" baseFolder=\"/upload\" user=\"user\" password=\"pass\" /></ftp>") + "</fileSync>");
            Assert.Equal("b", File.ReadAllText(ftp.Root["upload/site/sub/b.txt"]));
        }
    }

    [Fact]
    public void FileSync_FirebirdRecordsSkipsUnchangedAndRemovesDeleted()
    {
        using (var dir = new TempDir())
        {
            // CreateFirebird returns the connection string that FirebirdScans uses to check the
            // rows after each scan it drives.
            string conn = Records.CreateFirebird(dir);
            string scan = "<fileSync verb=\"scan\">" + Group("name=\"fb\"", "><local folder=\"dst\" />", "",
                "dbType=\"FIREBIRD\"><dbConn server=\"127.0.0.1\" database=\"" + dir["filesync.fdb"] + "\" />") + "</fileSync>";
            Records.FirebirdScans(dir, conn, () => RunBuild(dir, scan));
        }
    }

    [Fact]
    public void Downloader_FetchesEachSourceUnderOutdir_FromItsServer_FailsOnAMissingPath()
    {
        using (var ftp = new FtpServer())
        using (var ftp2 = new FtpServer())
        using (var dir = new TempDir())
        {
            ftp.Root.Write("pub/site/a.txt", "a");
            // A nested path and non-text bytes check that subfolders and binary content come
            // through intact.
            ftp.Root.Write("pub/site/deep/er/b.bin", "\u0001\u0002bytes");
            ftp2.Root.Write("pub/site/a.txt", "other");
            // Both downloaders use this same account markup, with only the port swapped so the
            // second one reaches the other server.
            string account = "<ftp folder=\"site\"><account domain=\"127.0.0.1\" port=\"" + ftp.Port + "\" baseFolder=\"/pub\" user=\"user\" password=\"pass\" /></ftp>";

            // A source path written with backslashes, deep\er\b.bin, is stored under outdir as
            // out/deep/er/b.bin.
            RunBuild(dir, "<downloader outdir=\"out\"><source path=\"a.txt\">" + account + "</source><source path=\"deep\\er\\b.bin\">" + account + "</source></downloader>"
                + "<downloader outdir=\"out2\"><source path=\"a.txt\">" + account.Replace(ftp.Port.ToString(), ftp2.Port.ToString()) + "</source></downloader>");
            Assert.Equal("a", File.ReadAllText(dir["out/a.txt"]));
            Assert.Equal(File.ReadAllBytes(ftp.Root["pub/site/deep/er/b.bin"]), File.ReadAllBytes(dir["out/deep/er/b.bin"]));
            // out2 holds the second server's text, which shows each downloader connects with its
            // own account's port.
            Assert.Equal("other", File.ReadAllText(dir["out2/a.txt"]));

            // A missing remote path fails the build, and the server's 550 reply appears in the
            // output.
            string failed = RunBuild(dir, "<downloader outdir=\"out\"><source path=\"missing.txt\">" + account + "</source></downloader>", 1);
            Assert.Contains("550", failed);
        }
    }
}
