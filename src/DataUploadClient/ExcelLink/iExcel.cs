using System;
using System.Windows.Forms;

namespace DataUploadClient.ExcelLink
{
    /// <summary>
    /// Export target fed in order: Connect first, then NextSheet before each sheet's ShipToExcel
    /// calls, then SaveToFile or Show. Row and column positions are 1-based, while data is indexed
    /// [row, column] from zero.
    /// </summary>
    interface iExcel
    {
        /// <summary>
        /// Connect to Excel.
        /// </summary>
        /// <returns>True if Excel present/ing, false if error in connection/instantiation/etc.</returns>
        bool Connect();

        /// <summary>
        /// Shows Excel, or attempt to show Excel file if implemented
        /// </summary>
        void Show();

        /// <summary>
        /// Force save to file, or filename of current workbook (if workbook exists).
        /// </summary>
        /// <returns>The folder containing the relevant data (to display to users)</returns>
        string SaveToFile();

        /// <summary>
        /// Move to next sheet by name.
        /// </summary>
        /// <param name="Name">Name of the next sheet</param>
        void NextSheet(string Name);

        /// <summary>
        /// Ship data to the "next" row in Excel.
        /// </summary>
        /// <param name="colCount">Count of columns being shipped</param>
        /// <param name="data">Array of data.</param>
        /// <param name="BatchCount">Count of rows being shipped</param>
        /// <param name="RowPointer">Last row BEFORE shipping</param>
        /// <param name="StartCol">first column</param>
        void ShipToExcel(int colCount, string[,] data, int BatchCount, int RowPointer, int StartCol);

        /// <summary>
        /// Set a style on a cell, column, and/or alignment.
        /// </summary>
        /// <param name="Row">Row to target</param>
        /// <param name="ColCount">Ending column to target</param>
        /// <param name="StyleName">Style, "" for blank</param>
        /// <param name="SetAlignTop">True if vertical align on top</param>
        void SetStyle(int Row, int ColCount, string StyleName, bool SetAlignTop);

        /// <summary>
        /// Automatically widen columns step
        /// </summary>
        /// <param name="ColCount">Count of columns</param>
        void AutoFitColumns(int ColCount);
    }
}
