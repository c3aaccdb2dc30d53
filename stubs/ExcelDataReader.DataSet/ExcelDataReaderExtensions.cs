// Stand-in for the package ExcelDataReader.DataSet, which the NuGet registry here does not serve:
// reader.AsDataSet(configuration) with the configuration members that the statement readers set.
// It copies every sheet (result set) of an IExcelDataReader into a DataTable of its own.
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration = null)
        {
            var dataSet = new DataSet();
            do
            {
                var tableConfiguration = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
                var table = new DataTable(reader.Name);
                bool first = true;
                while (reader.Read())
                {
                    if (first && tableConfiguration.UseHeaderRow)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string name = Convert.ToString(reader.GetValue(i));
                            if (string.IsNullOrEmpty(name) || table.Columns.Contains(name)) name = "Column" + i;
                            table.Columns.Add(name, typeof(object));
                        }
                        first = false;
                        continue;
                    }
                    first = false;
                    while (table.Columns.Count < reader.FieldCount) table.Columns.Add("Column" + table.Columns.Count, typeof(object));
                    var row = table.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++) row[i] = reader.GetValue(i) ?? DBNull.Value;
                    table.Rows.Add(row);
                }
                dataSet.Tables.Add(table);
            } while (reader.NextResult());
            return dataSet;
        }
    }
}
