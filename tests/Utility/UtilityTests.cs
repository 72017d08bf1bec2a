/*
 * Checks the shared utilities: distinguished name parsing, the evsatix URL check, shell and
 * process running, in-place shuffling, host lookup, the app version override and the filesystem
 * helpers. The shell tests use ";", ">&2" and printf, so they need a POSIX shell, and the process
 * tests run echo and sleep. The filesystem tests each work inside their own temporary root, which
 * is removed on dispose.
 */
using System.Net;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Utility;
using Shared.Utility.Url;
using Shared.Utility.Version;
using Xunit;

namespace Shared.Tests.Utility;

public class DistinguishedNameParsingTests
{
    [Fact]
    public void GetCnsKeepsEscapedCommasInsideOneValue()
    {
        // The escaped comma stays inside one value, with its backslash. "cn=lower" is not
        // returned, so only the upper-case CN key counts.
        var cns = DistinguishedNameParsing.GetCns(@"CN=Doe\, John,OU=Users,CN=Admins,cn=lower,DC=example");

        Assert.Equal(new[] { @"Doe\, John", "Admins" }, cns);
    }

    [Fact]
    public void ParseDistinguishedNameHandlesEmptyAndKeylessInput()
    {
        // Empty input gives no pairs, and text without "=" becomes one pair whose key is empty.
        Assert.Empty(DistinguishedNameParsing.ParseDistinguishedName(""));
        var pair = Assert.Single(DistinguishedNameParsing.ParseDistinguishedName("just text"));
        Assert.Equal(("", "just text"), (pair.Key, pair.Value));
    }
}

public class EvsatixUrlValidatorTests
{
    [Fact]
    public void AcceptsAPlainProfileUrl()
    {
        // Accepts an IP host, path characters "-", ".", "_", "~" and "=", and a query.
        Assert.True(EvsatixUrlValidator.IsSafeUrl("evsatix://profile/127.0.0.1/abc-1.2_3~x=y/?name=idp"));
    }

    /// <summary>
    /// Each row is refused: a saml callback, user info, a fragment, an encoded slash, "$", encoded
    /// quotes in the query, a control character, non-URL text and an empty string.
    /// </summary>
    [Theory]
    [InlineData("evsatix://saml/callback")]
    [InlineData("evsatix://user:pw@host/")]
    [InlineData("evsatix://host/path#fragment")]
    [InlineData("evsatix://host/a%2Fb/")]
    [InlineData("evsatix://host/bad$segment")]
    [InlineData("evsatix://host/?q=%22quoted%22")]
    [InlineData("evsatix://host/\u0007")]
    [InlineData("not a url")]
    [InlineData("")]
    public void RefusesUnsafeUrls(string url)
    {
        Assert.False(EvsatixUrlValidator.IsSafeUrl(url));
    }
}

public class ConsoleExecutorTests
{
    [Fact]
    public async Task ShellCommandReturnsItsOutputAndExitCode()
    {
        // Standard output and standard error are captured separately with their trailing newlines
        // trimmed, and the exit code is kept.
        var result = await ConsoleExecutor.ExecuteShellAsync("echo hello; echo oops >&2; exit 3");

        Assert.Equal(("hello", "oops", 3, false), (result.StandardOutput, result.StandardError, result.ExitCode, result.TimedOut));
        // The quoted "a b" reaches printf as one argument, and the trailing "|" is kept.
        Assert.Equal("a b|c|", (await ConsoleExecutor.ExecuteShellAsync("printf '%s|' \"a b\" c")).StandardOutput);
    }

    [Fact]
    public async Task CommandThatTimesOutIsKilledAndKeepsItsOutput()
    {
        // The 500 timeout ends the command long before the 20-second sleep finishes.
        var result = await ConsoleExecutor.ExecuteShellAsync("echo started; sleep 20", 500);

        Assert.True(result.TimedOut);
        // A killed process has no exit code, but the output it wrote before the kill is kept.
        // FullOutput adds a timeout marker.
        Assert.Null(result.ExitCode);
        Assert.Equal("started", result.StandardOutput);
        Assert.Contains("[Process timed out]", result.FullOutput);
    }
}

public class ProcessExecutionTests
{
    [Fact]
    public void RunProcessReturnsTheTrimmedOutput()
    {
        // "a b" is passed as the argument string, and echo's newline is trimmed.
        Assert.Equal("a b", ProcessExecution.RunProcessAndGetOutput("echo", "a b"));
    }

    [Fact]
    public void RunProcessReturnsNullWhenTheTimeoutPasses()
    {
        // When the 300 timeout passes, the result is null rather than partial output.
        Assert.Null(ProcessExecution.RunProcessAndGetOutput("sleep", "10", timeout: 300));
    }

    [Fact]
    public void OpeningAUrlWithAMissingBrowserIsAUserFacingError()
    {
        // A browser path that does not exist becomes an ErrorMessageException carrying the
        // ProcessFailedToStart text.
        var e = Assert.Throws<ErrorMessageException>(() => ProcessExecution.OpenUrl("/nonexistent/browser", "https://127.0.0.1/"));

        Assert.Equal(DisplayMessages.ProcessFailedToStart, e.ErrorMessage.Message);
    }
}

public class RandomizerTests
{
    [Fact]
    public void RandomizeKeepsEveryItem()
    {
        var items = Enumerable.Range(0, 50).ToArray();

        Randomizer.Randomize(items);

        // Sorting the shuffled array gives back 0 to 49, which shows only that no item was lost or
        // repeated.
        Assert.Equal(Enumerable.Range(0, 50), items.OrderBy(i => i));
    }
}

public class UrlLookupTests
{
    [Fact]
    public void AnIpHostIsKeptWithoutDns()
    {
        // An IP host is returned unchanged and reported as its only address.
        var uri = UrlLookup.Lookup(new Uri("https://127.0.0.1:8443/path?x=1"), out var ips);

        Assert.Equal("https://127.0.0.1:8443/path?x=1", uri.ToString());
        Assert.Equal(new[] { IPAddress.Loopback }, ips);
    }

    [Fact]
    public void AHostNameIsReplacedByItsFirstAddress()
    {
        var uri = UrlLookup.Lookup(new Uri("https://localhost:8443/"), out var ips);

        Assert.Contains(ips, IPAddress.IsLoopback);
        // Uri.Host puts brackets around IPv6 addresses, so they are trimmed before parsing.
        Assert.Equal(ips[0], IPAddress.Parse(uri.Host.Trim('[', ']')));
    }

    [Fact]
    public void AnUnknownHostGivesNull()
    {
        // Names under .invalid never resolve, so lookup gives null.
        Assert.Null(UrlLookup.Lookup(new Uri("https://no-such-host.invalid/")));
    }
}

public class ApplicationVersionTests
{
    private class FixedVersion : IAppVersionFetcher
    {
        public ApplicationVersion Version() => new("Client", "1.2.3");
    }

    [Fact]
    public void AConfiguredFetcherWinsOverTheEntryAssembly()
    {
        // Without a fetcher the version comes from the entry assembly, and its Name is not a full
        // assembly name.
        Assert.NotEqual("Client 1.2.3", ApplicationVersion.Current().ToString());
        Assert.DoesNotContain("Version=", ApplicationVersion.Current().Name);
        // VersionFetcher is static, so the finally block resets it for the other tests.
        ApplicationVersion.VersionFetcher = new FixedVersion();
        try
        {
            Assert.Equal("Client 1.2.3", ApplicationVersion.Current().ToString());
        }
        finally
        {
            ApplicationVersion.VersionFetcher = null;
        }
    }
}

public class FilesystemTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, which Dispose removes.
    /// </summary>
    private readonly string _root = Filesystem.CreateTempDirectory();

    public void Dispose() => Filesystem.RemoveFolder(_root);

    private string PathOf(params string[] parts) => Path.Combine(new[] { _root }.Concat(parts).ToArray());

    [Fact]
    public void CreateDirectoryReplacesAFileOfTheSameName()
    {
        // A file already at the path is deleted so that a directory can be created in its place.
        File.WriteAllText(PathOf("1.0.0.ABC"), "x");

        Filesystem.CreateDirectory(PathOf("1.0.0.ABC"));

        Assert.True(Directory.Exists(PathOf("1.0.0.ABC")));
    }

    [Fact]
    public void CopyFilesCopiesTheWholeTree()
    {
        Directory.CreateDirectory(PathOf("src", "sub"));
        File.WriteAllText(PathOf("src", "a.txt"), "a");
        File.WriteAllText(PathOf("src", "sub", "b.txt"), "b");

        // The copy includes subfolders.
        Filesystem.CopyFiles(PathOf("src"), PathOf("dst"));

        Assert.Equal("b", File.ReadAllText(PathOf("dst", "sub", "b.txt")));
        Assert.Equal("a", File.ReadAllText(PathOf("dst", "a.txt")));
    }

    [Fact]
    public void CopyAndVerifySizeFailsOnAWrongSizeOrAnExistingTarget()
    {
        File.WriteAllText(PathOf("setup.bin"), "12345");

        // A size of 4 against the 5-byte file fails, and 5 succeeds. Repeating the copy to copy2
        // fails because that target now exists.
        Assert.False(Filesystem.CopyAndVerifySize(PathOf("setup.bin"), PathOf("copy1"), 4));
        Assert.True(Filesystem.CopyAndVerifySize(PathOf("setup.bin"), PathOf("copy2"), 5));
        Assert.False(Filesystem.CopyAndVerifySize(PathOf("setup.bin"), PathOf("copy2"), 5));
    }

    [Fact]
    public void CopyAndVerifySizeRefusesATargetBehindALink()
    {
        File.WriteAllText(PathOf("setup.bin"), "12345");
        Directory.CreateDirectory(PathOf("real"));
        Directory.CreateSymbolicLink(PathOf("link"), PathOf("real"));

        // Copying through a symbolic link to a directory is refused, and nothing is written in the
        // real directory.
        Assert.False(Filesystem.CopyAndVerifySize(PathOf("setup.bin"), PathOf("link", "copy"), 5));
        Assert.False(File.Exists(PathOf("real", "copy")));
    }

    [Fact]
    public void GetMaxVersionInDirsIgnoresNamesThatAreNoVersion()
    {
        // The directories are never created. Versions compare by number, so 1.10.0 beats 1.9.9,
        // and "latest" is skipped.
        var dirs = new[] { "1.2.0", "1.10.0", "latest", "1.9.9" }.Select(name => new DirectoryInfo(PathOf(name)));

        Assert.Equal("1.10.0", Filesystem.GetMaxVersionInDirs(dirs).Name);
        // A list holding only names that are not versions gives null.
        Assert.Null(Filesystem.GetMaxVersionInDirs(new[] { new DirectoryInfo(PathOf("latest")) }));
    }

    [Fact]
    public void RemoveFolderDeletesNestedContent()
    {
        Directory.CreateDirectory(PathOf("logs", "old"));
        File.WriteAllText(PathOf("logs", "old", "a.log"), "a");

        Assert.True(Filesystem.RemoveFolder(PathOf("logs")));
        Assert.False(Directory.Exists(PathOf("logs")));
        // Removing the files of a folder that no longer exists returns false.
        Assert.False(Filesystem.RemoveFilesInFolder(PathOf("logs")));
    }

    [Fact]
    public void TempZipHoldsTheTopLevelFilesUnderTheirLabel()
    {
        Directory.CreateDirectory(PathOf("logs", "nested"));
        File.WriteAllText(PathOf("logs", "client.log"), "line");
        File.WriteAllText(PathOf("logs", "nested", "skip.log"), "x");
        File.WriteAllText(PathOf("extra.json"), "{}");

        // A directory adds only its top-level files under its label, a file goes under its own
        // label, and a missing path adds nothing.
        var zip = Filesystem.CreateTempZipFromPaths(new[] { (PathOf("logs"), "client"), (PathOf("extra.json"), "info"), (PathOf("missing"), "none") });
        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
            // Entries are sorted before comparing, so their order in the archive does not matter.
            Assert.Equal(new[] { "client/client.log", "info/extra.json" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
        }
        finally
        {
            // The zip is created outside the test root, so it is deleted here.
            File.Delete(zip);
        }
    }
}
