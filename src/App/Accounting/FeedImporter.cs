using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using App.Strings;
using Ledger;
using Microsoft.Data.Sqlite;

namespace App.Accounting;

public static class FeedImporter
{
    // ============================================================
    // 설정 상수
    // ============================================================

    public const int ProgressStepCount = 3;

    // ============================================================
    // 스냅샷 API
    // ============================================================

    public static List<LedgerEntry> ImportFeed(
        string claimId,
        IProgress<ProgressDialog.ProgressReport>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(claimId))
        {
            throw new ArgumentException(StringTable.MissingIdMessage());
        }

        var items = new List<LedgerEntry>();

        try
        {
            if (progress != null)
            {
                progress.Report(new ProgressDialog.ProgressReport
                {
                    Completed = 1, Total = 3,
                    StatusText = StringTable.StepLoadStatus(), DetailText = StringTable.StepLoadDetail()
                });
            }
            cancellationToken.ThrowIfCancellationRequested();

            var matchXmlDoc = LoadXmlOrThrow(BuildPath(claimId), StringTable.MatchFeedName());
            cancellationToken.ThrowIfCancellationRequested();

            var masterXmlDoc = LoadXmlOrThrow(BuildDinoPath(claimId), StringTable.MasterFeedName());
            cancellationToken.ThrowIfCancellationRequested();

            var snapshotByAaNo = LoadAaMeoyongSnapshot(claimId);

            if (progress != null)
            {
                progress.Report(new ProgressDialog.ProgressReport
                {
                    Completed = 2, Total = 3,
                    StatusText = StringTable.StepBuildStatus(), DetailText = StringTable.StepBuildDetail()
                });
            }
            cancellationToken.ThrowIfCancellationRequested();

            items = BuildItems(matchXmlDoc, masterXmlDoc, snapshotByAaNo);

            if (progress != null)
            {
                progress.Report(new ProgressDialog.ProgressReport
                {
                    Completed = 3, Total = 3,
                    StatusText = StringTable.SavedCountPrefix() + items.Count + StringTable.SavedCountSuffix()
                });
            }
            cancellationToken.ThrowIfCancellationRequested();

            SaveSnapshot(claimId, items);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            ServiceGateway.LogError(StringTable.ImportFailedMessage(), ex);
            throw;
        }

        return items;
    }

    // ============================================================
    // 데이터 로드
    // ============================================================

    private static string BuildPath(string claimId, string tagName, string fileSuffix)
    {
        return $"{StringTable.FeedPathPrefix()}{tagName}{StringTable.FeedPathSeparator()}{TextHelper.EncodePlaceholders(claimId)}{StringTable.FeedPathMiddle()}{fileSuffix}{StringTable.FeedPathSuffix()}";
    }

    private static string BuildPath(string claimId)
    {
        return BuildPath(claimId, StringTable.MatchFeedTag(), StringTable.MatchFeedSuffix());
    }

    private static string BuildDinoPath(string claimId)
    {
        return BuildPath(claimId, StringTable.MasterFeedTag(), StringTable.MasterFeedSuffix());
    }

    private static string BuildMeoyongPath(string claimId)
    {
        return BuildPath(claimId, StringTable.QuantityFeedTag(), StringTable.QuantityFeedSuffix());
    }

    private static Dictionary<string, int> LoadAaMeoyongSnapshot(string claimId)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var meoyongDoc = LoadXmlOrThrow(BuildMeoyongPath(claimId), StringTable.QuantityFeedName());
            foreach (XmlElement div in TextHelper.SelectAttributedElements(meoyongDoc, StringTable.QuantityElementPath()))
            {
                string aaNo = div.GetAttribute(StringTable.DecodedString258()).Trim();
                if (aaNo.Length == 0)
                {
                    continue;
                }
                if (int.TryParse(TextHelper.GetChildText(div, StringTable.QuantityValueTag()), out var qty) && qty >= 0)
                {
                    map[aaNo] = qty;
                }
            }
        }
        catch (Exception ex)
        {
            ServiceGateway.LogError(StringTable.QuantityLoadFailedMessage(), ex);
        }
        return map;
    }

    private static XmlDocument LoadXmlOrThrow(string path, string name)
    {
        string content = ServiceGateway.SendWithDefaultTimeout(path);
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new Exception(StringTable.EmptyResponsePrefix() + name + StringTable.EmptyResponseSuffix());
        }

        if (content.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            string serverError = TextHelper.ExtractBetween(content, StringTable.ServerErrorTagName()) ?? StringTable.DecodedString35();
            throw new Exception(StringTable.ServerErrorPrefix() + name + StringTable.ServerErrorSeparator() + TextHelper.DecodePlaceholders(serverError));
        }

        return TextHelper.ParseXml(content);
    }

    // ============================================================
    // 스냅샷 구성
    // ============================================================

    private static List<LedgerEntry> BuildItems(
        XmlDocument matchXmlDoc,
        XmlDocument masterXmlDoc,
        Dictionary<string, int> snapshotByAaNo)
    {
        var dinoDivByAaNo = new Dictionary<string, List<XmlElement>>(StringComparer.OrdinalIgnoreCase);
        foreach (XmlElement dinoDiv in TextHelper.SelectAttributedElements(masterXmlDoc, StringTable.MasterElementPath()))
        {
            string aaNo = TextHelper.GetChildText(dinoDiv, StringTable.MasterGroupKeyTag());
            if (!dinoDivByAaNo.TryGetValue(aaNo, out var list))
            {
                dinoDivByAaNo[aaNo] = list = new List<XmlElement>();
            }
            list.Add(dinoDiv);
        }

        var result = new List<LedgerEntry>();

        foreach (XmlElement aaMatchDiv in TextHelper.SelectAttributedElements(matchXmlDoc, StringTable.MatchElementPath()))
        {
            string saCallRaw = TextHelper.GetChildText(aaMatchDiv, StringTable.KeyValueTag());
            string saCallKey = ExtractSaCallKey(saCallRaw);

            if (!IsValidSaCallKey(saCallKey))
            {
                continue;
            }

            string aaNo = aaMatchDiv.GetAttribute(StringTable.DecodedString258()).Trim();
            string aaGvKe = TextHelper.GetChildText(aaMatchDiv, StringTable.EmailTag());
            string aaGvKe_Cal = TextHelper.GetChildText(aaMatchDiv, StringTable.LookupKeyTag());
            int? sndQty = snapshotByAaNo.TryGetValue(aaGvKe_Cal, out int qty) ? qty : null;

            var matchItem = new LedgerEntry
            {
                AccountNo = aaNo,
                OwnerCode = TextHelper.GetChildText(aaMatchDiv, StringTable.DecodedString259()),
                ItemCode = TextHelper.GetChildText(aaMatchDiv, StringTable.DecodedString260()),
                GroupCode = TextHelper.GetChildText(aaMatchDiv, StringTable.GroupCodeTag()),
                TypeCode = TextHelper.GetChildText(aaMatchDiv, StringTable.TypeCodeTag()),
                MethodCode = TextHelper.GetChildText(aaMatchDiv, StringTable.MethodCodeTag()),
                LookupKey = aaGvKe_Cal,
                Quantity = sndQty ?? 0,
                Amount = ParseQuantity(saCallKey),
                Credit = ParseQuantity(TextHelper.GetChildText(aaMatchDiv, StringTable.CreditTag())),
                Balance = ParseQuantity(TextHelper.GetChildText(aaMatchDiv, StringTable.BalanceTag())),
                Email = string.IsNullOrWhiteSpace(aaGvKe)
                    ? StringTable.DefaultEmail()
                    : aaGvKe.Replace(StringTable.EmailStripText(), StringTable.DecodedString35()).Replace(StringTable.CachedString593(), StringTable.DecodedString35()).Trim(),
                City = StringTable.DecodedString35(),
                Region = StringTable.DecodedString35()
            };
            result.Add(matchItem);

            if (!dinoDivByAaNo.TryGetValue(aaNo, out var dinoDivs))
            {
                continue;
            }

            foreach (XmlElement dinoDiv in dinoDivs)
            {
                string dinoSaCall = ExtractSaCallKey(TextHelper.GetChildText(dinoDiv, StringTable.KeyValueTag()));
                if (!IsValidSaCallKey(dinoSaCall))
                {
                    continue;
                }

                result.Add(new LedgerEntry
                {
                    AccountNo = aaNo,
                    OwnerCode = matchItem.OwnerCode,
                    ItemCode = matchItem.ItemCode,
                    GroupCode = matchItem.GroupCode,
                    TypeCode = matchItem.TypeCode,
                    MethodCode = matchItem.MethodCode,
                    LookupKey = matchItem.LookupKey,
                    Quantity = matchItem.Quantity,
                    Amount = ParseQuantity(dinoSaCall),
                    Credit = ParseQuantity(TextHelper.GetChildText(dinoDiv, StringTable.CreditTag())),
                    Balance = ParseQuantity(TextHelper.GetChildText(dinoDiv, StringTable.BalanceTag())),
                    Email = matchItem.Email,
                    City = dinoDiv.GetAttribute(StringTable.DecodedString258()).Trim(),
                    Region = TextHelper.GetChildText(dinoDiv, StringTable.RegionTag()),
                    StartDate = ParseDate(TextHelper.GetChildText(dinoDiv, StringTable.DecodedString342()))
                });
            }
        }

        return result;
    }

    private static string ExtractSaCallKey(string rawSaCall)
    {
        if (string.IsNullOrEmpty(rawSaCall))
        {
            return StringTable.DecodedString35();
        }

        int eqIdx = rawSaCall.IndexOf('=');
        return (eqIdx >= 0 ? rawSaCall.Substring(0, eqIdx) : rawSaCall).Trim();
    }

    private static void SaveSnapshot(string claimId, List<LedgerEntry> items)
    {
        using var conn = LocalDatabase.OpenConnection();

        using var delCmd = conn.CreateCommand();
        delCmd.CommandText = StringTable.DeleteEntriesSql();
        delCmd.Parameters.Clear();
        delCmd.Parameters.AddWithValue(StringTable.DecodedString44(), claimId);
        delCmd.ExecuteNonQuery();

        foreach (var item in items)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = StringTable.InsertEntrySql();
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue(StringTable.DecodedString44(), claimId);
            cmd.Parameters.AddWithValue(StringTable.DecodedString86(), item.AccountNo ?? StringTable.DecodedString35());
            cmd.Parameters.AddWithValue(StringTable.ItemCodeParameter(), item.ItemCode ?? StringTable.DecodedString35());
            cmd.Parameters.AddWithValue(StringTable.LookupKeyParameter(), item.LookupKey ?? StringTable.DecodedString35());
            cmd.Parameters.AddWithValue(StringTable.DecodedString306(), item.Amount);
            cmd.Parameters.AddWithValue(StringTable.DecodedString88(), item.Credit);
            cmd.Parameters.AddWithValue(StringTable.BalanceParameter(), item.Balance);
            cmd.Parameters.AddWithValue(StringTable.DecodedString97(), item.City ?? StringTable.DecodedString35());
            cmd.Parameters.AddWithValue(StringTable.DecodedString98(), item.Region ?? StringTable.DecodedString35());
            cmd.Parameters.AddWithValue(StringTable.DecodedString105(), (object?)item.StartDate?.ToString(StringTable.DecodedString106()) ?? DBNull.Value);
            cmd.Parameters.AddWithValue(StringTable.DecodedString308(), DateTime.Now.ToString(StringTable.TimestampFormat()));
            cmd.Parameters.AddWithValue(StringTable.DecodedString287(), item.OwnerCode ?? StringTable.DecodedString35());
            cmd.Parameters.AddWithValue(StringTable.GroupCodeParameter(), item.GroupCode ?? StringTable.DecodedString35());
            cmd.Parameters.AddWithValue(StringTable.DecodedString85(), item.TypeCode ?? StringTable.DecodedString35());
            cmd.Parameters.AddWithValue(StringTable.MethodCodeParameter(), item.MethodCode ?? StringTable.DecodedString35());
            cmd.Parameters.AddWithValue(StringTable.EmailParameter(), item.Email ?? StringTable.DefaultEmail());
            cmd.Parameters.AddWithValue(StringTable.QuantityParameter(), (object?)item.Quantity ?? DBNull.Value);

            cmd.ExecuteNonQuery();
        }
    }

    private static bool IsValidSaCallKey(string? saCall)
    {
        if (string.IsNullOrEmpty(saCall))
        {
            return false;
        }

        string key = Regex.Replace(saCall.Replace(StringTable.DecodedString282(), StringTable.DecodedString35()), StringTable.KeyCleanupPattern(), StringTable.DecodedString35()).Trim();

        if (string.IsNullOrEmpty(key) || key == StringTable.CachedString362() || key == StringTable.DecodedString335())
        {
            return false;
        }

        if (!NumberParser.TryParseDouble(key, out var numericKey))
        {
            return false;
        }

        return numericKey != 0;
    }

    private static double ParseQuantity(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return 0d;
        }

        value = value.Trim();
        if (NumberParser.TryParseDouble(value, out double direct))
        {
            return direct;
        }

        var match = Regex.Match(value, StringTable.NumberPattern());
        return match.Success ? NumberParser.ParseDouble(match.Value) : 0d;
    }

    private static DateTime? ParseDate(string? value)
    {
        return TextHelper.ParseDate(value);
    }
}
