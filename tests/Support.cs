/*
 * Test helpers that run FileSync and NAnt under mono as child processes, collecting each process's
 * merged stdout and stderr under its process id so `Output` can read it later. `Scan` builds on
 * `Run` to execute a scheduled job and append the job's filesync.log. `Records` creates the
 * FileInfo table in SQLite or on a Firebird server from schema scripts beside the test binaries.
 * It reads rows back as "Path=CheckIn;" strings for equality asserts. `FtpServer` starts pyftpdlib
 * on a free loopback port and waits through `Programs.WaitFor` until it accepts connections, while
 * `TempDir` gives each fixture its own folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using Mono.Data.Sqlite;
using Xunit;

// The tests that run SyncJob in this process share its static state: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A temporary folder, removed at the end.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// The GUID in "N" format is 32 hex digits with no dashes, so each instance gets a fresh folder
    /// name.
    /// </summary>
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "filesync-" + Guid.NewGuid().ToString("N"));

    public TempDir() { Directory.CreateDirectory(Path); }

    /// <summary>
    /// Only combines paths and creates nothing; `Write` is what makes the parent folders.
    /// </summary>
    public string this[string relative] { get { return System.IO.Path.Combine(Path, relative); } }

    public string Write(string relative, string text)
    {
        // For a relative path like "src/a.txt" this creates the src folder first, so
        // `WriteAllText` has somewhere to write.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this[relative]));
        File.WriteAllText(this[relative], text);
        return this[relative];
    }

    /// <summary>
    /// Only IOException is swallowed, so a folder still in use does not fail teardown; other
    /// exceptions still propagate.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>Runs the programs as their users do: mono, MONO_IOMAP=all, a culture whose dates have slashes.</summary>
public static class Programs
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string FileSync = System.IO.Path.Combine(Bin, "FileSync.exe");
    public static readonly string NAnt = System.IO.Path.Combine(Bin, "NAnt.exe");

    public static Process Start(string exe, string args, string workDir)
    {
        // The exe path is quoted so spaces survive, but args is appended raw and callers must
        // quote it themselves.
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
        {
            WorkingDirectory = workDir, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["LANG"] = "en_US.UTF-8";
        var process = new Process { StartInfo = info };
        var output = new StringBuilder();
        // Both streams feed one builder from reader threads, hence the lock; at end of stream
        // e.Data is null and AppendLine adds an empty line.
        DataReceivedEventHandler collect = (s, e) => { lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The key is set after Start, but lines arriving earlier are not lost because the handler
        // captured the builder directly.
        Outputs[process.Id] = output;
        return process;
    }

    /// <summary>
    /// Synchronized because Start can be called from several threads; entries are never removed.
    /// </summary>
    static readonly System.Collections.Hashtable Outputs = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable());

    public static string Output(Process process)
    {
        var output = (StringBuilder)Outputs[process.Id];
        lock (output) return output.ToString();
    }

    /// <summary>Runs to the end, RETURN given; returns the exit code and all it printed.</summary>
    public static string Run(string exe, string args, string workDir, out int exitCode)
    {
        Process process = Start(exe, args, workDir);
        // A newline is sent so a program that ends by waiting for RETURN can exit.
        process.StandardInput.WriteLine();
        Assert.True(process.WaitForExit(120000), "timed out: " + args);
        // The timed wait can return before the async readers finish, while the untimed wait also
        // waits for the redirected streams to close, so `Output` is then complete.
        process.WaitForExit();
        exitCode = process.ExitCode;
        return Output(process);
    }

    /// <summary>A console job, scheduled: its log goes to filesync.log in workDir, returned here.</summary>
    public static string Scan(string workDir, string job, string mode = "scan")
    {
        // Removing the old log means the read below sees only this run; File.Delete does not throw
        // if the file is absent.
        File.Delete(System.IO.Path.Combine(workDir, "filesync.log"));
        int exitCode;
        string output = Run(FileSync, "-f " + job + " -m " + mode + " -s yes", workDir, out exitCode);
        Assert.Equal(0, exitCode);
        string log = File.ReadAllText(System.IO.Path.Combine(workDir, "filesync.log"));
        // filesync.error must exist, or ReadAllText throws FileNotFoundException.
        Assert.DoesNotContain("Error", File.ReadAllText(System.IO.Path.Combine(workDir, "filesync.error")));
        return output + log;
    }

    public static void WaitFor(Func<bool> condition, string what)
    {
        // Polls at most 100 times, 100 ms apart, about 10 seconds; the last check below carries
        // the failure message.
        for (int i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(100);
        Assert.True(condition(), what);
    }
}

/// <summary>The FileInfo database of dbType ACCESS: a SQLite file from the shipped schema.</summary>
public static class Records
{
    static readonly string Schema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql");

    public static string CreateSqlite(string file)
    {
        using (var conn = new SqliteConnection("Data Source=" + file))
        {
            conn.Open();
            var command = conn.CreateCommand();
            // The whole schema script goes in as one command text.
            command.CommandText = File.ReadAllText(Path.Combine(Schema, "FileInfo.sqlite.sql"));
            command.ExecuteNonQuery();
        }
        return file;
    }

    /// <summary>The paths recorded for a group, sorted, with their CheckIn flag.</summary>
    public static string Sqlite(string file, string group)
    {
        using (var conn = new SqliteConnection("Data Source=" + file))
        {
            conn.Open();
            var command = conn.CreateCommand();
            // Group is bracketed because it is an SQL keyword; the ordering makes the returned
            // string deterministic.
            command.CommandText = "Select Path, CheckIn From FileInfo Where [Group]=@g Order By Path";
            command.Parameters.AddWithValue("@g", group);
            return Read(command.ExecuteReader());
        }
    }

    /// <summary>A Firebird database on the server at 127.0.0.1:3050, made from the shipped schema.</summary>
    public static string CreateFirebird(TempDir dir)
    {
        // Opens the folder to all users so the Firebird server process can create the database
        // file inside it.
        Process.Start("chmod", "777 " + dir.Path).WaitForExit();
        string conn = "User=SYSDBA;Password=masterkey;DataSource=127.0.0.1;Port=3050;Database=" + dir["filesync.fdb"];
        FbConnection.CreateDatabase(conn);
        using (var c = new FbConnection(conn))
        {
            c.Open();
            var script = new FbScript(File.ReadAllText(Path.Combine(Schema, "FileInfo.firebird.sql")));
            // Parse splits the script into statements, and the batch executes them one by one.
            script.Parse();
            var batch = new FbBatchExecution(c);
            batch.AppendSqlStatements(script);
            batch.Execute();
        }
        return conn;
    }

    public static string Firebird(string conn, string group)
    {
        // Pooled connections are dropped so this read opens a fresh one.
        FbConnection.ClearAllPools();
        using (var c = new FbConnection(conn))
        {
            c.Open();
            // Identifiers are double-quoted, which makes them case-sensitive in Firebird.
            var command = new FbCommand("Select \"Path\", \"CheckIn\" From FileInfo Where \"Group\"=@g Order By \"Path\"", c);
            command.Parameters.Add("@g", group);
            return Read(command.ExecuteReader());
        }
    }

    /// <summary>
    /// Scans src/ of group "fb" into dst/ three times, through the given program: the files are
    /// copied and recorded, then skipped, then a deleted file's copy and record are removed.
    /// </summary>
    public static void FirebirdScans(TempDir dir, string conn, Func<string> scan)
    {
        dir.Write("src/a.txt", "a");
        dir.Write("src/b.txt", "b");
        // First pass: both files are new, so both are copied and recorded with CheckIn 1.
        scan();
        Assert.True(File.Exists(dir["dst/b.txt"]));
        Assert.Equal("src/a.txt=1;src/b.txt=1;", Firebird(conn, "fb"));

        // Second pass: nothing changed, so nothing is copied.
        Assert.Contains("Total files copied: 0", scan());

        File.Delete(dir["src/b.txt"]);
        scan();
        Assert.False(File.Exists(dir["dst/b.txt"]));
        Assert.Equal("src/a.txt=1;", Firebird(conn, "fb"));
    }

    static string Read(System.Data.IDataReader reader)
    {
        var rows = new StringBuilder();
        // Two rows become, for example, "src/a.txt=1;src/b.txt=1;".
        while (reader.Read())
            rows.Append(reader[0]).Append('=').Append(reader[1]).Append(';');
        reader.Close();
        return rows.ToString();
    }
}

/// <summary>Debian's pyftpdlib on 127.0.0.1, on a free port, serving a temporary folder.</summary>
public sealed class FtpServer : IDisposable
{
    public readonly TempDir Root = new TempDir();
    public readonly int Port;
    readonly Process m_process;

    public FtpServer()
    {
        // Port 0 lets the OS pick a free port, which is read back and released for pyftpdlib to
        // bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        m_process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            "-m pyftpdlib -i 127.0.0.1 -p " + Port + " -d " + Root.Path + " -u user -P pass -w")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
        // Draining both pipes keeps the server from blocking on a full output buffer.
        m_process.BeginErrorReadLine();
        m_process.BeginOutputReadLine();
        // A successful TCP connect means pyftpdlib is listening; a SocketException means poll
        // again.
        Programs.WaitFor(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } },
            "pyftpdlib did not start on port " + Port);
    }

    public void Dispose()
    {
        // The server is stopped and awaited before Root is deleted, so its files are no longer in
        // use.
        m_process.Kill();
        m_process.WaitForExit();
        Root.Dispose();
    }
}
