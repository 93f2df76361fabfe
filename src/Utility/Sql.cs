/*
 * Builds a table-valued parameter that carries a list of GUIDs to SQL as the dbo.GuidIdList table
 * type, one row per GUID.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace Administration.Data.Utility
{
    public static class Sql
    {
        private const string ColumnId = "GuidId";
        private const string TypeName = "dbo.GuidIdList";

		public static SqlParameter GuidIdListParameter(string name, List<Guid> guids)
		{
            var dataTable = new DataTable();
			// This column name must match the column of the SQL table type.
			dataTable.Columns.Add(ColumnId);
			// An empty list gives a table with no rows, which is still sent as a valid parameter.
			foreach (var guid in guids)
			{
				var dataRow = dataTable.NewRow();
				dataRow[ColumnId] = guid;
				dataTable.Rows.Add(dataRow);
			}
			return new SqlParameter()
            {
                ParameterName = name,
                Value = dataTable,
                SqlDbType = SqlDbType.Structured,
                TypeName = TypeName
            };
        }
	}
}
