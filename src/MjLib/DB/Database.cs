/*
 * Keeps one MySQL connection open from construction until Close, and every query method runs on
 * it. Each query method catches any exception, prints a timestamped message with the failing SQL
 * to the console, and returns a fallback value instead of throwing: -1, null or an empty string.
 * The append helpers build comma-separated value lists or "field = value" lists in a caller's
 * StringBuilder. They format values with the invariant culture and quote them where asked.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text;
using MySqlConnector;

namespace MjLib.DB
{
	/// <summary>
	/// MySQL/MariaDB 연결 하나를 열어두고 쿼리를 실행한다.
	/// </summary>
	public class Database
	{
		private MySqlConnection m_conn;

		public Database(string _connectionString)
		{
			m_conn = new MySqlConnection(_connectionString);
			// Opening here means a bad connection string or an unreachable server throws from the
			// constructor, not from the first query.
			m_conn.Open();
		}

		public void Close()
		{
			m_conn.Close();
		}

		private void WriteError(string _sql, Exception _e)
		{
			Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 쿼리오류 " + _e.Message + Environment.NewLine + _sql);
		}

		public int ExecuteNonQuerySilent(string _sql)
		{
			try
			{
				using (MySqlCommand cmd = new MySqlCommand(_sql, m_conn))
					return cmd.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				WriteError(_sql, e);
				return -1;
			}
		}

		public DataTable GetDataTable(string _sql, bool _b1, bool _b2)
		{
			try
			{
				DataTable dt = new DataTable();
				using (MySqlDataAdapter da = new MySqlDataAdapter(_sql, m_conn))
					da.Fill(dt);
				return dt;
			}
			catch (Exception e)
			{
				WriteError(_sql, e);
				return null;
			}
		}

		public string ExecuteScalar(string _sql, bool _b1)
		{
			try
			{
				// Convert.ToString turns a DBNull result, such as MAX over no rows, into "", so an
				// empty result and a failed query look the same to callers.
				using (MySqlCommand cmd = new MySqlCommand(_sql, m_conn))
					return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
			}
			catch (Exception e)
			{
				WriteError(_sql, e);
				return "";
			}
		}

		public string GetMaxData(string _table, string _field, string _where, bool _b1)
		{
			return ExecuteScalar("SELECT MAX(" + _field + ") FROM " + _table + " WHERE " + _where, _b1);
		}

		public int GetRowCount(string _table, string _where, bool _b1)
		{
			int count;
			// A failed query yields "", which TryParse rejects, so -1 marks an error; "42" becomes
			// 42.
			if (!int.TryParse(ExecuteScalar("SELECT COUNT(*) FROM " + _table + " WHERE " + _where, _b1), out count))
				return -1;
			return count;
		}

		public int GetLastInsertID()
		{
			// Unlike GetRowCount, a failed query here throws, because int.Parse rejects "".
			return int.Parse(ExecuteScalar("SELECT LAST_INSERT_ID()", true));
		}

		private static void AppendSeparator(StringBuilder _sb)
		{
			// The comma goes only before non-first items, so appending 1 and then "a" to an empty
			// builder gives "1, 'a'".
			if (_sb.Length > 0)
				_sb.Append(", ");
		}

		/// <summary>값을 그대로 (NOW(), '', 숫자)</summary>
		private static string ValueN(object _value)
		{
			if (_value == null || _value == DBNull.Value) return "NULL";
			return Convert.ToString(_value, CultureInfo.InvariantCulture);
		}

		/// <summary>값을 따옴표로</summary>
		private static string ValueA(object _value)
		{
			// This check comes before quoting, so a null becomes bare NULL and not 'NULL'.
			if (_value == null || _value == DBNull.Value) return "NULL";
			// Input a\b'c becomes 'a\\b''c'.
			return "'" + ValueN(_value).Replace("\\", "\\\\").Replace("'", "''") + "'";
		}

		public void InsertAppendN(StringBuilder _sb, object _value)
		{
			AppendSeparator(_sb);
			_sb.Append(ValueN(_value));
		}

		public void InsertAppendA(StringBuilder _sb, object _value)
		{
			AppendSeparator(_sb);
			_sb.Append(ValueA(_value));
		}

		public void InsertAppendD(StringBuilder _sb, object _value)
		{
			InsertAppendA(_sb, _value);
		}

		public void UpdateAppendN(StringBuilder _sb, DataRow _dtRow, string _field)
		{
			AppendSeparator(_sb);
			// The value is read from the row's column of the same name, so _field must be a column
			// of that row's table.
			_sb.Append(_field + " = " + ValueN(_dtRow[_field]));
		}

		public void UpdateAppendA(StringBuilder _sb, string _field, object _value)
		{
			AppendSeparator(_sb);
			_sb.Append(_field + " = " + ValueA(_value));
		}
	}
}
