using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using DataTable = System.Data.DataTable;

namespace GarroTec.ExcelInterop
{
    /// <summary>
    /// Wraps one workbook opened in its own Excel instance for reading. Open must run before any
    /// other member, because every property and read method uses the workbook or the lists Open
    /// fills. Close quits that instance.
    /// </summary>
    public class ExcelReadEntry
    {
        #region Fields

        private Application _appXL; // Excel Application object.
        private Workbook _wbXL; // Excel Workbook object.
        private string _path; // Path to the Excel File.
        private bool _isvisible; // Whether to show Workbook to user.
        private List<string> _sheetnames; // Excel Worksheet names.
        private List<Worksheet> _worksheets; // Excel Worksheets.

        #endregion

        #region Properties

        /// <summary>
        /// Null until Open has run. Filled in the workbook's sheet order.
        /// </summary>
        public List<string> WorksheetNames { get { return _sheetnames; } }
        public string WorkbookName { get { return _wbXL.Name; } }
        public Application ExcelApp { get { return _appXL; } }
        public Workbook ExcelWorkbook { get { return _wbXL; } }
        public List<Worksheet> ExcelWorksheets { get { return _worksheets; } }

        #endregion

        #region Constructors

        /// <summary>
        /// ExcelReadEntry constructor.
        /// </summary>
        /// <param name="Path">Path to a single Excel Workbook.</param>
        public ExcelReadEntry(string Path, bool IsVisible)
        {
            _path = Path;
            _isvisible = IsVisible;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Opens the connection to the Excel Workbook.
        /// </summary>
        public void Open()
        {
            // The workbook must be open first, because the name lookup enumerates its worksheets.
            OpenExcelWorkbook();
            GetExcelWorksheetNames();
        }

        /// <summary>
        /// Closes the connection to the Excel Workbook.
        /// </summary>
        public void Close()
        {
            // Closes the workbook before quitting the instance that hosts it. No explicit save is
            // made here.
            _wbXL.Close(Type.Missing, Type.Missing, Type.Missing);
            _appXL.Quit();
        }

        /// <summary>
        /// Reads the block between two 1-based worksheet cells into a DataTable, storing every
        /// value as a string. With useheaders the block's first row names the columns and is not a
        /// data row. Any failure returns null, including a sheet name that matches no worksheet.
        /// </summary>
        public DataTable GetDataByRangeFromWorksheet(string name, int startrow, int startcolumn, int endrow, int endcolumn, bool useheaders)
        {
            try
            {
                var __xlws = GetExcelWorksheetByName(name); // Gets specified Worksheet.
                var __dt = new DataTable(__xlws.Name); // Datatable for Worksheet.
                Range __start = __xlws.Cells[startrow, startcolumn];
                Range __end = __xlws.Cells[endrow, endcolumn];
                Range __range = __xlws.get_Range(__start, __end);

                // These counts come from the range, so they include the header row. That is why
                // the data loop runs from 2 up to this count inclusive.
                var __rows = __range.Rows.Count; // First dimension of Worksheet.
                var __columns = __range.Columns.Count; // Second dimension of Worksheet.
                // Starts iterating from Row 2 if headers exist else 1.
                var __index = 1;

                // Sets Value2 of Worksheet to object[,]
                object[,] __engarray = __range.Value2;

                // Value2 gives an array that is 1-based and relative to the range, so [1, 1] is
                // the start cell, not A1.
                if (useheaders)
                {
                    __index = 2; // Skips first row.
                    for (int i = 0; i <= __columns - 1; i++)
                    {
                        object __header = __engarray[1, i + 1];
                        // A blank or repeated header falls back to its zero-based position. For
                        // example, a second "Name" in the third column becomes column "2".
                        if (__header == null || __dt.Columns.Cast<DataColumn>().Any(c => c.ColumnName == __header.ToString()))
                        {
                            __dt.Columns.Add(i.ToString());
                        }
                        else
                        {
                            __dt.Columns.Add(__header.ToString());
                        }
                    }
                }
                else
                {
                    for (int i = 0; i <= __columns - 1; i++)
                    {
                        // Without headers, columns are named "0", "1", ... by zero-based position.
                        __dt.Columns.Add(i.ToString());
                    }
                }

                for (int i = __index; i <= __rows; i++)
                {
                    // Creates a DataRow for every row in the Excel Worksheet.
                    DataRow __dr = __dt.NewRow();

                    // Populates row.
                    for (int ii = 1; ii <= __columns; ii++)
                    {
                        // The array is 1-based while DataRow indexes are 0-based, hence ii - 1.
                        object __cellvalue = __engarray[i, ii]; // Value in Array notation.
                        if (__cellvalue == null)
                        {
                            // Empty cells come back as null and are stored as an empty string, so
                            // no field is left DBNull.
                            __dr[ii - 1] = ""; // Value for DataRow cell.
                        }
                        else
                        {
                            __dr[ii - 1] = __cellvalue.ToString(); // Value for DataRow cell.
                        }
                    }

                    // Adds the Row to the DataTable.
                    __dt.Rows.Add(__dr);
                }

                return __dt; // Returns the DataTable for the Worksheet.
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Returns the sheet whose name equals the argument exactly, case-sensitive, or null when
        /// none matches or enumeration fails. The loop does not stop at a match, so the last match
        /// would win.
        /// </summary>
        public Worksheet GetExcelWorksheetByName(string name)
        {
            try
            {
                Worksheet __xlws = null; // Worksheet to return.

                // Loops through all the Worksheets in the Excel Workbook.
                foreach (Worksheet xlws in _wbXL.Worksheets)
                {
                    // Checks the name of the Worksheet to the name specified in the Method.
                    if (xlws.Name == name)
                    {
                        __xlws = xlws;
                    }
                }

                return __xlws;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets all the data in an Excel Worksheet by Name.
        /// </summary>
        /// <param name="name">Name of the Worksheet to get.</param>
        /// <param name="useheaders">Whether to use the first row to name columns.</param>
        public DataTable GetAllDataFromWorksheet(string name, bool useheaders)
        {
            // Same reading as the range method, but over the sheet's UsedRange, which need not
            // start at A1. Any failure, including an unknown sheet name, returns null.
            try
            {
                var __xlws = GetExcelWorksheetByName(name); // Gets specified Worksheet.
                var __dt = new DataTable(__xlws.Name); // Datatable for Worksheet.
                var __xlws_range = __xlws.UsedRange; // UsedRange of Worksheet.

                int __rows = __xlws_range.Rows.Count; // First dimension of Worksheet.
                int __columns = __xlws_range.Columns.Count; // Second dimension of Worksheet.

                // Starts iterating from Row 2 if headers exist else 1.
                int __index = 1;

                // Sets Value2 of Worksheet to object[,] engarray
                object[,] engarray = __xlws_range.Value2;

                if (useheaders)
                {
                    __index = 2; // Skips first row.
                    for (int i = 1; i <= __columns; i++)
                    {
                        // Here i is 1-based, so a blank or repeated header falls back to its
                        // 1-based position. The third column becomes "3", unlike in the range
                        // method.
                        var __header = engarray[1, i];
                        if (__header == null || __dt.Columns.Cast<DataColumn>().Any(c => c.ColumnName == __header.ToString()))
                        {
                            __dt.Columns.Add(i.ToString());
                        }
                        else
                        {
                            __dt.Columns.Add(__header.ToString());
                        }
                    }
                }
                else
                {
                    // Without headers, names stay zero-based: "0", "1", ...
                    for (int i = 0; i <= __columns - 1; i++)
                    {
                        __dt.Columns.Add(i.ToString());
                    }
                }

                for (int i = __index; i <= __rows; i++)
                {
                    // Creates a DataRow for every row in the Excel Worksheet.
                    DataRow __dr = __dt.NewRow();

                    // Populates row.
                    for (int ii = 1; ii <= __columns; ii++)
                    {
                        var __cellvalue = engarray[i, ii]; // Value in Array notation.
                        if (__cellvalue == null)
                        {
                            __dr[ii - 1] = ""; // Value for DataRow cell.
                        }
                        else
                        {
                            __dr[ii - 1] = __cellvalue.ToString(); // Value for DataRow cell.
                        }
                    }

                    // Adds the Row to the DataTable.
                    __dt.Rows.Add(__dr);
                }

                return __dt; // Returns the DataTable for the Worksheet.
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Opens the Excel Workbook in a new Excel Application process.
        /// </summary>
        private void OpenExcelWorkbook()
        {
            Application __appXL = null; // Excel Application.
            // Fields are assigned only after the open succeeds, so a failure leaves them
            // untouched.
            try
            {
                // The second Open argument is false, so Excel does not update external links while
                // opening.
                Workbook __wbXL = null; // Excel Workbook.

                // Creates new Excel Application.
                __appXL = (Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));

                // Opens file.
                __wbXL = __appXL.Workbooks.Open(_path, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                // Makes the Excel Application visible or not visible to the user.
                __appXL.Visible = _isvisible;

                // Committing variables to class level.
                _appXL = __appXL;
                _wbXL = __wbXL;
            }
            catch
            {
                // Quits the Excel Application if the Workbook could not be opened.
                if (__appXL != null)
                {
                    // Quitting here keeps a failed open from leaving a hidden Excel process
                    // running. The bare throw then passes on the original exception with its
                    // stack.
                    __appXL.Quit();
                }

                throw;
            }
        }
        /// <summary>
        /// Gets all worksheet names in the current opened Excel Workbook.
        /// </summary>
        private void GetExcelWorksheetNames()
        {
            try
            {
                // The lists are replaced, not appended to, so a second Open rebuilds them. If
                // enumeration fails the error is swallowed, and the lists hold only the sheets
                // reached so far.
                _sheetnames = new List<string>();
                _worksheets = new List<Worksheet>();

                // Loops through all Worksheets in current Excel Workbook and adds them to a List.
                foreach (Worksheet xlws in _wbXL.Worksheets)
                {
                    _sheetnames.Add(xlws.Name);
                    _worksheets.Add(xlws);
                }
            }
            catch
            {

            }
        }
        #endregion
    }
}
