/*
 * Abstract base for table wrappers that share one Database and a key field name. Subclasses must
 * supply row insert, update and delete. They may override IsValidInput, which accepts every row by
 * default, and GetNewRow, which returns the given table's plain NewRow.
 */
using System.Data;

using MjLib.DB;

namespace TorlaTra
{
	abstract class TableBase
	{
		public enum SaveMode { ADDNEW, EDIT }

		public enum BizMode { SALE, BUY, BOTH }

		protected Database m_db;

		public string KeyField;

		public TableBase(Database _db, string _tableName, string _keyField, bool _useKey)
		{
			m_db = _db;
			KeyField = _keyField;
		}

		public abstract bool InsertRow(DataRow _dtRow, bool _isCheckedValidity = false);

		public abstract bool UpdateRow(DataRow _dtRow, bool _isCheckedValidity = false);

		public abstract bool DeleteRow(string _code, bool _isCheckedValidity = false);

		public virtual bool IsValidInput(SaveMode _saveMode, DataRow _dtRow)
		{
			return true;
		}

		public virtual DataRow GetNewRow(DataTable _dtTable)
		{
			return _dtTable.NewRow();
		}
	}
}
