using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
internal static class Repairer
{
    internal static IReadOnlyList<FileRecord> Verify(string root, IProgress<ProgressInfo> progress, CancellationToken token) { throw new NotImplementedException(); }
    internal static bool ReconcileBuildMarker(string root) { throw new NotImplementedException(); }
    internal static void RepairFromArchive(Stream archive, string root, IReadOnlyList<FileRecord> damaged, string prefix, IProgress<ProgressInfo> progress, CancellationToken token) { throw new NotImplementedException(); }
}
