/*
 * Tests drive the built OpenIE.exe end to end: each writes URLstring.txt, runs the program, then
 * checks standard output and the registry values left on disk. xUnit makes a new instance, and so
 * a new temp folder, for each test, and Dispose deletes it. Run produces the output, Value reads
 * results back, and Seed plants values before a run to show they are kept.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

namespace OpenIE.Tests;

// Each test runs the built OpenIE.exe with mono, as a user would, in a temp folder that is also its HOME,
// so that Mono's registry under $HOME/.mono/registry is the test's own.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Climbs four levels from the test output folder to the repository root, which holds src and
    /// stubs.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    const string Zone = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\msappproxy.net\myapp-contoso";
    const string Zones = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\2";

    readonly string home = Directory.CreateTempSubdirectory("openie-").FullName;

    public void Dispose() => Directory.Delete(home, true);

    string Run(string? urlFile)
    {
        if (urlFile != null)
            File.WriteAllText(Path.Combine(home, "URLstring.txt"), urlFile);
        var start = new ProcessStartInfo("mono", Path.Combine(Repo, "src/bin/Debug/net48/OpenIE.exe"))
        {
            WorkingDirectory = home,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["HOME"] = home;
        // Putting stubs first on PATH makes programs found there win over system ones.
        start.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        using var process = Process.Start(start)!;
        // Closing stdin at once means any read of console input by the program sees end of stream
        // instead of waiting.
        process.StandardInput.Close();
        // Reading all output before WaitForExit keeps a full pipe from blocking the child; the
        // wait then fails the test after 60 seconds.
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    /// <summary>
    /// Mono keeps each key as a lowercased folder path, for example Zones becoming
    /// software/microsoft/.../zones/2/values.xml.
    /// </summary>
    string ValuesFile(string key) =>
        Path.Combine(home, ".mono/registry/CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");

    /// <summary>
    /// Returns null when the key's file or the named value is absent.
    /// </summary>
    string? Value(string key, string name) =>
        File.Exists(ValuesFile(key))
            ? XDocument.Load(ValuesFile(key)).Root!.Elements("value").FirstOrDefault(v => (string?)v.Attribute("name") == name)?.Value
            : null;

    /// <summary>
    /// Overwrites the key's whole values.xml with this single int value.
    /// </summary>
    void Seed(string key, string name, int value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ValuesFile(key))!);
        File.WriteAllText(ValuesFile(key), $"<values>\n<value name=\"{name}\"\ntype=\"int\">{value}</value>\n</values>\n");
    }

    [Theory]
    [InlineData("myapp-contoso.msappproxy.net/", "https://myapp-contoso.msappproxy.net/")]
    [InlineData("http://myapp-contoso.msappproxy.net/", "http://myapp-contoso.msappproxy.net/")]
    public void OpensTheAddressInInternetExplorer(string line, string opened)
    {
        Assert.Contains($"IExplore.exe opened: {opened}\n", Run(line + "\n"));
    }

    [Fact]
    public void TrustsTheSite()
    {
        Run("https://myapp-contoso.msappproxy.net/app\n");
        Assert.Equal("1", Value(Zone, "https"));
    }

    [Fact]
    public void AppliesAndPrintsTheListedSettings()
    {
        // The blank line between settings is expected to be skipped, since the output shows the
        // two settings on adjacent lines.
        string output = Run($"myapp-contoso.msappproxy.net/\n{Zones},1200,0\n\n{Zones},2500,3\n");
        Assert.Contains($"{Zones},1200,0\n{Zones},2500,3\n", output);
        Assert.Equal("0", Value(Zones, "1200"));
        Assert.Equal("3", Value(Zones, "2500"));
    }

    [Fact]
    public void KeepsValuesAlreadyThere()
    {
        Seed(Zone, "https", 2);
        Seed(Zones, "1200", 3);
        Run($"myapp-contoso.msappproxy.net/\n{Zones},1200,0\n");
        Assert.Equal("2", Value(Zone, "https"));
        Assert.Equal("3", Value(Zones, "1200"));
    }

    [Theory]
    [InlineData(null, "Input file URstring.txt is missing.")]
    [InlineData("\nSoftware\\OpenIE,a,1\n", "The URL address is missing from the input file URLstring.txt.")]
    [InlineData("", "File Input error, fix and try again.")]
    public void GuidesTheUserAndChangesNothing(string? urlFile, string message)
    {
        string output = Run(urlFile);
        Assert.StartsWith(message + "\n", output);
        Assert.DoesNotContain("IExplore.exe", output);
        // No .mono folder means nothing at all was written to the registry.
        Assert.False(Directory.Exists(Path.Combine(home, ".mono")));
    }
}
