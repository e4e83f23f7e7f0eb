/*
 * Builds .xlsx workbooks through NPOI in one of two modes, chosen in the constructor. With
 * FilePerScript, each sheet becomes its own workbook file named after the sheet, in a timestamped
 * folder. Otherwise all sheets go into one workbook that SaveToFile writes under a timestamped
 * name. The workbook, current sheet, last name, FileInProg flag and style cache are shared across
 * calls, so Connect must run first and NextSheet must run before rows or styles are written.
 */
using NPOI.SS.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using NPOI.XWPF.UserModel;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;

namespace DataUploadClient.ExcelLink
{
    class NPOI : iExcel
    {
        private IWorkbook xlWk;
        private ISheet xlSht;
        private string lastName = null;
        private string basePath = null;

        public void AutoFitColumns(int ColCount)
        {
            for (int i = 0; i < ColCount; i++)
            {
                xlSht.AutoSizeColumn(i);
            }
        }

        public bool Connect()
        {
            try
            {
                NewWorkbook();

                if (FilePerScript)
                {
                    basePath = Path.Combine(Environment.CurrentDirectory, ("Data Extract " + System.DateTime.Now.ToString("s")).Replace(":", ""));
                    System.IO.Directory.CreateDirectory(basePath);
                }

                return true;
            } catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Starts a fresh workbook with the same named styles that ExcelCom makes.
        /// </summary>
        private void NewWorkbook()
        {
            xlWk = new XSSFWorkbook();
            // A style belongs to its workbook, so the cache starts empty with each one.
            styles.Clear();
            CreateSGStyle("SGHeader", 11, true, false);
            CreateSGStyle("SGExplanatory", 9, false, true);
        }

        private void CreateSGStyle(string Name, int FontSize, bool Bold, bool Italic)
        {
            // Styles are cached by name for the current workbook, so a repeat call with the same
            // name does nothing.
            if (styles.ContainsKey(Name)) return;

            ICellStyle newCS = xlWk.CreateCellStyle();
            styles.Add(Name, newCS);

            IFont f = xlWk.CreateFont();
            f.FontHeightInPoints = (short)FontSize;
            f.IsBold = Bold;
            f.IsItalic = Italic;
            newCS.SetFont(f);
        }

        bool FileInProg = false;
        bool FilePerScript = false;
        Dictionary<string, ICellStyle> styles = new Dictionary<string, ICellStyle>();

        public NPOI(bool FilePerScript)
        {
            this.FilePerScript = FilePerScript;
        }

        public void NextSheet(string Name)
        {
            if (FilePerScript)
            {
                // Writes the previous sheet's workbook under its name and starts a fresh one, so
                // each file holds one sheet; on the first call FileInProg is false and nothing is
                // written.
                if (FileInProg)
                {
                    using (FileStream fs = File.Create(Path.Combine(basePath, lastName + ".xlsx")))
                    {
                        xlWk.Write(fs);
                    }
                    NewWorkbook();
                }
            }

            FileInProg = true;
            lastName = Name;
            xlSht = xlWk.CreateSheet(Name);
        }

        public void SetStyle(int Row, int ColCount, string StyleName, bool SetAlignTop)
        {
            // An empty name means no named style; any other name must be cached, or the indexer
            // throws KeyNotFoundException.
            ICellStyle style = StyleName == "" ? null : styles[StyleName];
            if (SetAlignTop)
            {
                // Creates a new style object on every call, cloned from the named style when one
                // is given.
                ICellStyle top = xlWk.CreateCellStyle();
                if (style != null) top.CloneStyleFrom(style);
                top.VerticalAlignment = VerticalAlignment.Top;
                style = top;
            }
            if (style == null) return;

            // Row is 1-based: Row 1 with ColCount 3 styles cells 0 to 2 of row index 0, creating
            // any that are absent.
            IRow row = xlSht.GetRow(Row - 1) ?? xlSht.CreateRow(Row - 1);
            for (int i = 0; i < ColCount; i++)
            {
                (row.GetCell(i) ?? row.CreateCell(i)).CellStyle = style;
            }
        }

        public void ShipToExcel(int colCount, string[,] data, int BatchCount, int RowPointer, int StartCol)
        {
            for (int j = 0; j < BatchCount; j++)
            {
                // RowPointer 5 puts the first batch row at index 4, which is sheet row 5.
                int rp = RowPointer + j - 1;
                IRow row = xlSht.GetRow(rp) ?? xlSht.CreateRow(rp);

                // StartCol 2 with colCount 3 fills cell indices 1 to 3 from data columns 0 to 2.
                for (int i = StartCol - 1; i < colCount + StartCol - 1; i++)
                {
                    row.CreateCell(i).SetCellValue(data[j, i - StartCol + 1]);
                }
            }
        }

        public void Show()
        {
            // Opens the folder in per-sheet mode; otherwise opens Explorer with the saved file
            // selected.
            if (FilePerScript) System.Diagnostics.Process.Start("Explorer.exe", "\"" + SaveToFile() + "\"");
            else System.Diagnostics.Process.Start("Explorer.exe", "/select,\"" + SaveToFile() + "\"");
        }

        public string SaveToFile()
        {
            if (FilePerScript)
            {
                // Clears FileInProg after writing, so a second call returns the folder without
                // writing again.
                if (FileInProg)
                {
                    using (FileStream fs = File.Create(Path.Combine(basePath, lastName + ".xlsx")))
                    {
                        xlWk.Write(fs);
                    }
                    NewWorkbook();
                    FileInProg = false;
                }
                return basePath + Path.DirectorySeparatorChar;
            } else { 
                // Each call in single-workbook mode writes a new file named from the current time,
                // with the colons removed.
                string dir = Path.Combine(Environment.CurrentDirectory, ("Data Extract " + System.DateTime.Now.ToString("s") + ".xlsx").Replace(":", ""));
            
                using (FileStream fs = File.Create(dir))
                {
                    xlWk.Write(fs);
                }

                return dir;
            }
        }
    }
}
