/*
 * Reads and writes per-company settings in SqliteStore, under keys built from a prefix, a company
 * and the setting name. A blank company falls back to the company stored as current.
 * LoadMergedSettings starts from a cached copy or the local table. It posts an XML request through
 * PageFetcher only when a requested key is missing or nothing was found, and adds only the entries
 * the local data lacks. IsSettingBlank and HasChanged consult RecordCodec records rather than the
 * key/value store.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using Reconciliation;
using WebHost;
using global::Resources;

namespace Reporting2 {
  public static class SettingsResolver{
	private static string GetCurrentCompany()
	{
		return (SqliteStore.GetValue(Messages.J()) ?? Messages.s()).Trim();
	}

	/// <summary>
	/// A blank company resolves to the current one, so the same name maps to a different key once
	/// the current company changes.
	/// </summary>
	private static string BuildKey(string name, string company = null)
	{
		return Messages.aoc() + ((string.IsNullOrWhiteSpace(company) ? GetCurrentCompany() : company.Trim()) + Messages.cu() + (name ?? Messages.s()).Trim());
	}

	public static string GetSetting(string name, string company = null)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			return Messages.s();
		}
		return (SqliteStore.GetValue(BuildKey(name, company)) ?? Messages.s()).Trim();
	}

	/// <summary>
	/// True only when a record exists, is locked and has a blank title; a blank name or a missing
	/// record gives false.
	/// </summary>
	public static bool IsSettingBlank(string name, string company = null)
	{
		bool flag;
		string item;
		if (string.IsNullOrWhiteSpace(name))
		{
			return false;
		}
		RecordCodec.Document selectedProfileRaw = RecordCodec.LoadRecord(company ?? GetCurrentCompany(), name.Trim());
		if (selectedProfileRaw != null)
		{
			item = selectedProfileRaw.Title;
			flag = selectedProfileRaw.IsLocked;
		}
		else
		{
			item = null;
			flag = false;
		}
		return flag && string.IsNullOrWhiteSpace(item);
	}

	/// <summary>
	/// Any one of three tests makes this true: a non-blank value differing case-insensitively from
	/// the default, a Cancelled status, or a locked record with a blank title. Only the value is
	/// trimmed before comparing.
	/// </summary>
	public static bool HasChanged(string value, string name, string defaultValue, string company = null)
	{
		if (((value ?? Messages.s()).Trim().Length > 0) && !(value ?? Messages.s()).Trim().Equals(defaultValue ?? Messages.s(), StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}
		if (RecordCodec.ResolveStatus(company ?? GetCurrentCompany(), name) == RecordCodec.ResolutionKind.Cancelled)
		{
			return true;
		}
		return IsSettingBlank(name, company);
	}

	public static string GetStateLabel(bool state)
	{
		if (!state)
		{
			return Messages.aoD();
		}
		return Messages.aod();
	}

	/// <summary>
	/// Blank values are ignored, so this cannot clear a setting; SaveDefaultSetting writes even
	/// blank values, always under the current company.
	/// </summary>
	public static void SaveSetting(string name, string value, string company = null)
	{
		if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value))
		{
			return;
		}
		SqliteStore.SetValue(BuildKey(name, company), value.Trim());
	}

	public static void SaveDefaultSetting(string name, string value)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			return;
		}
		SqliteStore.SetValue(BuildKey(name, null), (value ?? Messages.s()).Trim());
	}

	public static Dictionary<string, string> LoadMergedSettings(string source, string firstKey, string secondKey, string startText, string endText, IReadOnlyDictionary<string, string> cached = null)
	{
		if (string.IsNullOrWhiteSpace(source))
		{
			throw new ArgumentException(Messages.aNG());
		}
		Dictionary<string, string> dictionary;
		// Copies into case-insensitive keys so the ContainsKey checks below behave the same as for
		// a table loaded locally.
		if (cached != null)
		{
			dictionary = new(StringComparer.OrdinalIgnoreCase);
			foreach (KeyValuePair<string, string> keyValuePair in cached)
			{
				dictionary[keyValuePair.Key] = keyValuePair.Value;
			}
		}
		else
		{
			dictionary = LoadSettingsTable(source);
		}
		// Skips the server only if every non-blank key is present and the dictionary is non-empty;
		// cached data holding firstKey but not secondKey still sends a request.
		if ((string.IsNullOrWhiteSpace(firstKey) || dictionary.ContainsKey(firstKey.Trim())) && (string.IsNullOrWhiteSpace(secondKey) || dictionary.ContainsKey(secondKey.Trim())) && dictionary.Count != 0)
		{
			return dictionary;
		}
		try
		{
			foreach (KeyValuePair<string, string> keyValuePair2 in ParseResponse(PageFetcher.GetPage(BuildRequestXml(source, firstKey, secondKey, startText, endText))))
			{
				// Local values win over the server's for the same key.
				if (!dictionary.ContainsKey(keyValuePair2.Key))
				{
					dictionary[keyValuePair2.Key] = keyValuePair2.Value;
				}
			}
		}
		catch (Exception exception)
		{
			PageFetcher.LogError(Messages.aoE(), exception);
			// A failed request is rethrown only when there is nothing local to return.
			if (dictionary.Count == 0)
			{
				throw;
			}
		}
		return dictionary;
	}

	public static Dictionary<string, string> LoadSettingsTable(string source)
	{
		Dictionary<string, string> dictionary = new(StringComparer.OrdinalIgnoreCase);
		if (string.IsNullOrWhiteSpace(source))
		{
			return dictionary;
		}
		try
		{
			// Keeps the first and fourth tuple items as key and value; later duplicates overwrite
			// earlier ones.
			foreach ((string text, string text2, DateTime? dateTime, string item) in GstImporter.ImportRateDates(source) ?? [])
			{
				if (!string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(item))
				{
					dictionary[text] = item;
				}
			}
		}
		catch (Exception exception)
		{
			// The import error is logged, and any entries added before it are still returned.
			PageFetcher.LogError(Messages.aoe(), exception);
		}
		return dictionary;
	}

	private static string BuildRequestXml(string source, string firstKey, string secondKey, string startText, string endText)
	{
		return $"{Messages.aoF()}{ColumnFormatter.C(source)}{Messages.aof()}{ColumnFormatter.C(firstKey)}{Messages.aoG()}{ColumnFormatter.C(secondKey)}{Messages.aog()}{ColumnFormatter.C(startText)}{Messages.alf()}{ColumnFormatter.C(endText)}{Messages.aoH()}";
	}

	private static Dictionary<string, string> ParseResponse(string response)
	{
		Dictionary<string, string> dictionary = new(StringComparer.OrdinalIgnoreCase);
		try
		{
			// With XmlResolver null, external references in the reply are not resolved. A parse
			// error is swallowed and leads to the regex fallback.
			XmlDocument xmlDocument = new(){XmlResolver=null};
			xmlDocument.LoadXml(response);
			foreach (XmlNode xmlNode in xmlDocument.GetElementsByTagName(Messages.TW()))
			{
				string text = ReadChildText(xmlNode, Messages.sT()),
				text2 = ReadChildText(xmlNode, Messages.st());
				if (!string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(text2))
				{
					dictionary[text.Trim()] = text2.Trim();
				}
			}
		}
		catch
		{
		}
		if (dictionary.Count > 0)
		{
			return dictionary;
		}
		// Group 1 of each match is the key and group 2 the value; a later match overwrites an
		// earlier one.
		System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(Messages.aoh(), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
		System.Text.RegularExpressions.MatchCollection matchCollection = regex.Matches(response ?? string.Empty);
		foreach (Match match in matchCollection)
		{
			string text3 = (match.Groups[1].Value ?? Messages.s()).Trim(),
			text4 = (match.Groups[2].Value ?? Messages.s()).Trim();
			if (!string.IsNullOrEmpty(text3) && !string.IsNullOrEmpty(text4))
			{
				dictionary[text3] = text4;
			}
		}
		return dictionary;
	}

	/// <summary>
	/// Searches only direct children and returns the first whose name matches case-insensitively.
	/// </summary>
	private static string ReadChildText(XmlNode node, string childName)
	{
		if (node == null)
		{
			return Messages.s();
		}
		foreach (XmlNode child in node.ChildNodes)
		{
			if (child.Name.Equals(childName, StringComparison.OrdinalIgnoreCase))
			{
				return child.InnerText ?? Messages.s();
			}
		}
		return Messages.s();
	}
    }
}
