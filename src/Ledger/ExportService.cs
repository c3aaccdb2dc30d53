using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Allocation;

namespace Ledger;

/// <summary>
/// Packs the files of a folder that match a pattern (and, when the option is on, the local
/// database) into a zip archive, and checks such an archive.
/// </summary>
public static class ExportService
{
    private const string OptionKey = "ExportIncludeDatabase";

    public class ExportResult
    {
        public byte[] Content { get; set; }
        public int FileCount { get; set; }
    }

    public static bool LoadOption() => SettingsStore.GetSetting(OptionKey, "", null) == "1";

    public static void SaveOption(bool includeDatabase) => SettingsStore.SetSetting(OptionKey, includeDatabase ? "1" : "0", null);

    /// <summary>Zips the files of <paramref name="source"/> matching <paramref name="filter"/> under the folder name <paramref name="target"/>.</summary>
    public static ExportResult Export(string source, string filter, string target) =>
        Export(source, filter, target, LoadOption() ? LocalDatabase.DatabasePath : null);

    internal static ExportResult Export(string source, string filter, string target, string extraFile)
    {
        var files = Directory.Exists(source) ? Directory.GetFiles(source, string.IsNullOrWhiteSpace(filter) ? "*" : filter).ToList() : new System.Collections.Generic.List<string>();
        if (File.Exists(source)) files.Add(source);
        if (!string.IsNullOrWhiteSpace(extraFile) && File.Exists(extraFile)) files.Add(extraFile);
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            foreach (string file in files.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                ZipArchiveEntry entry = archive.CreateEntry(Path.Combine(target ?? "", Path.GetFileName(file)).Replace('\\', '/'));
                using Stream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), output = entry.Open();
                input.CopyTo(output);
            }
        }
        return new ExportResult { Content = buffer.ToArray(), FileCount = files.Count };
    }

    /// <summary>Reads every entry of the archive back: true with a summary, or false with the reason.</summary>
    public static (bool, string) Verify(ExportResult result)
    {
        try
        {
            using var archive = new ZipArchive(new MemoryStream(result?.Content ?? new byte[0]), ZipArchiveMode.Read);
            long bytes = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                using Stream stream = entry.Open();
                bytes += stream.CopyToCount();
            }
            return archive.Entries.Count == 0
                ? (false, "The export holds no files.")
                : (true, $"{archive.Entries.Count} files, {ByteSizeFormatter.FormatBytes(bytes)} checked.");
        }
        catch (InvalidDataException ex)
        {
            return (false, "The export is damaged: " + ex.Message);
        }
    }

    private static long CopyToCount(this Stream stream)
    {
        var chunk = new byte[81920];
        long total = 0;
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0) total += read;
        return total;
    }
}
