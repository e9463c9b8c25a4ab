/*
 * Self-update: reads an appcast-style RSS feed, downloads the newest release's zip, accepts it
 * only when its length and its Ed25519 signature match the public key built into the app, then
 * swaps the program files and restarts. Files that the zip replaces are renamed to *.old first,
 * because a running program cannot always overwrite itself; the next start removes them.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Platzhirsch.Win;

public static class Updater
{
    private const string FeedUrl = "https://updates.renbemex.de/platzhirsch/appcast.xml";
    /// <summary>Ed25519 key that every release zip must be signed with.</summary>
    private const string PublicKey = "9S4cvJ2TlVNVUx6cYL7udryQIg66EVtSfUkTOhVC4qg=";
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static string Feed => Environment.GetEnvironmentVariable("PLATZHIRSCH_UPDATE_FEED") is { Length: > 0 } url ? url : FeedUrl;

    /// <summary>The file's write time is the time of the last check.</summary>
    private static string LastCheckFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "Platzhirsch", "last-update-check");

    /// <summary>Removes the files that the last install renamed; never throws.</summary>
    public static void CleanupOldVersion()
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.old", SearchOption.AllDirectories))
            {
                try { File.Delete(file); }
                catch (Exception) { /* still locked: the next start tries again */ }
            }
        }
        catch (Exception) { /* an unreadable program folder is not worth a failed start */ }
    }

    public static bool IsAutoCheckDue =>
        !File.Exists(LastCheckFile) || DateTime.UtcNow - File.GetLastWriteTimeUtc(LastCheckFile) > TimeSpan.FromDays(1);

    /// <summary>The newest release above the installed version, or null; errors throw.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        var feed = XDocument.Parse(await Http.GetStringAsync(Feed));
        Directory.CreateDirectory(Path.GetDirectoryName(LastCheckFile)!);
        File.WriteAllText(LastCheckFile, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));

        var installed = Version.Parse(Ui.AppVersion);
        UpdateInfo? newest = null;
        Version? newestVersion = null;
        foreach (var item in feed.Descendants("item"))
        {
            var enclosure = item.Element("enclosure");
            var version = item.Element(Sparkle + "version")?.Value ?? enclosure?.Attribute(Sparkle + "version")?.Value;
            if (enclosure == null || version == null || !Version.TryParse(version, out var parsed) || parsed <= installed) continue;
            if (newestVersion != null && parsed <= newestVersion) continue;
            newestVersion = parsed;
            newest = new UpdateInfo(version,
                (string?)enclosure.Attribute("url") ?? "",
                long.Parse((string?)enclosure.Attribute("length") ?? "0", CultureInfo.InvariantCulture),
                (string?)enclosure.Attribute(Sparkle + "edSignature") ?? "",
                item.Element("description")?.Value.Trim() ?? "");
        }
        return newest;
    }

    /// <summary>
    /// Downloads the release zip to a temporary file and returns its path once length and
    /// signature match; otherwise the file is deleted and the exception says why.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double> progress)
    {
        var path = Path.Combine(Path.GetTempPath(), $"Platzhirsch-{info.Version}.zip");
        // The signature is fed while the bytes arrive, so the file is not read back afterwards.
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(PublicKey), 0));
        long done = 0;
        using (var response = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? info.Length;
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                verifier.BlockUpdate(buffer, 0, read);
                done += read;
                if (total > 0) progress.Report(Math.Min(1, (double)done / total));
            }
        }

        if (done != info.Length)
        {
            File.Delete(path);
            throw new InvalidDataException($"Das Update ist unvollständig ({done} statt {info.Length} Bytes). Es wurde nichts installiert.");
        }
        if (!SignatureValid(verifier, info.EdSignature))
        {
            File.Delete(path);
            throw new InvalidDataException("Die Signatur des Updates ist ungültig. Es wurde nichts installiert.");
        }
        return path;
    }

    private static bool SignatureValid(Ed25519Signer verifier, string signature)
    {
        try { return verifier.VerifySignature(Convert.FromBase64String(signature)); }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Renames each file that the zip replaces to *.old, extracts the zip into the program folder,
    /// starts the new executable and shuts the app down. Without write access the first rename
    /// throws UnauthorizedAccessException, before anything has changed.
    /// </summary>
    public static void InstallAndRestart(string zip)
    {
        var folder = AppContext.BaseDirectory;
        using (var archive = ZipFile.OpenRead(zip))
        {
            foreach (var entry in archive.Entries)
            {
                if (entry.Name.Length == 0) continue;
                var target = Path.Combine(folder, entry.FullName);
                if (File.Exists(target)) File.Move(target, target + ".old", true);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target);
            }
        }
        File.Delete(zip);

        Process.Start(Path.Combine(folder, OperatingSystem.IsWindows() ? "Platzhirsch.exe" : "Platzhirsch"));
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
