// Stand-in for the ExcelDataReader.DataSet package (not served): builds a DataSet, one table per
// sheet, from the served ExcelDataReader, with the first row as column names when asked.
using System.Data;

namespace ExcelDataReader;

/// <summary>
/// The library's class also has UseColumnDataType and FilterSheet; here every column is typed
/// object and no sheet is skipped.
/// </summary>
public class ExcelDataSetConfiguration
{
    public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
}

/// <summary>
/// The library's class also offers EmptyColumnNamePrefix, ReadHeaderRow, FilterRow and
/// FilterColumn.
/// </summary>
public class ExcelDataTableConfiguration
{
    public bool UseHeaderRow { get; set; }
}

public static class ExcelDataReaderExtensions
{
    public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration? configuration = null)
    {
        var dataSet = new DataSet();
        do
        {
            var tableConfiguration = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
            var table = new DataTable(reader.Name);
            var first = true;
            while (reader.Read())
            {
                if (first)
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        var header = tableConfiguration.UseHeaderRow ? Convert.ToString(reader.GetValue(i)) : null;
                        table.Columns.Add(string.IsNullOrEmpty(header) || table.Columns.Contains(header) ? "Column" + i : header, typeof(object));
                    }
                    first = false;
                    if (tableConfiguration.UseHeaderRow)
                    {
                        continue;
                    }
                }
                var values = new object[table.Columns.Count];
                for (var i = 0; i < values.Length; i++)
                {
                    values[i] = i < reader.FieldCount ? reader.GetValue(i) ?? DBNull.Value : DBNull.Value;
                }
                table.Rows.Add(values);
            }
            dataSet.Tables.Add(table);
        } while (reader.NextResult());
        return dataSet;
    }
}
