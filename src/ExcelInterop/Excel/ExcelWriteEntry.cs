using System;
using System.IO;
using System.Data;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace GarroTec.ExcelInterop
{
    /// <summary>
    /// Wraps one workbook opened in its own Excel instance for writing. The file is created when it
    /// does not exist. Open must run first, and Close saves before quitting.
    /// </summary>
    public class ExcelWriteEntry
    {
        #region Fields

        Excel.Application _appXL; // Excel Application object, instantiated dynamically.
        Excel.Workbook _wbXL; // Excel Workbook object, instantiated dynamically.
        string _path; // Path to the Excel File.
        bool _isvisible; // Whether to show Workbook to user.

        #endregion

        #region Constructors

        /// <summary>
        /// ExcelWriteEntry constructor.
        /// </summary>
        /// <param name="Path">Path to a single Excel Workbook.</param>
        public ExcelWriteEntry(string Path, bool IsVisible)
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
            OpenExcelWorkbook();
        }

        /// <summary>
        /// Closes the connection to the Excel Workbook.
        /// </summary>
        public void Close()
        {
            // Saves before closing, so the written data is on disk before the instance quits.
            _wbXL.Save();
            _wbXL.Close(Type.Missing, Type.Missing, Type.Missing);
            _appXL.Quit();
        }

        /// <summary>
        /// Writes a DataSet to Excel, creating a Workbook for the DataSet and Writing
        /// each individual DataTable to an Excel Worksheet.
        /// </summary>
        /// <param name="dataset">DataSet containing DataTables.</param>
        /// <param name="clear">Clear workbook before writing.</param>
        public bool WriteDataSetToExcel(DataSet dataset, bool clear)
        {
            // Each table goes to the sheet named by its TableName, which is created if missing.
            // The clear flag applies to every such sheet.
            try
            {
                bool written = true; // Whether every DataTable was written.
                foreach (DataTable datatable in dataset.Tables)
                {
                    // &= does not short-circuit, so the remaining tables are still written after
                    // one fails. The result is false if any write failed.
                    written &= WriteExcelWorksheet(datatable.TableName, datatable, clear);
                }

                return written;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a DataTable to an Excel Worksheet.
        /// </summary>
        /// <param name="worksheetname">Name of Excel Worksheet</param>
        /// <param name="datatable">DataTable to be written.</param>
        /// <param name="clear">Clear workbook before writing.</param>
        public bool WriteExcelWorksheet(string worksheetname, DataTable datatable, bool clear)
        {
            // Column names go to row 1 and data from row 2 on. On any failure the method returns
            // false and leaves in place whatever was already written; this includes a sheet that
            // could not be found or added.
            try
            {
                Excel.Worksheet __xlws = GetExcelWorksheetByName(worksheetname);

                // Clears current Excel objects if specified.
                if (clear)
                {
                    // Only the contents of the used range are cleared; formatting stays.
                    Excel.Range __xlws_range = __xlws.UsedRange;
                    __xlws_range.ClearContents();
                }

                // Sets DataTable dimensions.
                int rows = datatable.Rows.Count;
                int columns = datatable.Columns.Count;

                // Writes DataTable Headers to Excel
                for (Int32 i = 0; i <= columns - 1; i++)
                {
                    string header = datatable.Columns[i].ColumnName;
                    // Headers are written one cell at a time, while the data below goes out in one
                    // assignment.
                    __xlws.Cells[1, i + 1] = header;
                }

                // Instantiates an array to hold all data contained in the DataTable.
                object[,] table = new object[rows, columns];

                // Loops through all data in DataTable rows and columns and fills table.
                for (int ii = 0; ii <= rows - 1; ii++)
                {
                    for (int iii = 0; iii <= columns - 1; iii++)
                    {
                        // Every value is handed to Excel as its ToString text.
                        if (datatable.Rows[ii].ItemArray[iii] == null)
                        {
                            table[ii, iii] = "";
                        }
                        else
                        {
                            table[ii, iii] = datatable.Rows[ii].ItemArray[iii].ToString();
                        }
                    }
                }

                // Creates cell range to write to.
                var xclRange = "A2:" + ExcelColumnName(columns) + (rows + 1);
                // One Value2 assignment writes the whole array in a single call. For 10 rows and 3
                // columns the range is "A2:C11", because the header row shifts the end row down by
                // one.
                __xlws.get_Range(xclRange, Type.Missing).Value2 = table;

                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Opens an Excel Workbook by Path in a new Excel Application
        /// </summary>
        void OpenExcelWorkbook()
        {
            Excel.Application __appXL = null; // Excel Application.
            try
            {
                // An existing file is opened directly. Otherwise CreateExcelWorkbook saves an
                // empty workbook at the path in its own instance, and a second instance then opens
                // it.
                Excel.Workbook __wbXL = null; // Excel Workbook.

                if (File.Exists(_path))
                {
                    // Creates new Excel Application.
                    __appXL = (Excel.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));

                    // Opens file.
                    __wbXL = __appXL.Workbooks.Open(_path, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                    // Makes the Excel Application visible or not visible to the user.
                    __appXL.Visible = _isvisible;

                    // Committing variables to class level.
                    _appXL = __appXL;
                    _wbXL = __wbXL;
                }
                else
                {
                    if (CreateExcelWorkbook())
                    {
                        // Creates new Excel Application.
                        __appXL = (Excel.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));

                        // Opens file.
                        __wbXL = __appXL.Workbooks.Open(_path, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                        // Makes the Excel Application visible or not visible to the user.
                        __appXL.Visible = _isvisible;

                        // Committing variables to class level.
                        _appXL = __appXL;
                        _wbXL = __wbXL;
                    }
                    else
                    {
                        // This throw is caught below and rethrown, so the caller receives the
                        // IOException.
                        throw new IOException("Could not create the Excel Workbook: " + _path);
                    }
                }
            }
            catch
            {
                // Quits the Excel Application if the Workbook could not be opened.
                if (__appXL != null)
                {
                    // Quits a half-started instance so a failed open leaves no Excel process
                    // behind.
                    __appXL.Quit();
                }

                throw;
            }
        }

        /// <summary>
        /// Gets worksheet by name
        /// </summary>
        /// <param name="name">Name of Excel Worksheet in Current Workbook to get.</param>
        /// <returns>Fulfilled if Worksheet found.</returns>
        Excel.Worksheet GetExcelWorksheetByName(string name)
        {
            try
            {
                Excel.Worksheet __xlws = null; // Worksheet to return.

                // Loops through all the Worksheets in the Excel Workbook.
                foreach (Excel.Worksheet xlws in _wbXL.Worksheets)
                {
                    // Checks the name of the Worksheet to the name specified in the Method.
                    if (xlws.Name == name)
                    {
                        __xlws = xlws;
                    }
                }

                // A missing sheet is added before the current first sheet (Sheets is 1-based) and
                // then renamed. If the rename fails, null is returned and the newly added sheet
                // stays in the workbook.
                if (__xlws == null)
                {
                    // Adds a new Worksheet with the given name.
                    var __xlws_sheets = _wbXL.Sheets;
                    __xlws = (Excel.Worksheet)__xlws_sheets.Add(__xlws_sheets[1], Type.Missing,
                        Type.Missing, Type.Missing);
                    __xlws.Name = name;
                }

                return __xlws;

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates new Excel Workbook from Path.
        /// </summary>
        /// <returns>Boolean, true if new Excel Workbook is created.</returns>
        bool CreateExcelWorkbook()
        {
            Excel.Application __appXL = null; // Excel Application.
            try
            {
                // Returns false for an existing file so it is never overwritten here.
                if (File.Exists(_path))
                {
                    return false;
                }
                else
                {
                    Excel.Workbook __wbXL = null; // Excel Workbook.

                    // Make Excel Application visible if _isvisible == true.

                    // Creates new Excel Application.
                    __appXL = (Excel.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));
                    __appXL.Visible = _isvisible;

                    // Creates Excel Workbook from existing application.
                    __wbXL = __appXL.Workbooks.Add(Type.Missing);

                    // Saves new Workbook.
                    __wbXL.SaveAs(_path, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                    // The creating instance is closed and quit here; the caller opens the saved
                    // file in a fresh instance.
                    __appXL.Workbooks.Close();
                    __appXL.Quit();
                }

                return true;
            }
            catch
            {
                // Quits the Excel Application if the new Workbook could not be saved.
                if (__appXL != null)
                {
                    __appXL.Quit();
                }

                return false;
            }
        }

        /// <summary>
        /// Gets excel column by integer.
        /// </summary>
        /// <param name="columnNumber">Integer of Excel Column**.</param>
        /// <returns>String of Excel Column**.</returns>
        string ExcelColumnName(int columnNumber)
        {
            // Converts a 1-based column number to letters: 1 is "A", 26 is "Z", 27 is "AA". Zero
            // or less gives an empty string.
            int dividend = columnNumber; // Integer of Excel cell range.
            string columnName = String.Empty; // String output.

            while (dividend > 0)
            {
                // Subtracting 1 first maps 1..26 onto 0..25, so 26 gives "Z" instead of a carry.
                // For 28, modulo 1 gives "B", then (28 - 1) / 26 = 1 gives "A", so the result is
                // "AB".
                int modulo = (dividend - 1) % 26; // Checks mod26 on integer.
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName; // Converts predivisor output to a single ASCII character.
                dividend = (dividend - modulo) / 26; // Subtracts modulo 26 and integer divisor to 26.
            }

            return columnName;
        }
        #endregion
    }
}
