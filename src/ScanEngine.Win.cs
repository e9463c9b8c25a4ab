/*
 * Records for a finished scan's outcome and its running progress counters.
 */
using System;

namespace Platzhirsch.Win;

public sealed record ScanResult(FileNode Root, int UnreadableCount, TimeSpan Duration);

public readonly record struct ScanProgress(int Files, long Bytes, string CurrentPath);
