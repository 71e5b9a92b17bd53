// Stand-in for Microsoft Excel and its interop assembly (Microsoft.Office.Interop.Excel), which can't run
// or be had here. It holds only the members that GarroTec.ExcelInterop calls, and keeps each workbook as a
// ClosedXML XLWorkbook, so that what is written is a real .xlsx file and an .xlsx made elsewhere can be read.
// On Windows with Excel installed, the real interop assembly takes its place.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSaveAsAccessMode { xlNoChange = 1 }

    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();
        public bool Visible { get; set; }

        public void Quit()
        {
            Workbooks.Close();
        }
    }

    public class Workbooks
    {
        readonly List<Workbook> _open = new List<Workbook>();

        /// <summary>
        /// Only Filename is used; ReadOnly, Password, UpdateLinks and the other arguments are
        /// ignored here, unlike Excel, which honours them.
        /// </summary>
        public Workbook Open(object Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable,
            object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            var path = (string)Filename;
            return Keep(new Workbook(new XLWorkbook(path), path));
        }

        /// <summary>
        /// Template is ignored and the workbook always starts with one sheet named Sheet1, unlike
        /// Excel, which bases the new workbook on a given template.
        /// </summary>
        public Workbook Add(object Template)
        {
            var book = new XLWorkbook();
            book.AddWorksheet("Sheet1");
            return Keep(new Workbook(book, null));
        }

        public void Close()
        {
            foreach (var workbook in _open)
            {
                workbook.Close(Type.Missing, Type.Missing, Type.Missing);
            }
            _open.Clear();
        }

        Workbook Keep(Workbook workbook)
        {
            _open.Add(workbook);
            return workbook;
        }
    }

    public class Workbook
    {
        readonly XLWorkbook _book;
        string _path;

        internal Workbook(XLWorkbook book, string path)
        {
            _book = book;
            _path = path;
        }

        /// <summary>
        /// A workbook made by Add and not yet saved has a null path, so its Name is null here,
        /// unlike Excel, which gives it a name such as Book1.
        /// </summary>
        public string Name { get { return Path.GetFileName(_path); } }
        public Sheets Worksheets { get { return new Sheets(_book); } }
        public Sheets Sheets { get { return Worksheets; } }

        public void Save()
        {
            _book.SaveAs(_path);
        }

        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword,
            object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution,
            object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            _path = (string)Filename;
            Save();
        }

        /// <summary>
        /// All three arguments are ignored and the workbook is disposed without saving, unlike
        /// Excel, which saves when SaveChanges is true.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            _book.Dispose();
        }
    }

    public class Sheets : IEnumerable
    {
        readonly XLWorkbook _book;

        internal Sheets(XLWorkbook book)
        {
            _book = book;
        }

        public object this[object Index] { get { return new Worksheet(_book.Worksheet((int)Index)); } }

        /// <summary>
        /// Only Before is used; After, Count and Type are ignored and exactly one sheet is added,
        /// unlike Excel, which honours them.
        /// </summary>
        public object Add(object Before, object After, object Count, object Type)
        {
            var number = _book.Worksheets.Count + 1;
            while (_book.Worksheets.Contains("Sheet" + number)) number++;
            return new Worksheet(_book.Worksheets.Add("Sheet" + number, ((Worksheet)Before).Sheet.Position));
        }

        public IEnumerator GetEnumerator()
        {
            return _book.Worksheets.Select(sheet => new Worksheet(sheet)).GetEnumerator();
        }
    }

    public class Worksheet
    {
        internal Worksheet(IXLWorksheet sheet)
        {
            Sheet = sheet;
        }

        internal IXLWorksheet Sheet { get; }
        public string Name { get { return Sheet.Name; } set { Sheet.Name = value; } }
        public Range Cells { get { return new Range(Sheet.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber)); } }
        public Range UsedRange { get { return new Range(Sheet.RangeUsed() ?? Sheet.Range("A1")); } }

        public Range get_Range(object Cell1, object Cell2)
        {
            if (Cell1 is Range first && Cell2 is Range last)
            {
                return new Range(Sheet.Range(first.Cells.FirstCell(), last.Cells.LastCell()));
            }
            return new Range(Sheet.Range((string)Cell1));
        }
    }

    public class Range
    {
        internal Range(IXLRange cells)
        {
            Cells = cells;
        }

        internal IXLRange Cells { get; }
        public List<IXLRangeRow> Rows { get { return Cells.Rows().ToList(); } }
        public List<IXLRangeColumn> Columns { get { return Cells.Columns().ToList(); } }

        public dynamic this[int RowIndex, int ColumnIndex]
        {
            get { return new Range(Cells.Cell(RowIndex, ColumnIndex).AsRange()); }
            set { Cells.Cell(RowIndex, ColumnIndex).Value = XLCellValue.FromObject((object)value); }
        }

        // Read as COM gives it: an object[,] whose lower bounds are 1 and 1.
        public dynamic Value2
        {
            get
            {
                var rows = Cells.RowCount();
                var columns = Cells.ColumnCount();
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { rows, columns }, new[] { 1, 1 });
                for (int row = 1; row <= rows; row++)
                {
                    for (int column = 1; column <= columns; column++)
                    {
                        var value = Cells.Cell(row, column).Value;
                        values[row, column] = value.IsBlank ? null : value.IsText ? value.GetText()
                            : value.IsBoolean ? (object)value.GetBoolean() : value.GetUnifiedNumber();
                    }
                }
                return values;
            }
            set
            {
                // What falls outside the range is not written.
                var values = (object[,])(object)value;
                for (int row = 0; row < Math.Min(values.GetLength(0), Cells.RowCount()); row++)
                {
                    for (int column = 0; column < Math.Min(values.GetLength(1), Cells.ColumnCount()); column++)
                    {
                        this[row + 1, column + 1] = values[row + values.GetLowerBound(0), column + values.GetLowerBound(1)];
                    }
                }
            }
        }

        public void ClearContents()
        {
            Cells.Clear(XLClearOptions.Contents);
        }
    }
}
