// Stand-in for the tariff database server (SQL Server), which can't be had here: the tables it
// holds in memory, the seed file reader and the few statements the library sends.
namespace BelneLia.TariffDbServer
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;

	/// <summary>The column types the stand-in knows.</summary>
	public enum ColumnType { NVarChar, Int, Float, DateTime }

	/// <summary>One column: name, type, and whether it is an identity the server assigns on INSERT (largest + 1).</summary>
	public class TariffColumn
	{
		/// <summary>The column name.</summary>
		public string Name;
		/// <summary>The column type.</summary>
		public ColumnType Type;
		/// <summary>True for an identity.</summary>
		public bool Identity;
	}

	/// <summary>A SQL error, sent back to the client as an ERROR token.</summary>
	public class TariffSqlException : Exception
	{
		/// <summary>The SQL Server error number.</summary>
		public readonly int Number;

		/// <summary>Creates the error with its number and message.</summary>
		public TariffSqlException(int nNumber, string sMessage) : base(sMessage)
		{
			Number = nNumber;
		}
	}

	/// <summary>A table (columns and rows, an object array a row, DBNull for NULL), or the outcome of a statement.</summary>
	public class TariffTable
	{
		/// <summary>The columns in order (null in the outcome of a statement that does not select).</summary>
		public List<TariffColumn> Columns = new List<TariffColumn>();
		/// <summary>The rows (copies in the outcome of a SELECT).</summary>
		public List<object[]> Rows = new List<object[]>();
		/// <summary>In an outcome: the rows selected or affected.</summary>
		public int Count;
		/// <summary>In an outcome: the TDS CurCmd, 0xC1 select, 0xC3 insert, 0xC4 delete, 0xC5 update.</summary>
		public ushort CurCmd;
	}

	/// <summary>The tariff tables in memory and the statements the library runs on them.</summary>
	public class TariffTables
	{
		/// <summary>
		/// SELECT * FROM t, INSERT INTO t (cols) VALUES(vals), UPDATE t SET c = v, ... or DELETE [*] FROM t,
		/// each with an optional WHERE c = v (keywords case-insensitive). A value is ? or @name.
		/// </summary>
		private static readonly Regex s_oStatement = new Regex(@"^\s*(?:(?<verb>select)\s+\*\s+from\s+(?<table>\w+)"
			+ @"|(?<verb>insert)\s+(?:into\s+)?(?<table>\w+)\s*\((?<columns>[^)]*)\)\s*values\s*\((?<values>[^)]*)\)"
			+ @"|(?<verb>update)\s+(?<table>\w+)\s+set\s+(?<set>.+?)|(?<verb>delete)\s+(?:\*\s+)?from\s+(?<table>\w+))"
			+ @"(?:\s+where\s+(?<key>\w+)\s*=\s*(?<keyvalue>\S+?))?\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private readonly Dictionary<string, TariffTable> m_oTables = new Dictionary<string, TariffTable>(StringComparer.OrdinalIgnoreCase);
		private readonly object m_oLock = new object();

		#region Seeding
		/// <summary>Reads the tables from the seed file (format described at its top).</summary>
		public TariffTables(string sSeedPath)
		{
			TariffTable oTable = null;
			bool bHeader = false;
			foreach (string sLine in File.ReadAllLines(sSeedPath))
			{
				if (sLine.StartsWith("#"))
				{
					continue;
				}
				if (sLine.Trim().Length == 0)
				{
					oTable = null;
				}
				else if (sLine.StartsWith("table "))
				{
					m_oTables[sLine.Substring(6).Trim()] = oTable = new TariffTable();
					bHeader = true;
				}
				else if (bHeader)
				{
					foreach (string sField in sLine.Split('|'))
					{
						string[] aParts = sField.Trim().Split(':');
						oTable.Columns.Add(new TariffColumn { Name = aParts[0], Type = (ColumnType)Enum.Parse(typeof(ColumnType), aParts[1], true), Identity = aParts.Length > 2 });
					}
					bHeader = false;
				}
				else
				{
					string[] aFields = sLine.Split('|');
					oTable.Rows.Add(oTable.Columns.ConvertAll(oColumn => ConvertTo(oColumn, aFields[oTable.Columns.IndexOf(oColumn)])).ToArray());
				}
			}
		}
		#endregion

		#region Statements
		/// <summary>
		/// Runs one statement with its parameters (name and value, in order): ? takes the next one in
		/// order, @name the one of that name. Returns the outcome: for a SELECT, copies of the rows.
		/// </summary>
		public TariffTable Execute(string sSql, IList<KeyValuePair<string, object>> aParams)
		{
			Match oMatch = s_oStatement.Match(sSql);
			if (!oMatch.Success)
			{
				throw new TariffSqlException(102, "Incorrect syntax near '" + sSql.Trim().Split(' ')[0] + "'.");
			}
			int nNextParam = 0;
			Func<string, object> oValueOf = sToken =>
			{
				sToken = sToken.Trim();
				if (sToken == "?" && nNextParam < aParams.Count)
				{
					return aParams[nNextParam++].Value;
				}
				foreach (KeyValuePair<string, object> oParam in aParams)
				{
					if (sToken.StartsWith("@") && string.Equals(oParam.Key.TrimStart('@'), sToken.Substring(1), StringComparison.OrdinalIgnoreCase))
					{
						return oParam.Value;
					}
				}
				throw new TariffSqlException(137, "Must declare the scalar variable \"" + sToken + "\".");
			};
			string sVerb = oMatch.Groups["verb"].Value.ToLowerInvariant();
			TariffTable oResult = new TariffTable { Columns = null, CurCmd = (ushort)(sVerb == "select" ? 0xC1 : sVerb == "insert" ? 0xC3 : sVerb == "delete" ? 0xC4 : 0xC5) };
			lock (m_oLock)
			{
				TariffTable oTable;
				if (!m_oTables.TryGetValue(oMatch.Groups["table"].Value, out oTable))
				{
					throw new TariffSqlException(208, "Invalid object name '" + oMatch.Groups["table"].Value + "'.");
				}
				// Column and value pairs of INSERT and UPDATE, read in text order so that ? takes the parameters in order.
				Dictionary<int, object> oValues = new Dictionary<int, object>();
				string[] aColumns = oMatch.Groups["columns"].Value.Split(',');
				string[] aInsertValues = oMatch.Groups["values"].Value.Split(',');
				for (int nValue = 0; sVerb == "insert" && nValue < aColumns.Length; nValue++)
				{
					int nColumn = IndexOf(oTable, aColumns[nValue]);
					oValues[nColumn] = ConvertTo(oTable.Columns[nColumn], oValueOf(nValue < aInsertValues.Length ? aInsertValues[nValue] : ""));
				}
				foreach (string sAssignment in sVerb == "update" ? oMatch.Groups["set"].Value.Split(',') : new string[0])
				{
					int nColumn = IndexOf(oTable, sAssignment.Split('=')[0]);
					oValues[nColumn] = ConvertTo(oTable.Columns[nColumn], oValueOf(sAssignment.Substring(sAssignment.IndexOf('=') + 1)));
				}
				Predicate<object[]> oWhere = oRow => true;
				if (oMatch.Groups["key"].Success)
				{
					int nKey = IndexOf(oTable, oMatch.Groups["key"].Value);
					object oKey = ConvertTo(oTable.Columns[nKey], oValueOf(oMatch.Groups["keyvalue"].Value));
					// Text compares case-insensitively and without trailing spaces; NULL matches nothing.
					oWhere = oRow => oKey is string && oRow[nKey] is string
						? string.Equals(((string)oRow[nKey]).TrimEnd(' '), ((string)oKey).TrimEnd(' '), StringComparison.OrdinalIgnoreCase)
						: !(oKey is DBNull) && oKey.Equals(oRow[nKey]);
				}
				switch (sVerb)
				{
					case "select":
						oResult.Columns = oTable.Columns;
						oResult.Rows = oTable.Rows.FindAll(oWhere).ConvertAll(oRow => (object[])oRow.Clone());
						oResult.Count = oResult.Rows.Count;
						break;
					case "insert":
						// Columns not given are NULL; an identity gets the largest so far + 1.
						object[] oNewRow = new object[oTable.Columns.Count];
						for (int nColumn = 0; nColumn < oNewRow.Length; nColumn++)
						{
							oNewRow[nColumn] = oValues.ContainsKey(nColumn) ? oValues[nColumn]
								: oTable.Columns[nColumn].Identity ? (object)(oTable.Rows.Select(oRow => (int)oRow[nColumn]).DefaultIfEmpty().Max() + 1) : DBNull.Value;
						}
						oTable.Rows.Add(oNewRow);
						oResult.Count = 1;
						break;
					case "update":
						foreach (object[] oRow in oTable.Rows.FindAll(oWhere))
						{
							foreach (KeyValuePair<int, object> oValue in oValues)
							{
								oRow[oValue.Key] = oValue.Value;
							}
							oResult.Count++;
						}
						break;
					default:
						oResult.Count = oTable.Rows.RemoveAll(oWhere);
						break;
				}
			}
			return oResult;
		}

		/// <summary>Index of the named column (case-insensitive); error 207 if there is none.</summary>
		private static int IndexOf(TariffTable oTable, string sColumn)
		{
			int nIndex = oTable.Columns.FindIndex(oColumn => string.Equals(oColumn.Name, sColumn.Trim(), StringComparison.OrdinalIgnoreCase));
			if (nIndex < 0)
			{
				throw new TariffSqlException(207, "Invalid column name '" + sColumn.Trim() + "'.");
			}
			return nIndex;
		}

		/// <summary>Converts a value to the column's type (DBNull stays); error 245 if it can't.</summary>
		private static object ConvertTo(TariffColumn oColumn, object oValue)
		{
			if (oValue == null || oValue is DBNull)
			{
				return DBNull.Value;
			}
			try
			{
				switch (oColumn.Type)
				{
					case ColumnType.NVarChar:
						return oValue is DateTime ? ((DateTime)oValue).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(oValue, CultureInfo.InvariantCulture);
					case ColumnType.Int:
						return Convert.ToInt32(oValue, CultureInfo.InvariantCulture);
					case ColumnType.Float:
						return Convert.ToDouble(oValue, CultureInfo.InvariantCulture);
					default:
						return oValue is DateTime ? oValue : DateTime.Parse((string)oValue, CultureInfo.InvariantCulture);
				}
			}
			catch (Exception oException) when (oException is FormatException || oException is InvalidCastException || oException is OverflowException)
			{
				throw new TariffSqlException(245, "Conversion failed when converting '" + oValue + "' to " + oColumn.Type + ".");
			}
		}
		#endregion
	}
}
