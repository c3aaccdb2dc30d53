/*
 * A log of one import run: each batch's rows, reply counts or error, reply and request, saved
 * as a text file in the program's log folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using WebHost;

namespace Reporting2
{
    public sealed class ImportLog
    {
        private readonly string tag;
        private readonly StringBuilder text = new StringBuilder();
        private string savedPath;

        public ImportLog(string tag)
        {
            this.tag = tag ?? string.Empty;
        }

        internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), typeof(ImportLog).Assembly.GetName().Name, "ImportLogs");

        public void Record(int batch, int first, int last, int created, int altered, int errors, int exceptions, string note, string response, string request)
        {
            text.AppendLine($"Batch {batch}: rows {first}-{last}, created {created}, altered {altered}, errors {errors}, exceptions {exceptions}{(string.IsNullOrEmpty(note) ? string.Empty : ", " + note)}");
            AppendExchange(response, request);
        }

        public void A(int batch, int first, int last, int created, int altered, int errors, int exceptions, string note, string response, string request)
            => Record(batch, first, last, created, altered, errors, exceptions, note, response, request);

        public void A(int batch, int first, int last, string error, string response, string request)
        {
            text.AppendLine($"Batch {batch}: rows {first}-{last} failed: {error}");
            AppendExchange(response, request);
        }

        private void AppendExchange(string response, string request)
        {
            text.AppendLine("Request:").AppendLine(request ?? string.Empty);
            text.AppendLine("Reply:").AppendLine(response ?? string.Empty).AppendLine();
        }

        // Writes the log; a failure to write is logged and the run goes on.
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string safeTag = string.Concat(tag.Split(Path.GetInvalidFileNameChars()));
                savedPath = Path.Combine(Folder, (safeTag.Length > 0 ? safeTag + "-" : string.Empty) + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".log");
                File.WriteAllText(savedPath, text.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                PageFetcher.LogError("Saving an import log failed", ex);
            }
        }

        public void D() => Save();

        // Remembers the saved log as the company's latest one under the label.
        public void A(string company, string label)
        {
            if (savedPath != null) SqliteStore.SetValue("import_log." + label + "." + company, savedPath);
        }
    }
}
