using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Allocation;
using App.Strings;
using Ledger;

namespace App.Accounting
{
    public static class AutoSyncScheduler
    {
        private const string AutoSyncKey = "Cloud.AutoSync";
        private const string ChangesMinutesKey = "Cloud.ChangesMinutes";
        private const string LastRunKey = "Cloud.LastRun";
        private const int DefaultChangesMinutes = 10, ArticlesIntervalMinutes = 60, MetadataIntervalHours = 24, MinChangesMinutes = 2;
        //control
        private static System.Threading.Timer? timer;
        private static readonly object scanLock = new();
        private static bool scanning;
        private static DateTime lastChangesRun = DateTime.MinValue;
        private static DateTime lastArticlesRun = DateTime.MinValue;
        private static DateTime lastMetadataSave = DateTime.MinValue;
        //status
        public static string LastStatus { get; private set; } = StringTable.IdleStatus();

        public static DateTime LastRun { get; private set; } = DateTime.MinValue;
        public static string? CurrentTask { get; private set; }

        public static event Action? StatusChanged;
        private static void ReportProgress(string? task)
        {
            CurrentTask = task;
            try { StatusChanged?.Invoke(); } catch (Exception ex) { ServiceGateway.LogError(StringTable.StatusHandlerError(), ex);	/* 不可能影響自動同步執行緒*/ } }
        public static string LoadStatus
        {
            get
            {
                string saved = LocalDatabase.ReadValue(StringTable.LastStatusKey());
                return !string.IsNullOrWhiteSpace(saved)?saved:LastStatus;
            }
        }

        private static void SaveStatus(string status)
        {
            LastStatus = status;
            try { LocalDatabase.SaveValue(StringTable.LastStatusKey(), status); } catch { }
        }
        public static bool Enabled
        {
            get => string.Equals(LocalDatabase.ReadValue(StringTable.AutoSyncSetting()), StringTable.FlagOn(), StringComparison.Ordinal);
            set
            {
               LocalDatabase.SaveValue(StringTable.AutoSyncSetting(), value ? StringTable.FlagOn() : StringTable.FlagOff());
               Restart();
            }
        }

        public static int ChangesMinutes
        {
            get => ReadMinutes(StringTable.ChangesMinutesSetting(), DefaultChangesMinutes);
            set
            {
            	LocalDatabase.SaveValue(StringTable.ChangesMinutesSetting(), ClampMinutes(value).ToString(CultureInfo.InvariantCulture));
            	Restart();
            }
        }
        private static int ClampMinutes(int minutes)
            => minutes<MinChangesMinutes?MinChangesMinutes:minutes>1440?1440:minutes;
        private static int ReadMinutes(string key, int fallback)
        {
            return !int.TryParse(LocalDatabase.ReadValue(key), NumberStyles.None, CultureInfo.InvariantCulture, out int minutes) ? fallback : ClampMinutes(minutes);
        }
        public static void Start()
        {
            Stop();
            if (!Enabled) { LastStatus = StringTable.AutoSyncDisabledStatus();return; }
            timer = new System.Threading.Timer(_ => RunScan(), null, TimeSpan.FromSeconds(45), TimeSpan.FromMinutes(1));	
            LastStatus = $"{StringTable.AutoSyncStartedPrefix()}{ChangesMinutes}{StringTable.AutoSyncStartedSuffix()}";	
        }
        public static void Stop() { timer?.Dispose(); timer = null; }
        private static void Restart() { if (timer != null || Enabled) Start(); }
        public static bool TryBeginScan()
        {
            lock (scanLock) { if (scanning)return false; scanning = true; return true; }
        }

        public static void EndScan() { lock (scanLock) { scanning = false; } }

        private static void RunScan()
        {
            if (!Enabled)return;
            if (ServiceGateway.IsRecentlyBusy(TimeSpan.FromMinutes(2)))return;
            if (!TryBeginScan())return;
            try
            {
                var now = DateTime.UtcNow;
                var runChanges = (now - lastChangesRun).TotalMinutes >= ChangesMinutes;
                var runArticles = (now - lastArticlesRun).TotalMinutes >= ArticlesIntervalMinutes;
                if (!runChanges && !runArticles)return;
                if (string.IsNullOrWhiteSpace(SecureSettings.LoadQuaternaryValue())) { SaveStatus(StringTable.NoCloudKeyStatus()); return; }
                var license = LicenseService.CheckLicense();
                if (!license.HasAppSerial) { SaveStatus(StringTable.LicenseFailedStatus() + license.ErrorMessage); return; }
                var cloudItems = LoadCloudItems();
                if (cloudItems.Count==0) { SaveStatus(StringTable.NothingToSyncStatus()); return; }
                var companies = new List<string>();
                var companiesLoaded = false;
                try
                {
                    foreach (LedgerGroup company in CompanyImporter.LoadCachedItems()) if (!string.IsNullOrWhiteSpace(company.Name))companies.Add(company.Name);
                    companiesLoaded = true;
                }
                catch (Exception ex) { ServiceGateway.LogError(StringTable.CompanyListError(), ex); }
                if (companiesLoaded && companies.Count==0) { LastStatus = StringTable.NoCompaniesStatus();return; }
                var changedCount = 0;
                var articleCount = 0;
                var uploadCount = 0;
                var skippedCount = 0;
                var errors = new List<string>();
                string? uploadKey = SecureSettings.LoadTertiaryValue();
                if (!string.IsNullOrWhiteSpace(uploadKey))
                {
                    if ((now - lastMetadataSave).TotalHours >= MetadataIntervalHours && BlobClient.VerifyHash(uploadKey) && BlobClient.SaveMetadata(license.AppSerial, StringTable.DecodedString35(), uploadKey))
                        lastMetadataSave = now;
                }

                foreach (var name in cloudItems)
                    if (SyncStateStore.IsDirty(name))
                    {
                        if (companiesLoaded && !companies.Contains(name, StringComparer.OrdinalIgnoreCase))
                        {
                            skippedCount++;continue;
                        }
                        {
                            var needsUpload = false;
                            if (runChanges)
                            {
                                ReportProgress(StringTable.ScanningPrefix() + name + StringTable.ChangesSuffix());
                                var record = ArticleIndex.SyncArchive(name, false);
                                if (record.Status != StringTable.SuccessStatus())
                                {
                                    errors.Add(name + StringTable.CachedString583() + record.Remote); continue;
                                }

                                changedCount += record.Version;
                                if (record.Version > 0) needsUpload=true;
                                var watermark = ArticleIndex.GetSyncWatermark(name);
                                var revision = ArticleIndex.GetRevision(name);
                                var masters = ArticleIndex.RefreshMasters(name);
                                if (!string.IsNullOrWhiteSpace(masters.Item3)) errors.Add(name + StringTable.MastersErrorSeparator() + masters.Item3);
                                var revisionChanged = ArticleIndex.GetRevision(name) != revision;
                                if (revisionChanged) needsUpload = true;
                                var records = ArticleIndex.ImportRecords(name, null, null, revisionChanged ? -1L : watermark);
                                if (!string.IsNullOrWhiteSpace(records.Item3))
                                    errors.Add(name + StringTable.RecordsErrorSeparator() + records.Item3);
                                else
                                {
                                    if (records.Item1 > 0) needsUpload = true;
                                }

                                var entries = ArticleIndex.SyncEntries(name, watermark);
                                if (!string.IsNullOrWhiteSpace(entries.Item4))
                                    errors.Add(name + StringTable.EntriesErrorSeparator() + entries.Item4);
                                else
                                {
                                    if (entries.Item2 > 0) needsUpload = true;
                                }
                                if (string.IsNullOrWhiteSpace(masters.Item3) && string.IsNullOrWhiteSpace(records.Item3) && string.IsNullOrWhiteSpace(entries.Item4))
                                    ArticleIndex.SaveSyncWatermark(name, masters.Item1);
                            }
                            if (runArticles)
                            {
                                var (periodFrom, periodTo, periodPending) = RefreshPolicy.GetPeriodWindow(name);
                                ReportProgress(periodPending ? StringTable.RefreshingPrefix() + name + StringTable.PeriodRefreshSuffix() : StringTable.ScanningPrefix() + name + StringTable.ArticlesSuffix());
                                var batch = ArticleIndex.ImportArticles(name, periodFrom, periodTo);
                                if (batch.SourceName != StringTable.SuccessStatus())
                                {
                                    errors.Add(name + StringTable.ArticlesErrorSeparator() + batch.SourcePath);
                                }
                                else if (periodPending)
                                    RefreshPolicy.MarkSynced(name);
                                if (batch.SourceName == StringTable.SuccessStatus() && batch.Errors.Count > 0)
                                {
                                    articleCount += batch.Errors.Count;
                                    needsUpload=true;
                                }
                            }

                            if (needsUpload)
                            {
                                if (string.IsNullOrWhiteSpace(uploadKey))
                                    errors.Add(name + StringTable.NoUploadKeyMessage());
                                else
                                    try
                                    {
                                        ReportProgress(StringTable.UploadingPrefix() + name + StringTable.UploadingSuffix());
                                        var package = DatabasePackager.Build(name, null, default);
                                        var upload = BlobClient.UploadFile(new FileInfo(package.FilePath), package.Version, name, uploadKey!, null);
                                        if (upload.Conflict)
                                        {
                                            SyncStateStore.SetDirty(name, false);
                                            errors.Add(name + StringTable.ConflictSeparator() + (string.IsNullOrWhiteSpace(upload.ConflictDetail) ? StringTable.DecodedString35() : StringTable.ConflictDetailPrefix() + upload.ConflictDetail) + StringTable.ConflictSuffix());
                                        }
                                        else if (upload.Succeeded) uploadCount++;
                                        else errors.Add(name + StringTable.UploadErrorSeparator() + upload.Message);
                                    }
                                    catch (Exception ex) { errors.Add(name + StringTable.UploadErrorSeparator() + ex.Message); ServiceGateway.LogError(StringTable.UploadError(), ex); }
                            }
                        }
                    }

                if (runChanges) lastChangesRun = now;
                if (runArticles) lastArticlesRun = now;
                LastRun = now;
                var changesPart = $"{changedCount}{StringTable.ChangesCountSuffix()}";
                var articlesPart = !runArticles ? StringTable.DecodedString35() : $"{StringTable.CachedString433()}{articleCount}{StringTable.ArticlesCountSuffix()}";
                var uploadsPart = $"{StringTable.CachedString433()}{uploadCount}{StringTable.UploadsCountSuffix()}";
                var skippedPart = skippedCount > 0 ? $"{StringTable.CachedString433()}{skippedCount}{StringTable.SkippedCountSuffix()}" : StringTable.DecodedString35();
                var summary = changesPart + articlesPart + uploadsPart + skippedPart;
                var time = DateTime.Now.ToString(StringTable.StatusTimeFormat());
                SaveStatus(errors.Count <= 0 ? $"{time}{StringTable.StatusSummaryPrefix()}{summary}{StringTable.CachedString362()}" : $"{time}{StringTable.StatusSummaryPrefix()}{summary}{StringTable.StatusErrorsPrefix()}" + string.Join(StringTable.CachedString424(), errors));
            }
            catch (Exception ex) { SaveStatus(StringTable.ScanFailedPrefix() + ex.Message); ServiceGateway.LogError(StringTable.ScanError(), ex); }
            finally { if (CurrentTask != null) ReportProgress(null); EndScan(); }
        }
        private static List<string> LoadCloudItems()
        {
            var names = new List<string>();
            try
            {
                using var connection = LocalDatabase.OpenConnection();
                using var command= connection.CreateCommand();
                command.CommandText = StringTable.CloudItemsQuery();
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (!reader.IsDBNull(0))
                        names.Add(reader.GetString(0));
                }
            }
            catch (Exception ex) { ServiceGateway.LogError(StringTable.CloudItemsError(), ex); }
            return names;
        }
    }
}
