/*
 * Checks the rules built into the token attributes that describe the build tasks, the StringHelper
 * routines, and Config's validation of a job file's XML. The first test reflects over every type
 * in SyncJob's assembly to confirm that the attribute metadata can be read and is consistent. The
 * other tests construct attributes, call StringHelper directly, or build configuration XML with
 * Load and inspect the resulting Config or the exception text. Assert.Throws matches the exact
 * exception type, so each check names either plain Exception or BuildException.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml;
using GarreLix.Code.Generators;
using GarreLix.FileManage.Shared.NAnt;
using Xunit;
using ValueType = GarreLix.Code.Generators.ValueType;

/// <summary>The token attributes, StringHelper and Config's checks of a job file.</summary>
public class RulesTests
{
    [Fact]
    public void EveryTokenOfTheTaskAndElementClassesReadsByReflection_AndEachContextTokenNamesAClassToken()
    {
        // Attributes are collected only where they are declared directly, since the lookups pass
        // inherit false and DeclaredOnly.
        Type[] types = typeof(SyncJob).Assembly.GetTypes();
        var classTokens = types.SelectMany(t => t.GetCustomAttributes(typeof(LexicTokenAttribute), false))
            .Cast<LexicTokenAttribute>().Select(a => a.TokenID).ToList();
        var properties = types.SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)).ToList();
        var attributes = properties.SelectMany(p => p.GetCustomAttributes(typeof(TokenAttributeAttribute), false)).Cast<TokenAttributeAttribute>().ToList();
        var contexts = properties.SelectMany(p => p.GetCustomAttributes(typeof(ContextTokenAttribute), false)).Cast<ContextTokenAttribute>().ToList();

        // Eleven types carry a LexicTokenAttribute, so adding or removing one changes this count.
        Assert.Equal(11, classTokens.Count);
        Assert.Contains(attributes, a => a.Name == "outdir" && a.Probe == ProbeType.LocalDirectory && a.vType == ValueType.String);
        Assert.Contains(attributes, a => a.Name == "verb" && a.vType == ValueType.RunOption && a.EnumList == "scan;listen;dbsync");
        Assert.Contains(attributes, a => a.Name == "if" && a.vType == ValueType.Inherit && a.DefaultVal == "");
        // Every context token on a property must name a token ID that some class declares.
        Assert.All(contexts, c => Assert.Contains(c.TokenID, classTokens));
        Assert.Contains(contexts, c => c.Name == "ftp" && c.AggrType == AggregateType.OneOf);
    }

    [Fact]
    public void TokenAttributeRules()
    {
        // A folder probe on an Int32 or Boolean value type throws, whichever of the two properties
        // is set first.
        Assert.Throws<Exception>(() => new TokenAttributeAttribute("p") { Probe = ProbeType.Folder, vType = ValueType.Int32 });
        Assert.Throws<Exception>(() => new TokenAttributeAttribute("p") { vType = ValueType.Boolean, Probe = ProbeType.Folder });
        // The Normal value type accepts an FTP file probe.
        Assert.Equal(ProbeType.FtpFile, new TokenAttributeAttribute("p") { vType = ValueType.Normal, Probe = ProbeType.FtpFile }.Probe);

        // A range string is accepted with Int32Range but throws with plain Int32.
        Assert.Throws<Exception>(() => new TokenAttributeAttribute("r", ValueType.Int32, "1..9", false, "", true, "", null, ""));
        Assert.Equal("1..9", new TokenAttributeAttribute("r", ValueType.Int32Range, "1..9", false, "", true, "", null, "").Range);

        // A name made only of spaces counts as empty.
        Assert.Equal("The name of an attribute can not be empty", Assert.Throws<Exception>(() => new TokenAttributeAttribute("  ")).Message);
    }

    [Fact]
    public void StringHelperRules()
    {
        // The first argument is kept when it already qualifies; otherwise the code comes from the
        // second argument, trimmed and lower-cased, with other characters such as spaces and ü
        // turned into underscores and a leading digit replaced. For example, "1abc" becomes
        // "_abc", and an empty or null first argument also falls back.
        Assert.Equal("abc_1", StringHelper.GenerateMatchcode("abc_1", "ignored"));
        Assert.Equal("max_m_ller", StringHelper.GenerateMatchcode("Not valid", " Max Müller "));
        Assert.Equal("_abc", StringHelper.GenerateMatchcode("", "1abc"));
        Assert.Equal("max", StringHelper.GenerateMatchcode(null, "Max"));

        // The address is trimmed first and must have one at sign, a non-empty part before the
        // domain's dot, and no trailing dot.
        Assert.True(StringHelper.IsEMail(" a.b@c.de "));
        Assert.False(StringHelper.IsEMail("a@b"));
        Assert.False(StringHelper.IsEMail("a@b@c.de"));
        Assert.False(StringHelper.IsEMail("a@.de"));
        Assert.False(StringHelper.IsEMail("a@b.d."));

        // Surrounding spaces, a sign, thousands separators and a decimal point are accepted;
        // exponent notation and empty text are not.
        Assert.True(StringHelper.IsNumeric(" -1,234.5 "));
        Assert.False(StringHelper.IsNumeric("1e5"));
        Assert.False(StringHelper.IsNumeric(""));

        // Flags are letters: i ignores case, m lets ^ and $ match at each line, s lets a dot match
        // a newline, and x ignores whitespace in the pattern.
        Assert.True(StringHelper.RxTest("ABC", "^abc$", "i"));
        Assert.False(StringHelper.RxTest("ABC", "^abc$", ""));
        Assert.True(StringHelper.RxTest("a\nb", "^b$", "m"));
        Assert.True(StringHelper.RxTest("a\nb", "a.b", "s"));
        Assert.True(StringHelper.RxTest("ab", "a b", "x"));
        // With g every match is replaced; without it only the first is. The i case-insensitive
        // case is lower-cased only to ignore the untouched capital A.
        Assert.Equal("x-x-x", StringHelper.RxReplace("a-a-a", "a", "x", "g"));
        Assert.Equal("x-a-a", StringHelper.RxReplace("a-A-a", "a", "x", "i").ToLower());

        // Pads with zeros up to the length and never shortens a longer number.
        Assert.Equal("007", StringHelper.MakeNumLen(7, 3));
        Assert.Equal("1234", StringHelper.MakeNumLen(1234, 3));
        // SplitEx drops empty items, and FormatMultiline turns both CRLF and a lone CR into <br>.
        Assert.Equal(new[] { "a", "b" }, StringHelper.SplitEx(";a;;b;", ';'));
        Assert.Equal("a<br>b<br>c", StringHelper.FormatMultiline("a\r\nb\rc"));
    }

    /// <summary>
    /// A null settings argument leaves out the settings node; otherwise the fixed part sets name n,
    /// active, and a refresh interval of 2, and fileSettings always lists .TXT as a text extension.
    /// </summary>
    static Config Load(string settings, string files = "sourceFolder=\"src\" destinationFolder=\"dst\"", string more = "")
    {
        var doc = new XmlDocument();
        doc.LoadXml("<configuration>" + (settings == null ? "" : "<settings active=\"true\" name=\"n\" forceUpload=\"false\" refresh_interval=\"2\" " + settings + " />")
            + "<fileSettings recurseFolders=\"true\" " + files + "><oftexts><item value=\".TXT\" /></oftexts></fileSettings>" + more + "</configuration>");
        return new Config(doc.DocumentElement);
    }

    [Fact]
    public void ConfigChecksTheJobFile()
    {
        Config ok = Load("dbType=\"ACCESS\" connectionString=\"Data Source=x.db\" transferMode=\"Windows\"");
        // For Access the Jet OLE DB provider is prefixed to the connection string, and a
        // refresh_interval of 2 becomes 2000.
        Assert.Equal("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=x.db", ok.connectionString);
        Assert.Equal(2000, ok.RefreshInterval);
        using (var dir = new TempDir())
        {
            // Extensions match regardless of case, and a file that does not exist is not counted
            // as a text file.
            Assert.True(ok.IsOfTextFile(dir.Write("a.txt", "")));
            Assert.False(ok.IsOfTextFile(dir.Write("a.dat", "")));
            Assert.False(ok.IsOfTextFile(dir["missing.txt"]));
        }

        Assert.Equal("Configuration file is incorrect (missing nodes).", Assert.Throws<Exception>(() => Load(null)).Message);
        Assert.Equal("Database is not specified.", Assert.Throws<Exception>(() => Load("transferMode=\"windows\"")).Message);
        Assert.Equal("Transfer mode option smb is not supported.",
            Assert.Throws<NAnt.Core.BuildException>(() => Load("dbType=\"access\" transferMode=\"smb\"")).Message);
        // FTP transfer combined with incremental backup is refused.
        Assert.Contains("combination not supported", Assert.Throws<NAnt.Core.BuildException>(() => Load("dbType=\"access\" transferMode=\"ftp\" incrementalBackup=\"true\"",
            more: "<ftpSettings server=\"h\" folder=\"/\" username=\"u\" password=\"p\" />")).Message);
        // An incremental backup to a windows folder fails when no destination folder is given.
        Assert.StartsWith("Local (LAN) destination folder is not specified", Assert.Throws<Exception>(() => Load("dbType=\"access\" transferMode=\"windows\" incrementalBackup=\"true\"",
            "sourceFolder=\"src\"")).Message);

        Config ftp = Load("dbType=\"access\" transferMode=\"ftp\"", more: "<ftpSettings server=\"h\" folder=\"/site\" username=\"u\" password=\"p\" />");
        // Without explicit values, FTP settings use port 21 and base folder /.
        Assert.Equal(21, ftp.FtpPort);
        Assert.Equal("/", ftp.FtpBaseFolder);

        // With versionDate set to ask, the destination still gets a version appended in
        // parentheses ending in GMT, and an unparseable date is not used as the version.
        Config ask = Load("dbType=\"access\" transferMode=\"windows\" incrementalBackup=\"true\"", "sourceFolder=\"src\" destinationFolder=\"/bak/dst\" versionDate=\"ask\"");
        Assert.Matches(@"^/bak/dst \(.+ GMT\)$", ask.DestinationFolder);
        Config bad = Load("dbType=\"access\" transferMode=\"windows\" incrementalBackup=\"true\"", "sourceFolder=\"src\" destinationFolder=\"dst\" versionDate=\"not a date\"");
        Assert.NotEqual("not a date", bad.Version);

        // Loading a job file leaves the console open for the job's output.
        System.IO.TextWriter console = Console.Out;
        var output = new System.IO.StringWriter();
        using (var dir = new TempDir())
        {
            // Console output is captured and restored in finally, so the line written after
            // loading has to reach the capture.
            Console.SetOut(output);
            try
            {
                var job = new Configs(dir.Write("job.syncjob", "<configurations><configuration><settings active=\"true\" name=\"n\" forceUpload=\"false\" dbType=\"access\" "
                    + "refresh_interval=\"1\" transferMode=\"windows\" /><fileSettings recurseFolders=\"true\" sourceFolder=\"src\" destinationFolder=\"dst\" /></configuration></configurations>"));
                Console.WriteLine("after " + job.Items.Length);
            }
            finally
            {
                Console.SetOut(console);
            }
        }
        Assert.Contains("after 1", output.ToString());
    }
}
