/*
 * Holds the nested data types, lookup tables and small helpers that the other parts of
 * StatementParser share. BuildTable turns pages of grouped cells into DataTable rows, and a
 * caller-supplied column selector decides where each cell's text goes. The balance checks compare
 * the amount fields of UsageReport items with a tolerance of 0.011, either between neighbouring
 * items or against a running balance. AddEntry builds Entry records from a text and key pair and
 * files them in an Index under its two dictionaries. The static regexes, word sets and maps are
 * built once, when the type initializes, from StringTable lookups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using App.Accounting;
using App.Strings;

namespace Allocation;

public static partial class StatementParser
{
	/// <summary>
	/// The constructor picks one of two StringTable messages from the flag, and the flag is kept so
	/// callers can read it back through IsFlagged instead of comparing message text.
	/// </summary>
	public sealed class ValidationException : Exception
	{
		private readonly bool isFlagged;

		public bool IsFlagged
		{
			get
			{
				return isFlagged;
			}
		}

		/// <summary>
		/// The base constructor argument is evaluated before the body runs, so the message depends
		/// only on the argument passed here.
		/// </summary>
		public ValidationException(bool flagged)
			: base(flagged ? StringTable.FlaggedErrorMessage() : StringTable.ErrorMessage())
		{
			isFlagged = flagged;
		}
	}


	internal sealed class BoundaryMark
	{
		public bool isOpen;

		public double start;

		public double end;

		public double weight;
	}

	/// <summary>
	/// BuildTable writes the cells of every group in a row's list into the same output row, and
	/// AverageScore combines score with the cells' average bottom value.
	/// </summary>
	private sealed class Group
	{
		public double score;

		/// <summary>
		/// Starts empty rather than null. Note that AverageScore throws InvalidOperationException
		/// when this list is empty, because Enumerable.Average rejects an empty sequence.
		/// </summary>
		public List<Cell> items = new List<Cell>();
	}


	/// <summary>
	/// The six fields follow the usual layout of a 2x2 matrix plus a translation, with dx and dy
	/// last. Being a readonly struct, a copy stored in a Cell or Word2 cannot be changed in place.
	/// </summary>
	internal readonly struct Affine
	{
		public readonly double m11;

		public readonly double m12;

		public readonly double m21;

		public readonly double m22;

		public readonly double dx;

		public readonly double dy;

		public Affine(double m11, double m12, double m21, double m22, double dx, double dy)
		{
			this.m11 = m11;
			this.m12 = m12;
			this.m21 = m21;
			this.m22 = m22;
			this.dx = dx;
			this.dy = dy;
		}
	}

	/// <summary>
	/// BuildTable places a cell through its columnOf delegate, not through the column field
	/// directly.
	/// </summary>
	internal sealed class Cell
	{
		public string text;

		public Affine transform;

		public int column;

		public int row;
	}

	internal sealed class Word2
	{
		public string label;

		public Affine bounds;

		public double confidence;
	}

	/// <summary>
	/// All three lists start empty, so callers can add to them without first checking for null.
	/// </summary>
	internal sealed class ChromatogramTrace
	{
		public Affine transform;

		public List<Cell> cells = new List<Cell>();

		public List<Affine> boxes = new List<Affine>();

		public List<Word2> words = new List<Word2>();
	}


	internal sealed class Span
	{
		public string key;

		public double startValue;

		public double endValue;

		/// <summary>
		/// Takes the plain average of the two ends. For example, start 10 and end 20 give 15, and
		/// start 20 and end 10 give 15 as well, so the order of the ends does not matter.
		/// </summary>
		public double Midpoint
		{
			get
			{
				return (startValue + endValue) / 2.0;
			}
		}
	}

	/// <summary>
	/// Each slot holds an index, and -1 means the slot was not found.
	/// </summary>
	private sealed class Anchors
	{
		public int first = -1;

		public int second = -1;

		public int third = -1;

		public int fourth = -1;

		public int fifth = -1;

		public int sixth = -1;

		public int seventh = -1;

		public int eighth = -1;

		public int ninth = -1;

		/// <summary>
		/// Requires first and second to be set and to differ, plus at least one of third, fourth or
		/// seventh. For example, first=2, second=5, third=-1, fourth=-1, seventh=0 is complete,
		/// while first=3, second=3 is never complete. The fifth, sixth, eighth and ninth slots are
		/// not consulted.
		/// </summary>
		public bool IsComplete
		{
			get
			{
				return first >= 0 && second >= 0 && second != first && (third >= 0 || fourth >= 0 || seventh >= 0);
			}
		}
	}

	/// <summary>
	/// Filled by AddEntry. parts holds the expanded tokens, normalized joins the raw filtered
	/// tokens, and compact joins the expanded parts, so normalized and compact differ only where
	/// expansion changed a token.
	/// </summary>
	private sealed class Entry
	{
		public string text;

		public string key;

		public string[] parts;

		public string normalized;

		public string compact;

		public bool isHeader;

		public bool isFooter;

		public bool isTotal;
	}

	/// <summary>
	/// count grows only for entries that AddEntry actually indexed. Both maps use ordinal
	/// comparison, so their keys are case-sensitive.
	/// </summary>
	private sealed class Index
	{
		public int count;

		/// <summary>
		/// Despite its name, keys here are whole parts of four or more characters, not prefixes of
		/// them.
		/// </summary>
		public readonly Dictionary<string, List<Entry>> byPrefix = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);

		/// <summary>
		/// Keys here are the first four characters of normalized or compact, for any of the two
		/// that is at least ten characters long.
		/// </summary>
		public readonly Dictionary<string, List<Entry>> byCode = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
	}

	/// <summary>
	/// Both reference regexes ignore case and are compiled once for the life of the process.
	/// </summary>
	private static readonly Regex ReferenceRegex = new Regex(StringTable.CachedString624(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private static readonly Regex ReferenceSplitter = new Regex(StringTable.CachedString625(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// Membership uses ordinal comparison, so a word must match in case to count as ignored.
	/// </summary>
	internal static readonly HashSet<string> ignoredWords = new HashSet<string>(StringComparer.Ordinal)
	{
		StringTable.CachedString626(), StringTable.CachedString627(), StringTable.CachedString628(), StringTable.CachedString629(), StringTable.CachedString630(), StringTable.CachedString631(), StringTable.CachedString632(), StringTable.CachedString633(), StringTable.CachedString634(), StringTable.CachedString635(),
		StringTable.DecodedString350(), StringTable.CachedString636(), StringTable.CachedString637(), StringTable.CachedString638(), StringTable.CachedString639(), StringTable.CachedString640(), StringTable.CachedString641(), StringTable.CachedString642(), StringTable.CachedString643(), StringTable.CachedString644(),
		StringTable.CachedString645(), StringTable.CachedString646(), StringTable.CachedString647(), StringTable.CachedString648(), StringTable.CachedString649(), StringTable.CachedString650(), StringTable.CachedString651(), StringTable.CachedString652(), StringTable.CachedString653(), StringTable.CachedString654(),
		StringTable.CachedString655(), StringTable.CachedString656(), StringTable.CachedString657(), StringTable.CachedString658(), StringTable.CachedString659(), StringTable.CachedString660(), StringTable.CachedString661(), StringTable.CachedString662()
	};

	/// <summary>
	/// This is a mutable static, so its value is shared by every caller of the class rather than
	/// kept per parse.
	/// </summary>
	private static string currentSource = StringTable.DecodedString35();

	private static readonly string[] ExcludedTerms = new string[14]
	{
		StringTable.CachedString663(), StringTable.CachedString664(), StringTable.CachedString665(), StringTable.CachedString666(), StringTable.CachedString667(), StringTable.CachedString668(), StringTable.CachedString669(),
		StringTable.CachedString670(), StringTable.CachedString671(), StringTable.CachedString672(), StringTable.CachedString673(), StringTable.CachedString674(), StringTable.CachedString675(), StringTable.CachedString676()
	};

	private static readonly Random random = new Random();

	/// <summary>
	/// Some values here also appear in ignoredWords and keywordSet. A collection initializer calls
	/// HashSet.Add, which ignores a repeated value, so overlapping entries do not throw.
	/// </summary>
	private static readonly HashSet<string> abbreviations = new HashSet<string>(StringComparer.Ordinal)
	{
		StringTable.CachedString512(), StringTable.CachedString677(), StringTable.CachedString678(), StringTable.CachedString679(), StringTable.CachedString680(), StringTable.CachedString681(), StringTable.CachedString682(), StringTable.CachedString683(), StringTable.CachedString684(), StringTable.CachedString456(),
		StringTable.CachedString458(), StringTable.CachedString685(), StringTable.CachedString686(), StringTable.CachedString687(), StringTable.CachedString688(), StringTable.CachedString689(), StringTable.CachedString690(), StringTable.CachedString691(), StringTable.CachedString692(), StringTable.CachedString693(),
		StringTable.CachedString694(), StringTable.DecodedString347(), StringTable.DecodedString351(), StringTable.CachedString354(), StringTable.DecodedString350(), StringTable.CachedString695(), StringTable.CachedString696(), StringTable.CachedString455(), StringTable.CachedString697(), StringTable.CachedString698(),
		StringTable.CachedString699(), StringTable.CachedString700(), StringTable.CachedString701(), StringTable.CachedString702(), StringTable.CachedString703(), StringTable.CachedString704(), StringTable.CachedString705(), StringTable.CachedString706(), StringTable.CachedString707(), StringTable.GetString708(),
		StringTable.GetString709(), StringTable.GetString710(), StringTable.GetString711(), StringTable.GetString712(), StringTable.GetString713(), StringTable.GetString714(), StringTable.GetString715(), StringTable.GetString716(), StringTable.GetString717(), StringTable.GetString718(),
		StringTable.GetString719(), StringTable.GetString720(), StringTable.GetString721(), StringTable.GetString722(), StringTable.GetString723(), StringTable.GetString724(), StringTable.GetString725(), StringTable.GetString726(), StringTable.GetString727(), StringTable.GetString728(),
		StringTable.GetString729(), StringTable.GetString730(), StringTable.GetString731(), StringTable.GetString732(), StringTable.GetString733(), StringTable.GetString734(), StringTable.GetString735(), StringTable.GetString736(), StringTable.GetString737(), StringTable.GetString738(),
		StringTable.GetString739(), StringTable.CachedString650(), StringTable.CachedString651(), StringTable.GetString740(), StringTable.GetString741(), StringTable.GetString742(), StringTable.GetString743(), StringTable.GetString744(), StringTable.GetString745(), StringTable.GetString746(),
		StringTable.GetString747(), StringTable.GetString748(), StringTable.CachedString642(), StringTable.GetString749(), StringTable.CachedString643(), StringTable.CachedString641(), StringTable.GetString750(), StringTable.CachedString638(), StringTable.CachedString636(), StringTable.CachedString637(),
		StringTable.CachedString639(), StringTable.CachedString660(), StringTable.CachedString644(), StringTable.CachedString645(), StringTable.GetString751(), StringTable.GetString752(), StringTable.GetString753(), StringTable.GetString754(), StringTable.GetString755(), StringTable.GetString756(),
		StringTable.GetString757(), StringTable.GetString758(), StringTable.GetString759(), StringTable.GetString760(), StringTable.GetString761(), StringTable.GetString762(), StringTable.GetString763(), StringTable.GetString764(), StringTable.GetString765(), StringTable.GetString766(),
		StringTable.GetString767(), StringTable.GetString768(), StringTable.GetString769(), StringTable.GetString770(), StringTable.GetString771(), StringTable.GetString772(), StringTable.GetString773(), StringTable.GetString774(), StringTable.GetString775(), StringTable.GetString776(),
		StringTable.GetString777()
	};

	/// <summary>
	/// Unlike most regexes here, this one is case-sensitive.
	/// </summary>
	private static readonly Regex tokenPattern = new Regex(StringTable.GetString778(), RegexOptions.Compiled);

	/// <summary>
	/// Every entry in this set also appears in ignoredWords, so it is a subset of that set.
	/// </summary>
	internal static readonly HashSet<string> shortWords = new HashSet<string>(StringComparer.Ordinal)
	{
		StringTable.CachedString626(), StringTable.CachedString627(), StringTable.CachedString628(), StringTable.CachedString631(), StringTable.CachedString636(), StringTable.CachedString637(), StringTable.CachedString638(), StringTable.CachedString639(), StringTable.CachedString640(), StringTable.CachedString644(),
		StringTable.CachedString645()
	};

	/// <summary>
	/// There are 25 pairs, and several tags repeat with different start-mark arrays, so a single
	/// tag can be reached through more than one alternative. Array order is kept, which matters
	/// wherever the first hit wins.
	/// </summary>
	private static readonly (string Tag, string[] StartMark)[] keyPatterns = new (string, string[])[25]
	{
		(StringTable.GetString779(), new string[1] { StringTable.CachedString705() }),
		(StringTable.GetString780(), new string[1] { StringTable.CachedString706() }),
		(StringTable.GetString780(), new string[2] { StringTable.GetString781(), StringTable.GetString782() }),
		(StringTable.GetString783(), new string[1] { StringTable.GetString711() }),
		(StringTable.GetString783(), new string[2] { StringTable.GetString784(), StringTable.GetString782() }),
		(StringTable.GetString783(), new string[2] { StringTable.GetString785(), StringTable.GetString786() }),
		(StringTable.GetString787(), new string[1] { StringTable.GetString716() }),
		(StringTable.GetString788(), new string[1] { StringTable.GetString723() }),
		(StringTable.GetString789(), new string[1] { StringTable.GetString718() }),
		(StringTable.GetString790(), new string[1] { StringTable.GetString791() }),
		(StringTable.GetString790(), new string[2] { StringTable.GetString792(), StringTable.GetString793() }),
		(StringTable.GetString794(), new string[1] { StringTable.GetString795() }),
		(StringTable.GetString796(), new string[1] { StringTable.GetString797() }),
		(StringTable.GetString798(), new string[1] { StringTable.GetString724() }),
		(StringTable.GetString799(), new string[1] { StringTable.GetString719() }),
		(StringTable.GetString799(), new string[1] { StringTable.GetString800() }),
		(StringTable.GetString801(), new string[1] { StringTable.GetString802() }),
		(StringTable.GetString803(), new string[1] { StringTable.GetString717() }),
		(StringTable.GetString804(), new string[1] { StringTable.GetString713() }),
		(StringTable.GetString805(), new string[1] { StringTable.GetString714() }),
		(StringTable.GetString806(), new string[1] { StringTable.GetString807() }),
		(StringTable.GetString808(), new string[1] { StringTable.GetString809() }),
		(StringTable.GetString810(), new string[1] { StringTable.GetString811() }),
		(StringTable.GetString812(), new string[1] { StringTable.GetString813() }),
		(StringTable.GetString814(), new string[2] { StringTable.GetString815(), StringTable.GetString816() })
	};

	/// <summary>
	/// Several keys share one target value. An index initializer uses the indexer setter, so a
	/// repeated key would overwrite the earlier value instead of throwing.
	/// </summary>
	private static readonly Dictionary<string, string> AbbreviationMap = new Dictionary<string, string>(StringComparer.Ordinal)
	{
		[StringTable.GetString817()] = StringTable.CachedString632(),
		[StringTable.CachedString633()] = StringTable.CachedString632(),
		[StringTable.GetString818()] = StringTable.CachedString632(),
		[StringTable.GetString819()] = StringTable.CachedString632(),
		[StringTable.CachedString650()] = StringTable.CachedString651(),
		[StringTable.GetString820()] = StringTable.CachedString651(),
		[StringTable.GetString821()] = StringTable.CachedString651(),
		[StringTable.GetString822()] = StringTable.CachedString651(),
		[StringTable.GetString823()] = StringTable.CachedString651(),
		[StringTable.GetString824()] = StringTable.CachedString651(),
		[StringTable.GetString825()] = StringTable.CachedString651(),
		[StringTable.GetString826()] = StringTable.CachedString648(),
		[StringTable.GetString827()] = StringTable.CachedString648(),
		[StringTable.GetString828()] = StringTable.CachedString648(),
		[StringTable.GetString829()] = StringTable.CachedString648(),
		[StringTable.CachedString653()] = StringTable.CachedString652(),
		[StringTable.GetString830()] = StringTable.CachedString652(),
		[StringTable.CachedString659()] = StringTable.CachedString658()
	};

	private static readonly Regex NumericAddressPattern = new Regex(StringTable.GetString831(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private static readonly Regex AlphaAddressPattern = new Regex(StringTable.GetString832(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private static readonly Regex ExcludedAddressPattern = new Regex(StringTable.GetString833(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private static readonly Regex ExclusionPattern = new Regex(StringTable.GetString834(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// Compiled without IgnoreCase, so it matches case-sensitively.
	/// </summary>
	internal static readonly Regex MarkerPattern = new Regex(StringTable.GetString835(), RegexOptions.Compiled);

	/// <summary>
	/// Each of the 28 keys maps to one or two aliases, and one key lists itself as its own alias.
	/// </summary>
	private static readonly Dictionary<string, string[]> MarkerAliases = new Dictionary<string, string[]>(StringComparer.Ordinal)
	{
		[StringTable.GetString836()] = new string[1] { StringTable.GetString837() },
		[StringTable.GetString838()] = new string[1] { StringTable.GetString838() },
		[StringTable.GetString839()] = new string[1] { StringTable.GetString840() },
		[StringTable.GetString841()] = new string[2] { StringTable.GetString842(), StringTable.GetString843() },
		[StringTable.GetString844()] = new string[2] { StringTable.GetString845(), StringTable.GetString846() },
		[StringTable.GetString847()] = new string[1] { StringTable.GetString848() },
		[StringTable.GetString849()] = new string[1] { StringTable.GetString850() },
		[StringTable.GetString851()] = new string[1] { StringTable.GetString852() },
		[StringTable.GetString853()] = new string[2] { StringTable.GetString854(), StringTable.GetString855() },
		[StringTable.GetString856()] = new string[1] { StringTable.GetString857() },
		[StringTable.GetString858()] = new string[1] { StringTable.GetString859() },
		[StringTable.GetString860()] = new string[2] { StringTable.GetString861(), StringTable.GetString862() },
		[StringTable.GetString863()] = new string[2] { StringTable.GetString864(), StringTable.GetString865() },
		[StringTable.GetString866()] = new string[1] { StringTable.GetString867() },
		[StringTable.GetString868()] = new string[1] { StringTable.GetString869() },
		[StringTable.GetString870()] = new string[1] { StringTable.GetString871() },
		[StringTable.GetString872()] = new string[1] { StringTable.GetString873() },
		[StringTable.GetString874()] = new string[1] { StringTable.GetString875() },
		[StringTable.GetString876()] = new string[1] { StringTable.GetString877() },
		[StringTable.GetString878()] = new string[1] { StringTable.GetString879() },
		[StringTable.GetString880()] = new string[2] { StringTable.GetString881(), StringTable.GetString882() },
		[StringTable.GetString883()] = new string[2] { StringTable.GetString884(), StringTable.GetString885() },
		[StringTable.GetString886()] = new string[1] { StringTable.GetString887() },
		[StringTable.GetString888()] = new string[1] { StringTable.GetString889() },
		[StringTable.GetString890()] = new string[1] { StringTable.GetString891() },
		[StringTable.GetString892()] = new string[1] { StringTable.GetString893() },
		[StringTable.GetString894()] = new string[1] { StringTable.GetString895() },
		[StringTable.GetString896()] = new string[2] { StringTable.GetString897(), StringTable.GetString898() }
	};

	/// <summary>
	/// All four values also appear in abbreviations.
	/// </summary>
	private static readonly HashSet<string> keywordSet = new HashSet<string>(StringComparer.Ordinal) { StringTable.CachedString641(), StringTable.CachedString642(), StringTable.CachedString643(), StringTable.GetString749() };

	/// <summary>
	/// Lookups ignore case here. Because this uses the indexer setter, two keys that differ only in
	/// case would leave the last value. One key maps to itself.
	/// </summary>
	private static readonly Dictionary<string, string> caseInsensitiveMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		[StringTable.CachedString706()] = StringTable.GetString780(),
		[StringTable.GetString899()] = StringTable.GetString780(),
		[StringTable.GetString900()] = StringTable.GetString780(),
		[StringTable.GetString901()] = StringTable.GetString780(),
		[StringTable.CachedString705()] = StringTable.GetString779(),
		[StringTable.GetString721()] = StringTable.GetString779(),
		[StringTable.GetString902()] = StringTable.GetString779(),
		[StringTable.GetString709()] = StringTable.GetString903(),
		[StringTable.GetString904()] = StringTable.GetString903(),
		[StringTable.GetString708()] = StringTable.GetString903(),
		[StringTable.GetString711()] = StringTable.GetString783(),
		[StringTable.GetString905()] = StringTable.GetString783(),
		[StringTable.GetString712()] = StringTable.GetString814(),
		[StringTable.GetString906()] = StringTable.GetString814(),
		[StringTable.GetString715()] = StringTable.GetString715(),
		[StringTable.GetString713()] = StringTable.GetString804(),
		[StringTable.GetString907()] = StringTable.GetString908(),
		[StringTable.GetString909()] = StringTable.GetString910(),
		[StringTable.GetString911()] = StringTable.GetString912()
	};

	/// <summary>
	/// Holds 27 format strings, one of which is the same StringTable value that IsDateCode parses
	/// with.
	/// </summary>
	private static readonly string[] dateFormats = new string[27]
	{
		StringTable.DecodedString55(), StringTable.GetString913(), StringTable.DecodedString106(), StringTable.GetString914(), StringTable.GetString915(), StringTable.GetString916(), StringTable.GetString917(), StringTable.GetString918(), StringTable.GetString919(), StringTable.DecodedString167(),
		StringTable.GetString920(), StringTable.GetString921(), StringTable.GetString922(), StringTable.GetString923(), StringTable.GetString924(), StringTable.GetString925(), StringTable.GetString926(), StringTable.GetString927(), StringTable.GetString928(), StringTable.GetString929(),
		StringTable.GetString930(), StringTable.GetString931(), StringTable.GetString932(), StringTable.GetString933(), StringTable.GetString934(), StringTable.GetString935(), StringTable.GetString936()
	};

	private static readonly Regex codePattern = new Regex(StringTable.GetString937(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private static readonly Regex numberNoiseRegex = new Regex(StringTable.GetString938(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private static readonly Regex datePattern = new Regex(StringTable.GetString939(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// The static Regex.IsMatch builds the pattern through the regex cache rather than a stored
	/// field, and it throws ArgumentNullException for null text.
	/// </summary>
	internal static bool MatchesPattern(string text)
	{
		return Regex.IsMatch(text, StringTable.GetString940());
	}

	/// <summary>
	/// The first data row repeats the headers, and each later row comes from one List&lt;Group&gt;,
	/// with pages flattened in order. A cell whose columnOf is negative is dropped, and an index at
	/// or beyond headers.Count throws. Cells that land in the same column are merged through
	/// JoinTokens, with the last argument true only for joinColumn. For example, two cells in
	/// column 2 with texts A and B produce JoinTokens(JoinTokens(null, A, ...), B, ...).
	/// </summary>
	private static DataTable BuildTable(List<string> headers, List<List<List<Group>>> pages, Func<Cell, int> columnOf, int joinColumn)
	{
		DataTable dataTable = new DataTable();
		foreach (string item in headers)
		{
			// The loop variable is not used. The loop only adds one unnamed column per header,
			// which DataTable names and types with its defaults.
			dataTable.Columns.Add();
		}
		dataTable.Rows.Add(headers.Select((string d) => d).ToArray());
		IEnumerable<List<Group>> enumerable = pages.SelectMany((List<List<Group>> d) => d);
		foreach (List<Group> row in enumerable)
		{
			// A fresh array per row means a column with no cells stays null in that row.
			string[] array = new string[headers.Count];
			foreach (Group group in row)
			{
				foreach (Cell cell in group.items)
				{
					int num = columnOf(cell);
					if (num >= 0)
					{
						array[num] = JoinTokens(array[num], cell.text, num == joinColumn);
					}
				}
			}
			dataTable.Rows.Add(array.Select((string d) => d).ToArray());
		}
		return dataTable;
	}

	/// <summary>
	/// Operator precedence halves only the average, not the sum. For example, score 10 and an
	/// average of 4 give 10 + 2 = 12.
	/// </summary>
	private static double AverageScore(Group group)
	{
		return group.score + group.items.Average(LambdaCache.Instance.BlockBottomValueOf) / 2.0;
	}

	/// <summary>
	/// Counts separators outside double quotes and adds one. For example, a,"b,c",d gives 3 and an
	/// empty line gives 1. A doubled quote toggles twice, so it leaves the state unchanged, while
	/// an unmatched quote hides every later separator.
	/// </summary>
	internal static int CountFields(string line, char separator)
	{
		int num = 1;
		bool flag = false;
		string text = line;
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if (c == '"')
			{
				flag = !flag;
			}
			else if (c == separator && !flag)
			{
				num++;
			}
		}
		return num;
	}

	/// <summary>
	/// Null is replaced by a StringTable value before upper-casing, so a null input does not throw.
	/// ToUpperInvariant makes the result independent of the current culture.
	/// </summary>
	internal static string NormalizeText(string text)
	{
		return Regex.Replace((text ?? StringTable.DecodedString35()).ToUpperInvariant(), StringTable.GetString941(), StringTable.DecodedString35());
	}

	/// <summary>
	/// For example, -3 gives 0 and 5 gives 5.
	/// </summary>
	internal static int ClampNonNegative(int value)
	{
		if (value >= 0)
		{
			return value;
		}
		return 0;
	}

	/// <summary>
	/// Joins at most the first ten indexes and appends a StringTable suffix only when there are
	/// more. For example, 12 indexes show 10 plus the suffix, while exactly 10 show no suffix.
	/// </summary>
	internal static string FormatIndexList(List<int> indexes)
	{
		return string.Join(StringTable.CachedString433(), indexes.Take(10)) + ((indexes.Count > 10) ? StringTable.CachedString434() : StringTable.DecodedString35());
	}

	/// <summary>
	/// For each adjacent pair, m is the earlier item when forward is true and the later one
	/// otherwise. num counts pairs where m2.Discount ≈ m.Discount + m.Total − m.Tax, and num2
	/// counts pairs where m2.Discount ≈ m.Discount − m.Total + m.Tax. For example, with m.Discount
	/// 100, Total 30, Tax 0 and m2.Discount 130, num is incremented. A list with fewer than two
	/// items returns (0, 0).
	/// </summary>
	private static (int, int) CountParallelSegments(bool forward, ref ItemList list)
	{
		int num = 0;
		int num2 = 0;
		for (int i = 1; i < list.Items.Count; i++)
		{
			UsageReport m = (forward ? list.Items[i - 1] : list.Items[i]);
			UsageReport m2 = (forward ? list.Items[i] : list.Items[i - 1]);
			// The 0.011 tolerance allows about a cent of rounding difference in the sums.
			if (Math.Abs(m2.Discount - m.Total + m.Tax - m.Discount) < 0.011)
			{
				num++;
			}
			if (Math.Abs(m2.Discount + m.Total - m.Tax - m.Discount) < 0.011)
			{
				num2++;
			}
		}
		return (num, num2);
	}

	internal static bool IsDateCode(UsageReport report)
	{
		DateTime result;
		// A null Title makes ?.Length null, which is not equal to 8, so the method returns false
		// without parsing. The exact-format parse under the invariant culture rejects anything
		// that is not an exact match.
		return report.Title?.Length == 8 && DateTime.TryParseExact(report.Title, StringTable.DecodedString167(), CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
	}

	/// <summary>
	/// Holds when balance + Tax − Total equals Discount within 0.011. For example, balance 100, Tax
	/// 0, Total 30 and Discount 70 give 0, so it matches.
	/// </summary>
	internal static bool IsForwardMatch(double balance, UsageReport report)
	{
		return Math.Abs(balance + report.Tax - report.Total - report.Discount) < 0.011;
	}

	/// <summary>
	/// This is the mirror of IsForwardMatch, with Total and Tax swapped. For example, balance 70,
	/// Total 30, Tax 0 and Discount 100 give 0, so it matches.
	/// </summary>
	internal static bool IsBackwardMatch(double balance, UsageReport report)
	{
		return Math.Abs(balance + report.Total - report.Tax - report.Discount) < 0.011;
	}

	/// <summary>
	/// A forward match always wins. A backward match is accepted only when the report is already in
	/// visited, and anything else returns false.
	/// </summary>
	private static bool IsMatchOrContained(double balance, UsageReport report, ref VisitedSet visited)
	{
		if (!IsForwardMatch(balance, report))
		{
			if (visited.Items.Contains(report))
			{
				return IsBackwardMatch(balance, report);
			}
			return false;
		}
		return true;
	}

	internal static long ToHundredths(double value)
	{
		// Math.Round rounds half to even by default, so 0.125 becomes 12.5 and then 12, while
		// 0.135 becomes 13.5 and then 14, assuming the product is exact.
		return (long)Math.Round(value * 100.0);
	}

	/// <summary>
	/// Creates the list the first time a key is seen. Entry does not override Equals, so Contains
	/// compares references, and one entry is kept once per key however often it is added.
	/// </summary>
	private static void AddToIndex(Dictionary<string, List<Entry>> index, string key, Entry entry)
	{
		List<Entry> value;
		if (!index.TryGetValue(key, out value))
		{
			index[key] = (value = new List<Entry>());
		}
		if (!value.Contains(entry))
		{
			value.Add(entry);
		}
	}

	private static void AddEntry(string text, string key, bool isHeader, bool isFooter, bool isTotal, ref ItemHolder holder)
	{
		// A blank text or key skips the entry entirely. It is neither counted nor indexed.
		if (!string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(key))
		{
			List<string> list = FilterTokens(key);
			// At least two non-blank tokens are required, so single-word keys are never indexed.
			if (list.Count((string token) => !string.IsNullOrWhiteSpace(token)) >= 2)
			{
				Entry entry = new Entry();
				entry.text = text;
				// Only the stored key is trimmed. The tokens above come from the untrimmed key.
				entry.key = key.Trim();
				entry.parts = list.Select((string token) => ExpandAbbreviation(token)).ToArray();
				entry.normalized = string.Concat(list);
				entry.isHeader = isHeader;
				entry.isFooter = isFooter;
				entry.isTotal = isTotal;
				Entry obj = entry;
				obj.compact = string.Concat(obj.parts);
				// An entry whose joined raw tokens are shorter than eight characters is built and
				// then discarded, and count does not change for it.
				if (obj.normalized.Length >= 8)
				{
					string[] array = obj.parts;
					foreach (string part in array)
					{
						// A part must be at least four characters long to be indexed.
						if (part.Length >= 4)
						{
							AddToIndex(holder.Item.byPrefix, part, obj);
						}
					}
					// When normalized and compact share their first four characters, AddToIndex
					// keeps the entry once under that key. For example, ABCDEFGHIJ and ABCDWXYZQR
					// both file it under ABCD.
					string[] codeKeys = new string[2] { obj.normalized, obj.compact };
					foreach (string codeKey in codeKeys)
					{
						if (codeKey.Length >= 10)
						{
							AddToIndex(holder.Item.byCode, codeKey.Substring(0, 4), obj);
						}
					}
					holder.Item.count++;
				}
			}
		}
	}

	internal static bool ContainsWholeWord(string text, string word)
	{
		// Regex.Escape makes any metacharacters in word match literally, while the surrounding
		// StringTable pattern decides what counts as a word edge.
		return Regex.IsMatch(text, StringTable.GetString942() + Regex.Escape(word) + StringTable.GetString943());
	}
}
