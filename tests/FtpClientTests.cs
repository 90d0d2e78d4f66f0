/*
 * Exercises the FTP client's Session against a local FTP server started for each test, covering
 * refused logins, uploads and downloads with progress events, folder handling and raw
 * control-channel commands. Most tests log in through Connect, which points a Session at the
 * loopback address and the server's port. The unreadable-root test instead scripts its own small
 * server on a TcpListener so it can send chosen reply codes. Assertions compare what the client
 * reports with the server's files, which are read from disk through ftp.Root.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ZenviRa.Net.FTP;
using Xunit;

/// <summary>The FTP client against Debian's pyftpdlib.</summary>
public class FtpClientTests
{
    /// <summary>
    /// Every other caller uses the default password, so passing a different one drives the
    /// refused-login path.
    /// </summary>
    static Session Connect(FtpServer ftp, string password = "pass")
    {
        var session = new Session { Server = "127.0.0.1", Port = ftp.Port };
        session.Connect("user", password);
        return session;
    }

    [Fact]
    public void AWrongPasswordIsRefused()
    {
        using (var ftp = new FtpServer())
        {
            // A 530 reply is raised as FtpException, carrying both the client's message and the
            // server's reply code.
            var e = Assert.Throws<FtpException>(() => Connect(ftp, "wrong"));
            Assert.Equal("Failed to login.", e.Message);
            Assert.Equal(530, e.ResponseCode);
        }
    }

    [Fact]
    public void ALoginWhoseRootCannotBeReadLeavesTheSessionDisconnected()
    {
        // Port 0 lets the system choose a free port; the test reads it back from LocalEndpoint
        // when it builds the session.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = new Thread(() =>
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 ready");
                // Each reply answers one line from the client, in order: the first two accept the
                // login and the third refuses the next command sent after login.
                foreach (string reply in new[] { "331 password", "230 logged in", "550 not allowed" })
                {
                    reader.ReadLine();
                    writer.WriteLine(reply);
                }
                // Waits for one more line after the 550 so the connection stays open while the
                // client handles the failure.
                reader.ReadLine();
            }
        });
        server.Start();
        var session = new Session { Server = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        // The 550 arrives after a successful login, so the session has to disconnect itself before
        // the exception escapes.
        Assert.Equal(550, Assert.Throws<FtpException>(() => session.Connect("user", "pass")).ResponseCode);
        Assert.False(session.IsConnected);
        // Join before stopping the listener so the scripted exchange has finished.
        server.Join();
        listener.Stop();
    }

    [Fact]
    public void UploadAndDownloadGiveBackTheSameBytesWithProgress()
    {
        using (var ftp = new FtpServer())
        using (var dir = new TempDir())
        {
            var bytes = new byte[100000];
            // A fixed seed gives the same 100000 bytes on every run, which is enough for the
            // download to report progress more than once.
            new System.Random(1).NextBytes(bytes);
            File.WriteAllBytes(dir["up.bin"], bytes);
            var progress = new List<long>();
            Session session = Connect(ftp);
            // Each event must report the full file size as TotalBytes, and the last running count
            // recorded must equal the length.
            session.FileTransferProgress += (s, a) => { Assert.Equal(bytes.Length, a.TotalBytes); progress.Add(a.TotalBytesTransfered); };

            // Right after login the current directory is the root, so the upload lands at the
            // server root.
            session.CurrentDirectory.PutFile(dir["up.bin"]);
            Assert.Equal(bytes, File.ReadAllBytes(ftp.Root["up.bin"]));
            Assert.Equal(bytes.Length, progress[progress.Count - 1]);

            progress.Clear();
            // The first argument is the local target and the second is the remote name.
            session.RootDirectory.GetFile(dir["down.bin"], "up.bin");
            Assert.Equal(bytes, File.ReadAllBytes(dir["down.bin"]));
            Assert.True(progress.Count > 1);
            Assert.Equal(bytes.Length, progress[progress.Count - 1]);
            session.Close();
            Assert.False(session.IsConnected);
        }
    }

    [Fact]
    public void FoldersAreCreatedFoundEnteredAndRemoved()
    {
        using (var ftp = new FtpServer())
        {
            Session session = Connect(ftp);
            FtpDirectory root = session.RootDirectory;
            Assert.Equal("/", root.FullName);
            // An absent folder gives null rather than an exception.
            Assert.Null(root.CheckExistsSubdir("docs"));

            FtpDirectory docs = root.AddSubdir("docs");
            Assert.True(Directory.Exists(ftp.Root["docs"]));
            // Subdirectory full names end in a slash, and adding one leaves CurrentDirectory
            // unchanged.
            Assert.Equal("/docs/", root.CheckExistsSubdir("docs").FullName);
            Assert.Equal("/", session.CurrentDirectory.FullName);

            // Assigning CurrentDirectory changes the server's working directory, which is checked
            // here by sending PWD directly.
            session.CurrentDirectory = docs;
            session.ControlChannel.FtpCommand("PWD");
            Assert.Contains("\"/docs\"", session.ControlChannel.LastResponse.Message);

            session.ControlChannel.RMD("/docs");
            Assert.False(Directory.Exists(ftp.Root["docs"]));
            // A second RMD on the removed folder brings the server's 550 back as an FtpException.
            Assert.Equal(550, Assert.Throws<FtpException>(() => session.ControlChannel.RMD("/docs")).ResponseCode);
        }
    }

    [Fact]
    public void FilesAreRenamedAndDeleted_AfterAMultiLineReply()
    {
        using (var ftp = new FtpServer())
        {
            ftp.Root.Write("old.txt", "x");
            Session session = Connect(ftp);
            session.ControlChannel.FtpCommand("FEAT");
            Assert.Equal(211, session.ControlChannel.LastResponse.Code);
            Assert.Contains("\n SIZE", session.ControlChannel.LastResponse.Message);

            // Rename takes the new name first and the old name second.
            session.ControlChannel.Rename("/new.txt", "/old.txt");
            Assert.False(File.Exists(ftp.Root["old.txt"]));
            Assert.Equal("x", File.ReadAllText(ftp.Root["new.txt"]));

            session.ControlChannel.DELE("/new.txt");
            Assert.False(File.Exists(ftp.Root["new.txt"]));
            // Deleting a file that no longer exists throws; the reply code is not checked.
            Assert.Throws<FtpException>(() => session.ControlChannel.DELE("/new.txt"));
        }
    }
}
