/*
 * Pulls stock data for one company from the accounting server as XML, turns it into stock records
 * and saves them to the local SQLite database. ImportStock is the entry point and runs fixed
 * stages: it fetches the stock report, the stock query report and a reorder map, then merges them
 * in ParseStockItems into item rows followed by their batch rows. It then writes the detail rows,
 * a per-item history built from the raw stock XML, a separate item master list and, optionally,
 * tax-rate sources. Every server call goes through BuildRequest and LoadXmlDocument, which turn an
 * empty or error-marked reply into an exception. Cancellation is checked only between stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Reconciliation;
using TaldeTor.Helpers;
using WebHost;

namespace Reporting2;

public static class StockImporter
{
	/// <summary>
	/// Matches the three stages ImportStock reports: fetching, parsing, and the final count.
	/// </summary>
	public const int ProgressSteps = 3;

	public const string ZeroItemsReadKey = "Stock.ZeroItemsRead";

	/// <summary>
	/// Steps run in a fixed order: the three documents are fetched first, parsing needs all of
	/// them, and the database writes come only after parsing succeeds. Failure in any fetch stage
	/// therefore leaves the database untouched. Once SaveStockDetails starts there are no more
	/// cancellation checks, so a late cancel does not stop the remaining writes. Returns the parsed
	/// list, with each item row followed by its batch rows, so Count can be larger than the number
	/// of distinct items.
	/// </summary>
	public static List<FileRecord> ImportStock(string companyName, IProgress<TaskModels.ProgressReport>? progress = null, CancellationToken cancellationToken = default(CancellationToken), bool importGstSources = true)
	{
		// Rejects null, empty and whitespace-only names before any request is sent.
		if (string.IsNullOrWhiteSpace(companyName))
		{
			throw new ArgumentException("companyName");
		}
		List<FileRecord> result = new List<FileRecord>();

		try
		{
			if (progress != null)
			{
				progress.Report(new TaskModels.ProgressReport
				{
					Current = 1,
					Total = 3,
					Message = "Stock.DebugMessage003".GetLocalization(),
					Detail = "Stock.DebugMessage004".GetLocalization()
				});
			}
			// Each ThrowIfCancellationRequested sits before a network fetch or parse, so a cancel
			// takes effect at the next stage boundary, not in the middle of a call.
			cancellationToken.ThrowIfCancellationRequested();
			XmlDocument stockDocument = LoadXmlDocument(BuildStockRequest(companyName), "Stock.DebugMessage005".GetLocalization());
			cancellationToken.ThrowIfCancellationRequested();
			XmlDocument stockQueryDocument = LoadXmlDocument(BuildStockQueryRequest(companyName), "Stock.DebugMessage006".GetLocalization());
			cancellationToken.ThrowIfCancellationRequested();
			// Never throws for fetch or parse problems; ReadReorderLevelMap logs them and returns
			// an empty or partial map, so missing reorder data does not abort the import.
			Dictionary<string, int> reorderLevelByStockName = ReadReorderLevelMap(companyName);
			if (progress != null)
			{
				progress.Report(new TaskModels.ProgressReport
				{
					Current = 2,
					Total = 3,
					Message = "Stock.DebugMessage007".GetLocalization(),
					Detail = "Stock.DebugMessage008".GetLocalization()
				});
			}
			cancellationToken.ThrowIfCancellationRequested();
			result = ParseStockItems(stockDocument, stockQueryDocument, reorderLevelByStockName);
			if (progress != null)
			{
				progress.Report(new TaskModels.ProgressReport
				{
					Current = 3,
					Total = 3,
					Message = string.Format("{0}{1}{2}", "Stock.DebugMessage009".GetLocalization(), result.Count, "Stock.DebugMessage010".GetLocalization())
				});
			}
			cancellationToken.ThrowIfCancellationRequested();
			SaveStockDetails(companyName, result);
			StoreRawXmlDocument(companyName, stockDocument);
			// The item master refresh is a separate server request; its failure is logged and
			// swallowed so the already saved detail rows and history stay in place.
			try
			{
				SaveStockItems(companyName, LoadStockItems(companyName));
			}
			catch (Exception ex)
			{
				PageFetcher.LogError("Stock.DebugMessage022".GetLocalization(), ex);
			}
			if (importGstSources)
			{
				// Runs inside the outer try, so an exception here is logged and rethrown like any
				// other stage failure.
				GstImporter.ImportGstSources(companyName);
			}
		}
		catch (OperationCanceledException)
		{
			// Cancellation is rethrown without logging, so only real failures reach the error log.
			throw;
		}
		catch (Exception ex2)
		{
			// Every other exception is logged and then rethrown unchanged, which preserves its
			// stack for the caller.
			PageFetcher.LogError("Stock.DebugMessage023".GetLocalization(), ex2);
			throw;
		}
		return result;
	}

	/// <summary>
	/// Builds the request by joining localized fragments around the report name, the company name
	/// and the collection name. Only the company name passes through EscapeXml.
	/// </summary>
	private static string BuildRequest(string companyName, string reportName, string collectionName)
	{
		return "Stock.DebugMessage109".GetLocalization() + reportName + "Stock.DebugMessage110".GetLocalization() + ColumnFormatter.EscapeXml(companyName) + "Stock.DebugMessage111".GetLocalization() + collectionName + "Stock.DebugMessage112".GetLocalization();
	}

	private static string BuildStockRequest(string companyName)
	{
		return BuildRequest(companyName, "Stock.DebugMessage012".GetLocalization(), "Stock.DebugMessage013".GetLocalization());
	}

	/// <summary>
	/// Runs its own report request and reads only master fields: no quantities, rates or batches.
	/// Elements whose ChildText(item) is empty are skipped. ImportStock calls it after the detail
	/// save, and other callers may use it directly.
	/// </summary>
	public static List<FileRecord> LoadStockItems(string companyName)
	{
		XmlDocument doc = LoadXmlDocument(BuildRequest(companyName, "Stock.DebugMessage113".GetLocalization(), "Stock.DebugMessage114".GetLocalization()), "Stock.DebugMessage115".GetLocalization());
		List<FileRecord> list = new List<FileRecord>();
		foreach (XmlElement item in ColumnFormatter.Elements(doc, "Stock.DebugMessage116".GetLocalization()))
		{
			string text = ColumnFormatter.ChildText(item);
			if (text.Length == 0)
			{
				continue;
			}
			string text2 = ColumnFormatter.ChildText(item, "Stock.DebugMessage017".GetLocalization());
			list.Add(new FileRecord
			{
				Name = text,
				Parent = ColumnFormatter.ChildText(item, "Stock.DebugMessage016".GetLocalization()),
				Alias = ColumnFormatter.ChildText(item, "Stock.DebugMessage015".GetLocalization()),
				BaseUnitSymbol = ColumnFormatter.ChildText(item, "Stock.DebugMessage025".GetLocalization()),
				GstApplicable = ColumnFormatter.ChildText(item, "Stock.DebugMessage019".GetLocalization()),
				GstTaxability = ColumnFormatter.ChildText(item, "Stock.DebugMessage020".GetLocalization()),
				HsnCode = ColumnFormatter.ChildText(item, "Stock.DebugMessage021".GetLocalization()),
				CategoryName = (string.IsNullOrWhiteSpace(text2) ? "Stock.DebugMessage018".GetLocalization() : text2.Replace("Stock.DebugMessage002".GetLocalization(), "Stock.DebugMessage030".GetLocalization()).Replace("Stock.DebugMessage014".GetLocalization(), "Stock.DebugMessage030".GetLocalization()).Trim())
			});
		}
		return list;
	}

	/// <summary>
	/// Everything runs in one transaction: a statement scoped to the company runs first, then one
	/// insert per item. If any step throws before Commit, disposing the transaction rolls it all
	/// back.
	/// </summary>
	public static void SaveStockItems(string companyName, List<FileRecord> items)
	{
		using SqliteConnection sqliteConnection = SqliteStore.OpenConnection();
		using SqliteTransaction transaction = sqliteConnection.BeginTransaction();
		using (SqliteCommand sqliteCommand = sqliteConnection.CreateCommand())
		{
			sqliteCommand.Transaction = transaction;
			sqliteCommand.CommandText = "Stock.DebugMessage027".GetLocalization();
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage028".GetLocalization(), companyName);
			sqliteCommand.ExecuteNonQuery();
		}
		// Taken once, so every row and the stored setting share the same sync time.
		string syncTimeText = DateTime.Now.ToString("Stock.DebugMessage026".GetLocalization());
		// A null list is treated as empty. The company-scoped statement still runs and commits,
		// and the sync time is still recorded.
		foreach (FileRecord item in items ?? new List<FileRecord>())
		{
			using SqliteCommand sqliteCommand2 = sqliteConnection.CreateCommand();
			sqliteCommand2.Transaction = transaction;
			sqliteCommand2.CommandText = "Stock.DebugMessage029".GetLocalization();
			sqliteCommand2.Parameters.AddWithValue("Stock.DebugMessage028".GetLocalization(), companyName);
			sqliteCommand2.Parameters.AddWithValue("Stock.DebugMessage031".GetLocalization(), item.Name ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand2.Parameters.AddWithValue("Stock.DebugMessage032".GetLocalization(), item.Parent ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand2.Parameters.AddWithValue("Stock.DebugMessage033".GetLocalization(), item.Alias ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand2.Parameters.AddWithValue("Stock.DebugMessage117".GetLocalization(), item.BaseUnitSymbol ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand2.Parameters.AddWithValue("Stock.DebugMessage034".GetLocalization(), item.GstApplicable ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand2.Parameters.AddWithValue("Stock.DebugMessage035".GetLocalization(), item.GstTaxability ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand2.Parameters.AddWithValue("Stock.DebugMessage036".GetLocalization(), item.HsnCode ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand2.Parameters.AddWithValue("Stock.DebugMessage037".GetLocalization(), item.CategoryName ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand2.Parameters.AddWithValue("Stock.DebugMessage039".GetLocalization(), syncTimeText);
			sqliteCommand2.ExecuteNonQuery();
		}
		transaction.Commit();
		// Written only after a successful commit, so the stored sync time never points at a failed
		// write.
		SettingStore.SetSetting("Stock.DebugMessage024".GetLocalization(), syncTimeText, companyName);
	}

	private static string BuildGodownRequest(string companyName)
	{
		return BuildRequest(companyName, "Stock.DebugMessage056".GetLocalization(), "Stock.DebugMessage118".GetLocalization());
	}

	/// <summary>
	/// Builds a per-item history keyed by name, case-insensitively. Elements whose count field is 0
	/// or fails to parse get an empty list; a count of 1 gets one record built from the element's
	/// own fields. Any count above 1 skips the element and sets a flag, which triggers an extra
	/// per-location request later. All errors are logged and swallowed, so a history failure never
	/// fails the import.
	/// </summary>
	private static void StoreRawXmlDocument(string companyName, XmlDocument doc)
	{
		try
		{
			Dictionary<string, List<Document>> dictionary = new Dictionary<string, List<Document>>(StringComparer.OrdinalIgnoreCase);
			bool flag = false;
			foreach (XmlElement item in ColumnFormatter.Elements(doc, "Stock.DebugMessage116".GetLocalization()))
			{
				string text = ColumnFormatter.ChildText(item);
				if (text.Length == 0)
				{
					continue;
				}
				int.TryParse(ColumnFormatter.ChildText(item, "Stock.DebugMessage041".GetLocalization()), out var result);
				// For example, a count of 3 skips the element and sets flag; its entry is filled
				// only if the later report contains an element with the same name.
				if (result > 1)
				{
					flag = true;
					continue;
				}
				// A duplicate name overwrites the earlier entry, so the last element wins.
				dictionary[text] = ((result != 0) ? new List<Document>
				{
					HistoryReader.CreateRecord(ColumnFormatter.ChildText(item, "Stock.DebugMessage042".GetLocalization()), ColumnFormatter.ChildText(item, "Stock.DebugMessage076".GetLocalization()), ColumnFormatter.ChildText(item, "Stock.DebugMessage043".GetLocalization()), ColumnFormatter.ChildText(item, "Stock.DebugMessage044".GetLocalization()), ColumnFormatter.ChildText(item, "Stock.DebugMessage045".GetLocalization()), ColumnFormatter.ChildText(item, "Stock.DebugMessage046".GetLocalization()), ColumnFormatter.ChildText(item, "Stock.DebugMessage047".GetLocalization()), ColumnFormatter.ChildText(item, "Stock.DebugMessage048".GetLocalization()), ColumnFormatter.ChildText(item, "Stock.DebugMessage049".GetLocalization()), ColumnFormatter.ChildText(item, "Stock.DebugMessage050".GetLocalization()), ColumnFormatter.ChildText(item, "Stock.DebugMessage051".GetLocalization()), ColumnFormatter.ChildText(item, "Stock.DebugMessage052".GetLocalization()))
				} : new List<Document>());
			}
			if (flag)
			{
				// Fetched only when at least one item needs multi-record history, which saves a
				// server round trip in the common case.
				XmlDocument godownXmlDocument = LoadXmlDocument(BuildGodownRequest(companyName), "Stock.DebugMessage057".GetLocalization());
				foreach (XmlElement godownElement in ColumnFormatter.Elements(godownXmlDocument, "Stock.DebugMessage116".GetLocalization()))
				{
					string godownName = ColumnFormatter.ChildText(godownElement);
					if (godownName.Length > 0)
					{
						// Replaces entries for every named element in this report, including
						// entries already set from the single-record path above.
						dictionary[godownName] = HistoryReader.ParseRecords(godownElement);
					}
				}
			}
			HistoryReader.SaveHistory(companyName, "Stock.DebugMessage119".GetLocalization(), dictionary.Select((KeyValuePair<string, List<Document>> pair) => (pair.Key, pair.Value)));
			// Updated only after SaveHistory returns, so the setting is skipped if saving throws.
			SettingStore.SetSetting("Stock.DebugMessage055".GetLocalization(), "Stock.DebugMessage120".GetLocalization(), companyName);
		}
		catch (Exception ex)
		{
			PageFetcher.LogError("Stock.DebugMessage058".GetLocalization(), ex);
		}
	}

	private static string BuildStockQueryRequest(string companyName)
	{
		return BuildRequest(companyName, "Stock.DebugMessage040".GetLocalization(), "Stock.DebugMessage066".GetLocalization());
	}

	private static string BuildReorderRequest(string companyName)
	{
		return BuildRequest(companyName, "Stock.DebugMessage121".GetLocalization(), "Stock.DebugMessage122".GetLocalization());
	}

	/// <summary>
	/// Keys are compared without regard to case. Entries with an empty key, a value that is not an
	/// integer, or a negative value are skipped, and a repeated key keeps the last value. For
	/// example, "5" is stored as 5, while "-1" and "abc" are dropped. If the request fails, the map
	/// built so far is returned.
	/// </summary>
	private static Dictionary<string, int> ReadReorderLevelMap(string companyName)
	{
		Dictionary<string, int> value = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		try
		{
			foreach (XmlElement item in ColumnFormatter.Elements(LoadXmlDocument(BuildReorderRequest(companyName), "Stock.DebugMessage123".GetLocalization()), "Stock.DebugMessage054".GetLocalization()))
			{
				string text = ColumnFormatter.ChildText(item);
				if (text.Length > 0 && int.TryParse(ColumnFormatter.ChildText(item, "Stock.DebugMessage068".GetLocalization()), out var result) && result >= 0)
				{
					value[text] = result;
				}
			}
		}
		catch (Exception ex)
		{
			PageFetcher.LogError("Stock.DebugMessage069".GetLocalization(), ex);
		}
		return value;
	}

	/// <summary>
	/// Every server fetch passes through here. An empty or whitespace reply throws, and so does a
	/// reply containing the localized error marker; in that case the message includes the escaped
	/// text of the extracted tag, or an empty fallback. These plain exceptions reach ImportStock's
	/// outer handler.
	/// </summary>
	private static XmlDocument LoadXmlDocument(string requestXml, string localizedReportName)
	{
		string text = PageFetcher.GetPage(requestXml);
		if (string.IsNullOrWhiteSpace(text))
		{
			throw new Exception("Stock.DebugMessage070".GetLocalization() + localizedReportName + "Stock.DebugMessage053".GetLocalization());
		}
		if (text.IndexOf("Stock.DebugMessage124".GetLocalization(), StringComparison.OrdinalIgnoreCase) >= 0)
		{
			throw new Exception("Stock.DebugMessage071".GetLocalization() + localizedReportName + "Stock.DebugMessage125".GetLocalization() + ColumnFormatter.Escape(ColumnFormatter.ExtractTag(text, "Stock.DebugMessage126".GetLocalization()) ?? "Stock.DebugMessage030".GetLocalization()));
		}
		return ColumnFormatter.Load(text);
	}

	/// <summary>
	/// Query rows are grouped by a key child field, case-insensitively, and one key can collect
	/// several rows. Each stock element whose value type is tracked becomes an item row. The query
	/// rows sharing its name follow it as extra rows, each kept only if its own value type is
	/// tracked. Extra rows copy the item's master fields but carry their own quantity, rate, value,
	/// attribute, batch flag and batch date.
	/// </summary>
	private static List<FileRecord> ParseStockItems(XmlDocument stockDoc, XmlDocument stockQueryDoc, Dictionary<string, int> reorderLevelByStockName)
	{
		Dictionary<string, List<XmlElement>> dictionary = new Dictionary<string, List<XmlElement>>(StringComparer.OrdinalIgnoreCase);
		foreach (XmlElement item in ColumnFormatter.Elements(stockQueryDoc, "Stock.DebugMessage060".GetLocalization()))
		{
			string key = ColumnFormatter.ChildText(item, "Stock.DebugMessage072".GetLocalization());
			if (!dictionary.TryGetValue(key, out var value))
			{
				dictionary[key] = value = new List<XmlElement>();
			}
			value.Add(item);
		}
		List<FileRecord> list = new List<FileRecord>();
		foreach (XmlElement stockElement in ColumnFormatter.Elements(stockDoc, "Stock.DebugMessage116".GetLocalization()))
		{
			string closingQuantityText = NormalizeStockValueType(ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage073".GetLocalization()));
			// Only elements with a nonzero parsed value are kept; zero, blank and unparseable
			// values drop the item and all its batch rows.
			if (!IsTrackedStockValueType(closingQuantityText))
			{
				continue;
			}
			string stockName = ColumnFormatter.ChildText(stockElement);
			string categoryText = ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage017".GetLocalization());
			string hsnCode = ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage021".GetLocalization());
			FeeSchedule feeSchedule = FeeSchedule.Create(ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage045".GetLocalization()), ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage046".GetLocalization()), ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage047".GetLocalization()));
			FileRecord stockItem = new FileRecord
			{
				Name = stockName,
				Parent = ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage016".GetLocalization()),
				Alias = ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage015".GetLocalization()),
				BaseUnitSymbol = ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage025".GetLocalization()),
				GstApplicable = ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage019".GetLocalization()),
				GstTaxability = ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage020".GetLocalization()),
				HsnCode = hsnCode,
				ReorderLevel = (reorderLevelByStockName.TryGetValue(stockName, out var reorderLevel) ? new int?(reorderLevel) : null),
				ClosingQuantity = ParseQuantity(closingQuantityText),
				ClosingRate = ParseQuantity(ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage074".GetLocalization())),
				ClosingValue = ParseQuantity(ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage075".GetLocalization())),
				CategoryName = (string.IsNullOrWhiteSpace(categoryText) ? "Stock.DebugMessage018".GetLocalization() : categoryText.Replace("Stock.DebugMessage002".GetLocalization(), "Stock.DebugMessage030".GetLocalization()).Replace("Stock.DebugMessage014".GetLocalization(), "Stock.DebugMessage030".GetLocalization()).Trim()),
				DiscardMaintainInventory = ParseBooleanLoose(ColumnFormatter.ChildText(stockElement, "Stock.DebugMessage076".GetLocalization())),
				FeePercent = feeSchedule.Percent,
				FeeFixed = feeSchedule.Fixed,
				InventoryValuesAffected = "Stock.DebugMessage030".GetLocalization(),
				IsBatchWiseOn = "Stock.DebugMessage030".GetLocalization()
			};
			list.Add(stockItem);
			// Items with no matching query rows produce only their single item row.
			if (!dictionary.TryGetValue(stockName, out var batchElements))
			{
				continue;
			}
			foreach (XmlElement batchElement in batchElements)
			{
				string text5 = NormalizeStockValueType(ColumnFormatter.ChildText(batchElement, "Stock.DebugMessage073".GetLocalization()));
				if (IsTrackedStockValueType(text5))
				{
					list.Add(new FileRecord
					{
						Name = stockName,
						Parent = stockItem.Parent,
						Alias = stockItem.Alias,
						BaseUnitSymbol = stockItem.BaseUnitSymbol,
						GstApplicable = stockItem.GstApplicable,
						GstTaxability = stockItem.GstTaxability,
						HsnCode = stockItem.HsnCode,
						ReorderLevel = stockItem.ReorderLevel,
						ClosingQuantity = ParseQuantity(text5),
						ClosingRate = ParseQuantity(ColumnFormatter.ChildText(batchElement, "Stock.DebugMessage074".GetLocalization())),
						ClosingValue = ParseQuantity(ColumnFormatter.ChildText(batchElement, "Stock.DebugMessage075".GetLocalization())),
						CategoryName = stockItem.CategoryName,
						DiscardMaintainInventory = stockItem.DiscardMaintainInventory,
						FeePercent = stockItem.FeePercent,
						FeeFixed = stockItem.FeeFixed,
						InventoryValuesAffected = batchElement.GetAttribute("Stock.DebugMessage086".GetLocalization()).Trim(),
						IsBatchWiseOn = ColumnFormatter.ChildText(batchElement, "Stock.DebugMessage127".GetLocalization()),
						BatchDate = TryParseTallyDate(ColumnFormatter.ChildText(batchElement, "Stock.DebugMessage128".GetLocalization()))
					});
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Keeps the text before the first '=' and trims it. For example, " 12 = 600" gives "12". Null
	/// or empty input returns the empty fallback, and text without '=' is only trimmed.
	/// </summary>
	private static string NormalizeStockValueType(string? valueRaw)
	{
		if (string.IsNullOrEmpty(valueRaw))
		{
			return "Stock.DebugMessage030".GetLocalization();
		}
		int num = valueRaw.IndexOf('=');
		return ((num >= 0) ? valueRaw.Substring(0, num) : valueRaw).Trim();
	}

	/// <summary>
	/// Unlike SaveStockItems, this runs without an explicit transaction, so each statement takes
	/// effect on its own. One command object is reused, and Parameters.Clear before each statement
	/// stops the previous row's parameters from carrying over.
	/// </summary>
	private static void SaveStockDetails(string companyName, List<FileRecord> items)
	{
		using SqliteConnection sqliteConnection = SqliteStore.OpenConnection();
		using SqliteCommand sqliteCommand = sqliteConnection.CreateCommand();
		sqliteCommand.CommandText = "Stock.DebugMessage093".GetLocalization();
		sqliteCommand.Parameters.Clear();
		sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage094".GetLocalization(), companyName);
		sqliteCommand.ExecuteNonQuery();
		foreach (FileRecord item in items)
		{
			sqliteCommand.CommandText = "Stock.DebugMessage095".GetLocalization();
			sqliteCommand.Parameters.Clear();
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage094".GetLocalization(), companyName);
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage129".GetLocalization(), item.Name ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage130".GetLocalization(), item.Alias ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage096".GetLocalization(), item.HsnCode ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage097".GetLocalization(), (object)item.ClosingQuantity);
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage098".GetLocalization(), (object)item.ClosingRate);
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage099".GetLocalization(), (object)item.ClosingValue);
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage131".GetLocalization(), item.InventoryValuesAffected ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage132".GetLocalization(), item.IsBatchWiseOn ?? "Stock.DebugMessage030".GetLocalization());
			// A missing batch date is stored as DBNull, not an empty string.
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage133".GetLocalization(), (object?)item.BatchDate?.ToString("Stock.DebugMessage134".GetLocalization()) ?? DBNull.Value);
			// Read again for every row, so timestamps can differ within one import.
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage135".GetLocalization(), DateTime.Now.ToString("Stock.DebugMessage136".GetLocalization()));
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage137".GetLocalization(), item.Parent ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage138".GetLocalization(), item.BaseUnitSymbol ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage139".GetLocalization(), item.GstApplicable ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage140".GetLocalization(), item.GstTaxability ?? "Stock.DebugMessage030".GetLocalization());
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage100".GetLocalization(), item.CategoryName ?? "Stock.DebugMessage018".GetLocalization());
			// Stored as 1, 0 or DBNull, keeping the three-state result of ParseBooleanLoose.
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage102".GetLocalization(), item.DiscardMaintainInventory.HasValue ? (object)(item.DiscardMaintainInventory.Value ? 1 : 0) : DBNull.Value);
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage103".GetLocalization(), (object?)item.ReorderLevel ?? DBNull.Value);
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage104".GetLocalization(), (object)item.FeePercent);
			sqliteCommand.Parameters.AddWithValue("Stock.DebugMessage105".GetLocalization(), (object)item.FeeFixed);
			sqliteCommand.ExecuteNonQuery();
		}
	}

	/// <summary>
	/// Removes control characters and trims. Empty input, including null, gives null. Otherwise the
	/// result is false when the text starts with the localized prefix, ignoring case, and true for
	/// any other non-empty text.
	/// </summary>
	private static bool? ParseBooleanLoose(string? rawValue)
	{
		string text = new string((rawValue ?? "Stock.DebugMessage030".GetLocalization()).Where((char ch) => !char.IsControl(ch)).ToArray()).Trim();
		if (text.Length == 0)
		{
			return null;
		}
		return !text.StartsWith("Stock.DebugMessage141".GetLocalization(), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// After removing a localized substring and a regex match, the text must be non-empty, must not
	/// equal either of two localized literals, and must parse to a nonzero number. For example, "0"
	/// returns false and "7" returns true.
	/// </summary>
	private static bool IsTrackedStockValueType(string valueType)
	{
		if (string.IsNullOrEmpty(valueType))
		{
			return false;
		}
		string text = Regex.Replace(valueType.Replace("Stock.DebugMessage090".GetLocalization(), "Stock.DebugMessage030".GetLocalization()), "Stock.DebugMessage107".GetLocalization(), "Stock.DebugMessage030".GetLocalization()).Trim();
		if (string.IsNullOrEmpty(text) || text == "Stock.DebugMessage142".GetLocalization() || text == "Stock.DebugMessage143".GetLocalization())
		{
			return false;
		}
		if (!NumberConverter.TryParseLoose(text, out var value))
		{
			return false;
		}
		return value != 0.0;
	}

	/// <summary>
	/// Returns 0.0 for null or empty input. Trimmed text that parses directly is returned as is;
	/// otherwise only the first regex match is parsed, and if nothing matches the result is 0.0.
	/// The value is never NaN from missing input, so the saved numeric columns always get a number.
	/// </summary>
	private static double ParseQuantity(string? raw)
	{
		if (string.IsNullOrEmpty(raw))
		{
			return 0.0;
		}
		raw = raw.Trim();
		double result;
		if (NumberConverter.TryParseLoose(raw, out result))
		{
			return result;
		}
		Match match = Regex.Match(raw, "Stock.DebugMessage108".GetLocalization());
		if (!match.Success)
		{
			return 0.0;
		}
		return NumberConverter.ParseLoose(match.Value);
	}

	/// <summary>
	/// Delegates to ColumnFormatter; the nullable result lets SaveStockDetails write DBNull when no
	/// date is parsed.
	/// </summary>
	private static DateTime? TryParseTallyDate(string? raw)
	{
		return ColumnFormatter.TryParseTallyDate(raw);
	}
}
