/*
 * Stand-in for the cloud store that keeps each installation's company packages (outside code,
 * not available here). It does the same work in a folder on this machine: one folder per
 * installation serial under %LocalAppData%/BlobStorage (or the folder named by the environment
 * variable BLOB_STORAGE_ROOT), holding the uploaded packages, who uploaded them, the change
 * notifications and the metadata. Only the members that the program calls.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace App.Accounting
{
    public static class BlobClient
    {
        public sealed class DeleteResult
        {
            public bool Succeeded { get; set; }
            public string Message { get; set; } = string.Empty;
        }

        public sealed class UploadResult
        {
            public bool Succeeded { get; set; }
            public bool Conflict { get; set; }
            public string ConflictDetail { get; set; } = string.Empty;
            public string Message { get; set; } = string.Empty;
        }

        private static string Root =>
            Environment.GetEnvironmentVariable("BLOB_STORAGE_ROOT") is string root && root.Length > 0
                ? root
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BlobStorage");

        private static string Container(string serial) => Path.Combine(Root, SafeName(serial));

        private static string SafeName(string name)
        {
            var text = new StringBuilder();
            foreach (char c in (name ?? string.Empty).Trim())
                text.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            return text.Length == 0 ? "_" : text.ToString();
        }

        private static string Hash(string key)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? string.Empty))).Replace("-", string.Empty);
        }

        /// <summary>Records that the company's data changed since its last upload.</summary>
        public static void SendNotification(string serial, string name)
        {
            Directory.CreateDirectory(Container(serial));
            File.AppendAllText(Path.Combine(Container(serial), "notifications.log"), DateTime.UtcNow.ToString("o") + "\t" + name + Environment.NewLine);
        }

        /// <summary>Removes the company's stored package; nothing stored counts as removed.</summary>
        public static DeleteResult DeleteFile(string serial, string name)
        {
            try
            {
                string package = Path.Combine(Container(serial), SafeName(name) + ".package");
                File.Delete(package);
                File.Delete(package + ".owner");
                return new DeleteResult { Succeeded = true };
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new DeleteResult { Message = ex.Message };
            }
        }

        /// <summary>True for an upload key the store accepts: non-blank, without spaces or control characters.</summary>
        public static bool VerifyHash(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            foreach (char c in key.Trim())
                if (char.IsWhiteSpace(c) || char.IsControl(c)) return false;
            return true;
        }

        /// <summary>Stores the installation's metadata and the hash of its upload key.</summary>
        public static bool SaveMetadata(string serial, string metadata, string key)
        {
            try
            {
                Directory.CreateDirectory(Container(serial));
                File.WriteAllText(Path.Combine(Container(serial), "metadata.txt"),
                    "saved=" + DateTime.UtcNow.ToString("o") + Environment.NewLine + "key=" + Hash(key) + Environment.NewLine + metadata);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Stores the package under the serial it was built for (version) and the company name. A package
        /// of that company that another upload key stored stays, and the upload is a conflict.
        /// </summary>
        public static UploadResult UploadFile(FileInfo file, string version, string name, string key, Action<long> progress)
        {
            if (file == null || !file.Exists) return new UploadResult { Message = "The package file does not exist." };
            if (!VerifyHash(key)) return new UploadResult { Message = "The upload key is not valid." };
            try
            {
                string package = Path.Combine(Container(version), SafeName(name) + ".package"), owner = package + ".owner";
                if (File.Exists(owner))
                {
                    string[] stored = File.ReadAllText(owner).Split('\t');
                    if (stored[0] != Hash(key))
                        return new UploadResult { Conflict = true, ConflictDetail = stored.Length > 1 ? stored[1] : string.Empty };
                }
                Directory.CreateDirectory(Container(version));
                file.CopyTo(package, true);
                File.WriteAllText(owner, Hash(key) + "\t" + DateTime.UtcNow.ToString("o"));
                progress?.Invoke(file.Length);
                return new UploadResult { Succeeded = true };
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new UploadResult { Message = ex.Message };
            }
        }
    }
}
