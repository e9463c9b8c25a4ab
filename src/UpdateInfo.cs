namespace Platzhirsch.Win;

/// <summary>Description of an available update: version, download address, size, signature and notes.</summary>
public sealed record UpdateInfo(string Version, string Url, long Length, string EdSignature, string Notes);
