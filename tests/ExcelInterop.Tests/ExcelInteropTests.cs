using System;
using System.Data;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Xunit;

namespace GarroTec.ExcelInterop.Tests
{
    public class ExcelInteropTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test writes into a folder of its
        /// own.
        /// </summary>
        readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        public ExcelInteropTests()
        {
            // The Harmony patch behind Register is made once in a static field, so calling this in
            // every test instance does no extra patching.
            Stubs.ExcelRegistration.Register();
        }

        public void Dispose()
        {
            // The recursive delete also removes the folder.xlsx directory made in the first test.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void WriteDataSetMakesTheWorkbookWithASheetPerTable()
        {
            var people = new DataTable("People");
            people.Columns.Add("Name");
            people.Columns.Add("Age", typeof(int));
            people.Rows.Add("Ada", 31);
            people.Rows.Add("Alan", DBNull.Value);
            var cities = new DataTable("Cities");
            cities.Columns.Add("City");
            cities.Rows.Add("Lisbon");
            var dataset = new DataSet();
            dataset.Tables.Add(people);
            dataset.Tables.Add(cities);
            var path = Path.Combine(_folder, "new.xlsx");

            var writer = new ExcelWriteEntry(path, false);
            writer.Open();
            Assert.True(writer.WriteDataSetToExcel(dataset, false));
            writer.Close();

            using var book = new XLWorkbook(path);
            // The new workbook keeps its default Sheet1, and Cities, written after People, sits
            // ahead of it, so each table's sheet lands in front of those added before.
            Assert.Equal(new[] { "Cities", "People", "Sheet1" }, book.Worksheets.Select(sheet => sheet.Name));
            // The DBNull age is written as an empty cell, so Alan's line ends in an empty string.
            Assert.Equal(new[] { "Name|Age", "Ada|31", "Alan|" }, Lines(book.Worksheet("People")));
            Assert.Equal(new[] { "City", "Lisbon" }, Lines(book.Worksheet("Cities")));

            var bad = new DataSet();
            bad.Tables.Add(new DataTable("Bad/Name")); // a name no worksheet may take
            writer = new ExcelWriteEntry(path, false);
            writer.Open();
            // An invalid sheet name makes the call report false instead of throwing.
            Assert.False(writer.WriteDataSetToExcel(bad, false));
            writer.Close();
            var folder = Directory.CreateDirectory(Path.Combine(_folder, "folder.xlsx")).FullName; // can't be saved as a file
            // Opening on a path that names a directory is expected to throw IOException rather
            // than report failure.
            Assert.Throws<IOException>(() => new ExcelWriteEntry(folder, false).Open());
        }

        [Fact]
        public void WriteWorksheetKeepsOrClearsOldRowsAndReachesColumnAB()
        {
            var path = MakeWorkbook();
            var wide = new DataTable();
            // Twenty-eight columns pass Z (26) to AA (27) and AB (28), so the write must produce
            // two-letter column references.
            for (int i = 1; i <= 28; i++) wide.Columns.Add("C" + i);
            wide.Rows.Add(Enumerable.Range(1, 28).Select(i => (object)("v" + i)).ToArray());
            var small = new DataTable();
            small.Columns.Add("K");
            small.Rows.Add("v");

            Assert.False(new ExcelWriteEntry(path, false).WriteExcelWorksheet("Data", small, false)); // not opened
            var writer = new ExcelWriteEntry(path, false);
            writer.Open();
            // With false the old contents are kept, so row 3 of MakeWorkbook's data, below the
            // header and one new row, survives.
            Assert.True(writer.WriteExcelWorksheet("Data", wide, false));
            writer.Close();
            using (var book = new XLWorkbook(path))
            {
                var sheet = book.Worksheet("Data");
                Assert.Equal("AB", sheet.LastColumnUsed().ColumnLetter());
                Assert.Equal("v28", sheet.Cell("AB2").GetString());
                Assert.Equal("Quito", sheet.Cell("D3").GetString()); // a row past the new data
            }

            writer = new ExcelWriteEntry(path, false);
            writer.Open();
            // With true the old contents are cleared first, so the used range shrinks to the
            // single column K.
            Assert.True(writer.WriteExcelWorksheet("Data", small, true));
            writer.Close();
            using (var book = new XLWorkbook(path))
            {
                Assert.Equal(new[] { "K", "v" }, Lines(book.Worksheet("Data")));
            }
        }

        [Fact]
        public void OpenFindsTheWorksheets()
        {
            var reader = new ExcelReadEntry(MakeWorkbook(), false);
            reader.Open();
            // Names come back in the workbook's sheet order.
            Assert.Equal(new[] { "Data", "Other" }, reader.WorksheetNames);
            Assert.Equal("made.xlsx", reader.WorkbookName);
            Assert.Equal("Other", reader.GetExcelWorksheetByName("Other").Name);
            // An unknown sheet name gives null rather than an exception.
            Assert.Null(reader.GetExcelWorksheetByName("Missing"));
            reader.Close();

            var missing = new ExcelReadEntry(Path.Combine(_folder, "missing.xlsx"), false);
            // Only that some exception is thrown for a missing file is checked, not its type.
            Assert.ThrowsAny<Exception>(() => missing.Open());
        }

        [Fact]
        public void GetAllDataReadsTheUsedRange()
        {
            var reader = new ExcelReadEntry(MakeWorkbook(), false);
            reader.Open();
            // The first row gives the column names: the blank B1 header comes back as 2, and the
            // blank B2 as an empty value.
            Assert.Equal(new[] { "Name|2|Age|Town", "Ada||31|Lisbon", "Alan|x|41|Quito" },
                Lines(reader.GetAllDataFromWorksheet("Data", true)));
            // Without headers the columns are named 0 to 3 and the header row is read as data,
            // blank B1 included.
            Assert.Equal(new[] { "0|1|2|3", "Name||Age|Town", "Ada||31|Lisbon", "Alan|x|41|Quito" },
                Lines(reader.GetAllDataFromWorksheet("Data", false)));
            // Other holds only a header row, so the table has no rows; the repeated Name header
            // comes back as 2.
            Assert.Equal(new[] { "Name|2" }, Lines(reader.GetAllDataFromWorksheet("Other", true)));
            Assert.Null(reader.GetAllDataFromWorksheet("Missing", true));
            reader.Close();
        }

        [Fact]
        public void GetDataByRangeReadsJustTheBlock()
        {
            var reader = new ExcelReadEntry(MakeWorkbook(), false);
            reader.Open();
            // The arguments 2, 3, 3, 4 select rows 2 to 3 and columns C to D; with headers on, the
            // block's first row, 31 and Lisbon, becomes the column names.
            Assert.Equal(new[] { "31|Lisbon", "41|Quito" }, Lines(reader.GetDataByRangeFromWorksheet("Data", 2, 3, 3, 4, true)));
            // With headers off, the same block gets columns 0 and 1, and both rows are data.
            Assert.Equal(new[] { "0|1", "31|Lisbon", "41|Quito" }, Lines(reader.GetDataByRangeFromWorksheet("Data", 2, 3, 3, 4, false)));
            // Here the repeated header comes back as 1, not 2 as from GetAllDataFromWorksheet.
            Assert.Equal(new[] { "Name|1" }, Lines(reader.GetDataByRangeFromWorksheet("Other", 1, 1, 1, 2, true)));
            reader.Close();
        }

        // A workbook made without the library, with a number, text and empty cells.
        string MakeWorkbook()
        {
            var path = Path.Combine(_folder, "made.xlsx");
            using var book = new XLWorkbook();
            var sheet = book.AddWorksheet("Data");
            sheet.Cell("A1").Value = "Name";
            sheet.Cell("C1").Value = "Age";
            sheet.Cell("D1").Value = "Town";
            sheet.Cell("A2").Value = "Ada";
            sheet.Cell("C2").Value = 31;
            sheet.Cell("D2").Value = "Lisbon";
            sheet.Cell("A3").Value = "Alan";
            sheet.Cell("B3").Value = "x";
            sheet.Cell("C3").Value = 41;
            sheet.Cell("D3").Value = "Quito";
            book.AddWorksheet("Other").Range("A1:B1").Value = "Name"; // two equal headers
            book.SaveAs(path);
            return path;
        }

        // The header line, then a line a row.
        static string[] Lines(DataTable table)
        {
            return new[] { string.Join("|", table.Columns.Cast<DataColumn>().Select(column => column.ColumnName)) }
                .Concat(table.Rows.Cast<DataRow>().Select(row => string.Join("|", row.ItemArray))).ToArray();
        }

        // A line a row of the used range.
        static string[] Lines(IXLWorksheet sheet)
        {
            // Empty cells inside the used range read as empty strings, so each line keeps its
            // column positions.
            return sheet.RangeUsed().Rows().Select(row => string.Join("|", row.Cells().Select(cell => cell.GetString()))).ToArray();
        }
    }
}
