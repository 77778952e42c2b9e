using System.Diagnostics;
using Xunit;

namespace Uninstallers.Tests;

/// <summary>
/// Runs each uninstaller's real exe under Mono, with the registry kept in a temporary folder
/// (MONO_REGISTRY_PATH) and a copy of /bin/sleep standing for the running failover client.
/// </summary>
public sealed class UninstallerTests : IDisposable
{
    private const string ProductName = "WIN-911 Failover Utility";
    private readonly string _root = Directory.CreateTempSubdirectory("uninstaller-").FullName;

    public static TheoryData<string, string, string> Programs => new()
    {
        { "Failover_62490_2024R2SP1", "{7DAFBEC1-219F-43B7-998A-41E137EA9124}", "6.24.9.0" },
        { "Failover_623221_2024", "{C1D39641-FF10-49BB-8DE3-60221D424EE0}", "6.23.22.1" },
        { "FO62430", "{65CDF615-C8F6-4EE8-B7B3-8C9BCE57C5DE}", "6.24.3.0" },
        { "FO62591", "{670A9AB3-4810-4686-A13E-D4F2E0C9375F}", "6.25.9.1" },
    };

    [Theory]
    [MemberData(nameof(Programs))]
    public void Installed_KillsTheClientAndRemovesTheProduct(string exe, string productCode, string version)
    {
        var entry = Register(productCode, ProductName, version);
        using var client = StartClient();

        var elapsed = Run(exe);

        Assert.True(client.WaitForExit(5000), "the running client was not killed");
        Assert.False(Directory.Exists(entry), "the uninstall entry is still there");
        Assert.True(elapsed < TimeSpan.FromSeconds(15), $"took {elapsed}");
    }

    [Theory]
    [MemberData(nameof(Programs))]
    public void OtherVersionRegistered_TouchesNothing(string exe, string productCode, string version)
    {
        var entry = Register(productCode, ProductName, version + "9");
        using var client = StartClient();

        var elapsed = Run(exe);

        Assert.False(client.HasExited, "the client was killed");
        Assert.True(Directory.Exists(entry), "the uninstall entry was removed");
        Assert.True(elapsed < TimeSpan.FromSeconds(10), $"took {elapsed}");
        client.Kill();
    }

    [Fact]
    public void VersionRegisteredWithoutTheProduct_GivesUpAfterTheWait()
    {
        var entry = Register("{C1D39641-FF10-49BB-8DE3-60221D424EE0}", "Another product", "6.23.22.1");

        var elapsed = Run("Failover_623221_2024");

        Assert.True(Directory.Exists(entry));
        Assert.InRange(elapsed.TotalSeconds, 25, 40);
    }

    /// <summary>Writes an uninstall entry as Mono's file registry keeps it.</summary>
    private string Register(string productCode, string displayName, string version)
    {
        var key = Path.Combine(_root, "registry", "LocalMachine", "software", "wow6432node", "microsoft",
            "windows", "currentversion", "uninstall", productCode.ToLowerInvariant());
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "values.xml"),
            $"<values>\n<value name=\"DisplayName\" type=\"string\">{displayName}</value>\n" +
            $"<value name=\"DisplayVersion\" type=\"string\">{version}</value>\n</values>\n");
        return key;
    }

    private Process StartClient()
    {
        var path = Path.Combine(_root, "TorbeTix.Failover.WPF");
        File.Copy("/bin/sleep", path, true);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return Process.Start(path, "120");
    }

    private TimeSpan Run(string exe)
    {
        var info = new ProcessStartInfo("mono", Path.Combine(RepoRoot(), "src", exe, "bin", Configuration, "net48", exe + ".exe"));
        info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(_root, "registry");
        var watch = Stopwatch.StartNew();
        using var process = Process.Start(info)!;
        Assert.True(process.WaitForExit(60_000), "the uninstaller did not end");
        return watch.Elapsed;
    }

#if DEBUG
    private const string Configuration = "Debug";
#else
    private const string Configuration = "Release";
#endif

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "TorbeTix.sln")))
            dir = dir.Parent!;
        return dir.FullName;
    }

    public void Dispose() => Directory.Delete(_root, true);
}
