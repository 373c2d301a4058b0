// Stand-in for ADODB (the recordsets Redemption's MAPITable.ExecSQL returns) and for the SQL that
// ExecSQL reads: an in-memory table over a folder's items (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ADODB
{
    public interface Recordset
    {
        bool EOF { get; }
        Fields Fields { get; }
        void MoveNext();
    }

    // The reverse of the real interop (there Recordset : _Recordset): the sync code passes a
    // _Recordset where a Recordset is expected.
    public interface _Recordset : Recordset
    {
    }

    public interface Fields
    {
        Field this[object index] { get; }
    }

    public interface Field
    {
        object Value { get; }
    }

    internal class MemRecordset : _Recordset, Fields
    {
        private readonly IList<string> m_columns;
        private readonly IList<object[]> m_rows;
        private int m_position;

        public MemRecordset(IList<string> columns, IList<object[]> rows)
        {
            m_columns = columns;
            m_rows = rows;
        }

        public bool EOF
        {
            get { return m_position >= m_rows.Count; }
        }

        public Fields Fields
        {
            get { return this; }
        }

        // By position or by column name (case-insensitive, quotes included).
        public Field this[object index]
        {
            get
            {
                int column = index is string
                    ? m_columns.ToList().FindIndex(c => string.Equals(c, (string)index, StringComparison.OrdinalIgnoreCase))
                    : Convert.ToInt32(index);
                if (column < 0 || column >= m_columns.Count)
                {
                    throw new ArgumentException(string.Format("Item '{0}' cannot be found in the collection.", index));
                }
                if (EOF)
                {
                    throw new InvalidOperationException("Either BOF or EOF is true.");
                }
                return new MemField(m_rows[m_position][column]);
            }
        }

        public void MoveNext()
        {
            if (EOF)
            {
                throw new InvalidOperationException("Either BOF or EOF is true.");
            }
            m_position++;
        }
    }

    internal class MemField : Field
    {
        public MemField(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }
}

namespace Redemption
{
    // "SELECT col, "tag", … FROM Folder [WHERE col=<integer>]" over the saved items of a folder.
    internal class MemSqlQuery
    {
        private static readonly Regex m_select = new Regex(
            "^\\s*SELECT\\s+(?<columns>.+?)\\s+FROM\\s+\\S+(\\s+WHERE\\s+(?<column>\"[^\"]*\"|\\w+)\\s*=\\s*(?<value>-?\\d+))?\\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private List<string> m_columns;
        private string m_whereColumn;
        private long m_whereValue;

        /// <summary>
        /// Only one query shape is parsed here: SELECT with a column list, FROM with any single
        /// word, and at most one WHERE that tests a plain or quoted column for equality with an
        /// integer. Anything else, such as AND, ORDER BY or a string literal, throws
        /// NotSupportedException. Redemption's ExecSQL accepts fuller SQL.
        /// </summary>
        public static MemSqlQuery Parse(string sql)
        {
            Match match = m_select.Match(sql ?? string.Empty);
            if (!match.Success)
            {
                throw new NotSupportedException(string.Format("SQL not supported: {0}", sql));
            }
            MemSqlQuery query = new MemSqlQuery();
            query.m_columns = SplitColumns(match.Groups["columns"].Value);
            if (match.Groups["column"].Success)
            {
                query.m_whereColumn = match.Groups["column"].Value;
                query.m_whereValue = long.Parse(match.Groups["value"].Value);
            }
            return query;
        }

        public ADODB.Recordset Run(IEnumerable<MemItem> items)
        {
            List<object[]> rows = new List<object[]>();
            foreach (MemItem item in items.ToList())
            {
                if (m_whereColumn != null && !IsEqual(item.GetColumn(m_whereColumn), m_whereValue))
                {
                    continue;
                }
                rows.Add(m_columns.Select(c => item.GetColumn(c)).ToArray());
            }
            return new ADODB.MemRecordset(m_columns, rows);
        }

        // A missing property never matches a restriction.
        private static bool IsEqual(object value, long expected)
        {
            if (value == null || value == DBNull.Value)
            {
                return false;
            }
            if (value is bool)
            {
                return ((bool)value ? 1 : 0) == expected;
            }
            if (value is Enum || value is IConvertible && !(value is string) && !(value is DateTime))
            {
                return Convert.ToInt64(value) == expected;
            }
            return false;
        }

        // Commas inside quoted tags do not split.
        private static List<string> SplitColumns(string text)
        {
            List<string> columns = new List<string>();
            int start = 0;
            bool quoted = false;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || (text[i] == ',' && !quoted))
                {
                    columns.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
                else if (text[i] == '"')
                {
                    quoted = !quoted;
                }
            }
            return columns;
        }
    }
}
