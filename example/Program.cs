// Writes a small DataSet into the workbook given as the argument (made when missing), then reads it back.
using System;
using System.Data;
using System.Linq;
using GarroTec.ExcelInterop;

Stubs.ExcelRegistration.Register();
var path = args[0];

var people = new DataTable("People");
people.Columns.Add("Name");
people.Columns.Add("Age", typeof(int));
people.Rows.Add("Ada", 36);
// Alan has no age, so his Age cell is left empty in the sheet, and the read-back row shows an
// empty value there.
people.Rows.Add("Alan", DBNull.Value);
var cities = new DataTable("Cities");
cities.Columns.Add("City");
cities.Columns.Add("Country");
cities.Rows.Add("Lisbon", "Portugal");
cities.Rows.Add("Quito", "Ecuador");
var dataset = new DataSet();
dataset.Tables.Add(people);
dataset.Tables.Add(cities);

var writer = new ExcelWriteEntry(path, false);
writer.Open();
Console.WriteLine("Written: " + writer.WriteDataSetToExcel(dataset, true));
writer.Close();

var reader = new ExcelReadEntry(path, false);
reader.Open();
Console.WriteLine("Worksheets: " + string.Join(", ", reader.WorksheetNames));
foreach (DataTable table in dataset.Tables)
{
    // Each table is read back from the sheet named after it, with its first row used as column
    // names, so the columns print as Name | Age and City | Country.
    var read = reader.GetAllDataFromWorksheet(table.TableName, true);
    Console.WriteLine(read.TableName + ": " + string.Join(" | ", read.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
    foreach (DataRow row in read.Rows)
    {
        Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
    }
}
reader.Close();
