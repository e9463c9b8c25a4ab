/*
 * Shared setup: the real App on Avalonia's headless platform, an isolated home for settings,
 * trash and xdg-open records, and helpers that pump the UI thread until a condition holds.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Platzhirsch.Tests;
using Platzhirsch.Win;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Platzhirsch.Tests;

public static class TestApp
{
    public static readonly string Home = Directory.CreateTempSubdirectory("pz-home-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        // No run reaches the real feed; the stand-in is started by the tests that need it.
        Environment.SetEnvironmentVariable("PLATZHIRSCH_UPDATE_FEED", "http://127.0.0.1:9/appcast.xml");
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", Path.Combine(Home, "xdg-open.log"));
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    public static void WaitUntil(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    /// <summary>A folder tree: a/big.bin (3000), a/b/mid.bin (500), small.txt (10).</summary>
    public static string Tree()
    {
        var root = Directory.CreateTempSubdirectory("pz-tree-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "a", "b"));
        File.WriteAllBytes(Path.Combine(root, "a", "big.bin"), new byte[3000]);
        File.WriteAllBytes(Path.Combine(root, "a", "b", "mid.bin"), new byte[500]);
        File.WriteAllBytes(Path.Combine(root, "small.txt"), new byte[10]);
        return root;
    }

    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
