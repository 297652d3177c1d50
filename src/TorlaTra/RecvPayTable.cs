/*
 * Records a receipt or payment transaction and updates the customer ledger. InsertRow_Biz
 * validates the row, then InsertTable writes it to the receive table (SALE) or the payment table
 * (BUY) and writes the generated key back into the row. After that it updates the customer's
 * balance column and then the point total. The point change is use minus save, and in EDIT mode it
 * is offset by the old net that GetOldPoint loads into a field. Values placed in the hand-built
 * WHERE clauses pass through EscapeSqlValue.
 */
using System;
using System.Text;

using MjLib.DB;
using System.Data;

namespace TorlaTra
{
	class RecvPayTable : TableBase
	{
		private const int CODE_MIN = 1;
		private const int CODE_MAX = 1000000;

		private const string RECEIVE_TABLE_NAME = "receive";
		private const string RECEIVE_TABLE_PK = "code";

		private const string PAYMENT_TABLE_NAME = "payment";
		private const string PAYMENT_TABLE_PK = "code";

		private const string CODE_TABLE_PK = "code";
		private const string CUSTOMERS_TABLE_NAME = "customer";

		/// <summary>
		/// Holds the net points (usepoint minus savepoint) of a stored receive row. GetOldPoint
		/// loads it, and UpdateTable_Customers_Point subtracts it only in EDIT mode. It stays 0.0
		/// until loaded.
		/// </summary>
		private double m_dOldPoint_Save;


		public RecvPayTable(Database _db)
			: base(_db, RECEIVE_TABLE_NAME, RECEIVE_TABLE_PK, true)
		{
			m_dOldPoint_Save = 0.0;
		}

		public override bool InsertRow(DataRow _dtRow, bool _isCheckedValidity = false)
		{
			return true;
		}

		public override bool UpdateRow(DataRow _dtRow, bool _isCheckedValidity = false)
		{
			return true;
		}

		public override bool DeleteRow(string _code, bool _isCheckedValidity = false)
		{
			return true;
		}


		#region Business Logic
		/// <summary>
		/// Payment 업무 로직: 테이블에 입력(INSERT) => 고객원장 누적금액 변경 => 고객원장 포인트 변경
		/// </summary>
		/// <param name="_dtRow"></param>
		/// <returns></returns>
		public bool InsertRow_Biz(System.Data.DataRow _dtRow, bool _isCheckedValidity = false, BizMode _bizMode = BizMode.BOTH, bool bB_logcode = false)
		{
			// The steps stop at the first failure and return false; this method does not undo rows
			// already changed by earlier steps.
			if (!_isCheckedValidity && !IsValidInput(SaveMode.ADDNEW, _dtRow)) return false;
			if (!InsertTable(_dtRow , _bizMode, bB_logcode)) return false;
			if (!UpdateTable_Customers(_dtRow ,_bizMode))   return false;
			if (!UpdateTable_Customers_Point(_dtRow , SaveMode.ADDNEW))	return false;
			return true;
		}

		private bool InsertTable(DataRow _dtRow , BizMode _bizMode , bool bB_logcode = false)
		{
			string _sql = string.Empty;
			StringBuilder sb = new StringBuilder();

			DateTime _dt;
			string _dealdate = string.Empty;
			string _expiredate = string.Empty;

			string _logcode = "";

			if (bB_logcode)
			{
				_logcode = ", b_logcode";
			}

			// SALE writes to receive with an extra ret_pair_code column, and BUY writes to
			// payment. The values appended below must follow the same column order, with the
			// optional b_logcode last.
			if (_bizMode == BizMode.SALE)
			{
                _sql = string.Format("INSERT INTO {0} (ocode, dealdate, ccode, type, amount, dc, fee, savepoint, usepoint, subcode, submemo, expiredate, regucode,bigo, deallistno, gcode, input_type, userstype, ret_pair_code, createdate {1}) VALUES (", RECEIVE_TABLE_NAME, _logcode);
			}
			else if (_bizMode == BizMode.BUY)
			{
                _sql = string.Format("INSERT INTO {0} (ocode, dealdate, ccode, type, amount, dc, fee, savepoint, usepoint, subcode, submemo, expiredate, regucode,bigo, deallistno, gcode, input_type, userstype, createdate {1}) VALUES (", PAYMENT_TABLE_NAME , _logcode);
			}
			
			m_db.InsertAppendN(sb, _dtRow["ocode"]);

			if (_dtRow["dealdate"].ToString() != string.Empty)
			{
				// Only the first 10 characters of the value's text are kept, then parsed and
				// re-formatted as yyyy-MM-dd.
				_dealdate = _dtRow["dealdate"].ToString().Substring(0, 10);

				_dt = Convert.ToDateTime(_dealdate);

				if (_dt != DateTime.MinValue)
					_dealdate = _dt.ToString("yyyy-MM-dd");

				m_db.InsertAppendA(sb, _dealdate);
			}
			else
			{
				m_db.InsertAppendA(sb, null);
			}

			m_db.InsertAppendA(sb, _dtRow["ccode"]);
			m_db.InsertAppendN(sb, _dtRow["type"]);
			m_db.InsertAppendN(sb, _dtRow["amount"]);
			m_db.InsertAppendN(sb, _dtRow["dc"]);
			m_db.InsertAppendN(sb, _dtRow["fee"]);
			m_db.InsertAppendN(sb, _dtRow["savepoint"]);
            m_db.InsertAppendN(sb, _dtRow["usepoint"]);
			m_db.InsertAppendA(sb, _dtRow["subcode"]);
			m_db.InsertAppendA(sb, _dtRow["submemo"]);

			if (_dtRow["expiredate"].ToString() != string.Empty)
			{
				_expiredate = _dtRow["expiredate"].ToString();

				_dt = Convert.ToDateTime(_expiredate);
				if (_dt != DateTime.MinValue)
					_expiredate = _dt.ToString("yyyy-MM-dd");

				m_db.InsertAppendD(sb, _expiredate);
			}
			else
			{
				// A missing expiry date is stored as the literal '0000-00-00'.
				m_db.InsertAppendA(sb, "0000-00-00");
			}

			m_db.InsertAppendA(sb, _dtRow["regucode"]);

			m_db.InsertAppendA(sb, _dtRow["bigo"]);

			if (_dtRow["deallistno"].ToString() != string.Empty)
			{
				m_db.InsertAppendN(sb, _dtRow["deallistno"]);
			}
			else
			{
				// An empty deallistno, including the DBNull set by GetNewRow, is passed as the
				// literal ''.
				m_db.InsertAppendN(sb, "''");
			}

			m_db.InsertAppendN(sb, _dtRow["gcode"]);
			m_db.InsertAppendN(sb, _dtRow["input_type"]);
			m_db.InsertAppendA(sb, _dtRow["userstype"]);

			if (_bizMode == BizMode.SALE)
			{
				m_db.InsertAppendN(sb, _dtRow["ret_pair_code"]);
			}

			m_db.InsertAppendN(sb, "NOW()");

			if (bB_logcode)
			{
				m_db.InsertAppendN(sb, _dtRow["b_logcode"]);
			}

			sb.Append(")");

			_sql += sb.ToString();

			if (m_db.ExecuteNonQuerySilent(_sql) <= 0)
				return false;


			// 마지막 ID 가져오기
			int _lastInsertID = m_db.GetLastInsertID();

			// The generated id is written back into the caller's row under the key field, so the
			// caller sees the new key.
			_dtRow[KeyField] = _lastInsertID;
            

			return true;
		}

		private static string EscapeSqlValue(object _value)
		{
			// Doubles backslashes and single quotes for use inside a quoted literal, so a'b
			// becomes a''b; null becomes an empty string.
			if (_value == null) return string.Empty;

			return _value.ToString().Replace("\\", "\\\\").Replace("'", "''");
		}

		private void GetOldPoint(System.Data.DataRow _dtRow)
		{
			string sql = string.Empty;
			string _wcode = string.Empty;


			// Reads only from the receive table and uses GVar.Db rather than m_db. An empty scalar
			// result resets the stored value to 0.
			sql = " select usepoint - `savepoint` as oldpoint from receive";
			sql += " WHERE nidx = '" + EscapeSqlValue(_dtRow["nidx"]) + "'";
			sql += " and ccode = '" + EscapeSqlValue(_dtRow["ccode"]) + "'";

            _wcode = GVar.Db.ExecuteScalar(sql, true);
            if (_wcode == "")
            {
                m_dOldPoint_Save = 0;
                return;
            }

			m_dOldPoint_Save = double.Parse(_wcode);
		}

		private bool UpdateTable_Customers(System.Data.DataRow _dtRow , BizMode _bizMode)
		{
			string _sql = string.Empty;
			StringBuilder sb = new StringBuilder();

			_sql = "UPDATE customer SET ";

			// The balance column depends on the mode: curn_baln_sale for SALE and curn_baln_buy
			// for BUY. The customer row is matched by the transaction's ccode.
			if (_bizMode == BizMode.SALE)
			{
				m_db.UpdateAppendN(sb, _dtRow, "curn_baln_sale");
			}
			else if (_bizMode == BizMode.BUY)
			{
				m_db.UpdateAppendN(sb, _dtRow, "curn_baln_buy");
			}

			m_db.UpdateAppendA(sb, "lastmodify", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

			sb.AppendFormat(" WHERE {0} = '{1}'", "code", EscapeSqlValue(_dtRow["ccode"]));

			_sql += sb.ToString();

			// Zero affected rows, such as from an unmatched ccode, counts as a failure.
			if (m_db.ExecuteNonQuerySilent(_sql) <= 0)
				return false;

			return true;
		}

		private bool UpdateTable_Customers_Point(System.Data.DataRow _dtRow , TableBase.SaveMode _SaveMode)
		{
			string _sql = string.Empty;
			double _savepoint = 0.0;
			double _usedpoint = 0.0;
			double _oldpoint = 0.0;

			double _usepoint = double.Parse(_dtRow["usepoint"].ToString());
			_savepoint = double.Parse(_dtRow["savepoint"].ToString());

			if (_SaveMode == TableBase.SaveMode.EDIT)
				_oldpoint = m_dOldPoint_Save;



			// With usepoint 500 and savepoint 200, ADDNEW gives 300, so curnpoint drops by 300. In
			// EDIT mode with a stored old net of 100 it gives 200, so only the difference is
			// applied.
			_usedpoint = (_usepoint - _savepoint) - _oldpoint;

			StringBuilder sb = new StringBuilder();
			_sql = string.Empty;
			_sql = "UPDATE customer SET ";
			// Negating the value makes used points lower curnpoint and saved points raise it. A
			// negative amount is rendered as '+ -300'.
			_sql += " curnpoint = curnpoint + " + (-_usedpoint).ToString();
			_sql += ", ";
			m_db.UpdateAppendA(sb, "lastmodify", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			sb.AppendFormat(" WHERE {0} = '{1}'", "code", EscapeSqlValue(_dtRow["ccode"]));

			_sql += sb.ToString();

			if (m_db.ExecuteNonQuerySilent(_sql) <= 0)
				return false;

			return true;
		}
		#endregion


		public override bool IsValidInput(SaveMode _saveMode, DataRow _dtRow)
		{
			// Only the base validation can make this return false.
			if (!base.IsValidInput(_saveMode, _dtRow)) return false;

			if (_saveMode == SaveMode.ADDNEW)
			{
				if (_dtRow[KeyField] != DBNull.Value)
				{
				}
			}
			else if (_saveMode == SaveMode.EDIT)
			{
			}

			return true;
		}

        public override DataRow GetNewRow(DataTable _dtTable)
		{
			DataRow newRow = base.GetNewRow(_dtTable);
			// DBNull here makes InsertTable pass deallistno as '' unless the caller fills it in.
			newRow["deallistno"] = DBNull.Value;

			return newRow;
		}
	}
}
