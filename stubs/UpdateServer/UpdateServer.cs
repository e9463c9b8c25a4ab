/*
 * STAND-IN for the Platzhirsch update server, for runs and tests on this machine only. It zips a
 * folder (a build made with a higher <Version>), signs the zip with the Ed25519 private key in
 * update-key.txt (the pair of the public key built into the app; the private key lives only
 * here) and serves an appcast feed with that one release plus the zip on 127.0.0.1.
 * With --bad-signature the feed carries a signature that does not match the zip.
 *
 *   dotnet run --project stubs/UpdateServer -- <folder> <version> [--port 8765] [--bad-signature]
 */
using System.IO.Compression;
using System.Net;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Platzhirsch.Stubs;

public sealed class UpdateServer : IDisposable
{
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
    private readonly HttpListener _listener = new();
    private readonly byte[] _zip;
    private readonly string _feed;

    public string FeedUrl { get; }

    public UpdateServer(string folder, string version, int port, bool badSignature, string notes = "Neue Funktionen und Fehlerbehebungen.")
    {
        var zipPath = Path.Combine(Path.GetTempPath(), $"update-server-{Guid.NewGuid():N}.zip");
        ZipFile.CreateFromDirectory(folder, zipPath);
        _zip = File.ReadAllBytes(zipPath);
        File.Delete(zipPath);

        var signed = badSignature ? [.. _zip, 0] : _zip;
        var prefix = $"http://127.0.0.1:{port}/";
        FeedUrl = prefix + "appcast.xml";
        _feed = new XDocument(new XElement("rss", new XAttribute("version", "2.0"), new XAttribute(XNamespace.Xmlns + "sparkle", Sparkle),
            new XElement("channel", new XElement("title", "Platzhirsch"),
                new XElement("item", new XElement("title", $"Version {version}"),
                    new XElement(Sparkle + "version", version),
                    new XElement("description", notes),
                    new XElement("enclosure", new XAttribute("url", $"{prefix}Platzhirsch-{version}.zip"),
                        new XAttribute("length", _zip.Length), new XAttribute("type", "application/zip"),
                        new XAttribute(Sparkle + "edSignature", Sign(signed))))))).ToString();

        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private static string Sign(byte[] data)
    {
        using var stream = typeof(UpdateServer).Assembly.GetManifestResourceStream("update-key.txt")!;
        var key = Convert.FromBase64String(new StreamReader(stream).ReadToEnd().Trim());
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(key, 0));
        signer.BlockUpdate(data, 0, data.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var path = context.Request.Url!.AbsolutePath;
            var body = path.EndsWith(".xml") ? System.Text.Encoding.UTF8.GetBytes(_feed) : path.EndsWith(".zip") ? _zip : null;
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: UpdateServer <folder> <version> [--port 8765] [--bad-signature]");
            Environment.Exit(2);
        }
        var portIndex = Array.IndexOf(args, "--port");
        var port = portIndex >= 0 ? int.Parse(args[portIndex + 1]) : 8765;
        using var server = new UpdateServer(args[0], args[1], port, args.Contains("--bad-signature"));
        Console.WriteLine($"PLATZHIRSCH_UPDATE_FEED={server.FeedUrl}");
        Thread.Sleep(Timeout.Infinite);
    }
}
