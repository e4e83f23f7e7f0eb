/*
 * Drives Excel through late-bound COM to write tabular string data into worksheets, either all in
 * one workbook or as one saved workbook per script. Connect must run first: it starts Excel, opens
 * a workbook, defines two styles and, in per-script mode, creates a timestamped output folder.
 * NextSheet then selects or adds the next worksheet, and ShipToExcel, SetStyle and AutoFitColumns
 * act on that sheet. In per-script mode each NextSheet first saves the previous workbook under the
 * previous name and starts a fresh one. SaveToFile or Show ends the session and returns or opens
 * the output location.
 */
using System;
using System.IO;

namespace DataUploadClient.ExcelLink
{
    internal class ExcelCom : iExcel
    {
        /// <summary>
        /// These fields hold the Excel application, the current workbook and the current worksheet;
        /// being dynamic, any wrong member name fails only at run time.
        /// </summary>
        dynamic xl;
        dynamic xlWk;
        dynamic xlSht;
        private string lastName = null;
        private string basePath = null;
        /// <summary>
        /// Set by NextSheet in per-script mode and cleared by CloseCurrentFile, so nothing is saved
        /// before the first sheet has been started.
        /// </summary>
        private bool FileInProg = false;
        private bool FilePerScript = false;

        public ExcelCom(bool FilePerScript)
        {
            this.FilePerScript = FilePerScript;
        }

        public bool Connect()
        {
            try
			{
                // Any exception from here on, for example when this ProgID is not registered, is
                // caught and reported as false.
                var excelType = Type.GetTypeFromProgID("Excel.Application");

                xl = Activator.CreateInstance(excelType);

                xlWk = xl.Workbooks.Add();

                CreateSGStyle("SGHeader", 11, true, false);
                CreateSGStyle("SGExplanatory", 9, false, true);

                if (FilePerScript)
                {
                    // The sortable "s" time format has its colons removed so it can be a folder
                    // name, e.g. 13:05:09 becomes 130509.
                    this.basePath = System.IO.Path.Combine(Environment.CurrentDirectory, "Data Extract " + DateTime.Now.ToString("s").Replace(":", ""));
                    System.IO.Directory.CreateDirectory(this.basePath);
                }

                return true;
            }
			catch(Exception)
			{
                return false;
			}            
        }

        /// <summary>
        /// Styles belong to a workbook, which is why CloseCurrentFile recreates both after opening
        /// a new one.
        /// </summary>
        private void CreateSGStyle(string Name, int FontSize, bool Bold, bool Italic)
        {
            dynamic oNewStyle = xlWk.Styles.Add(Name);
            oNewStyle.IncludeNumber = false;
            oNewStyle.IncludeFont = true;
            oNewStyle.IncludeAlignment = false;
            oNewStyle.IncludeBorder = true;
            oNewStyle.IncludePatterns = true;
            oNewStyle.IncludeProtection = false;
            dynamic oFont = oNewStyle.Font;
            oFont.Name = "Calibri";
            oFont.Size = FontSize;
            oFont.Bold = Bold;
            oFont.Italic = Italic;
            oFont.Strikethrough = false;
            // Excel enumeration values are passed as plain ints because late binding has no
            // interop constants.
            int xlThemeColorAccent1 = 1;
            oFont.ThemeColor = xlThemeColorAccent1;
            oFont.TintAndShade = 0;
            int xlThemeFontMinor = 2;
            oFont.ThemeFont = xlThemeFontMinor;
            dynamic oInt = oNewStyle.Interior;
            int xlSolid = 1;
            oInt.Pattern = xlSolid;
            int xlAutomatic = 0;
            oInt.PatternColorIndex = xlAutomatic;
            oInt.Color = 10498160;
            oInt.TintAndShade = 0;
            oInt.PatternTintAndShade = 0;
        }

        private void CloseCurrentFile()
        {
            if (FileInProg)
            {
                string qualName = System.IO.Path.Combine(this.basePath, this.lastName);
                // The fifth and sixth SaveAs arguments turn off read-only recommendation and
                // backup creation.
                xlWk.SaveAs(qualName, Type.Missing, Type.Missing, Type.Missing, false, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                xlWk.Close();
                xlWk = xl.Workbooks.Add();
                CreateSGStyle("SGHeader", 11, true, false);
                CreateSGStyle("SGExplanatory", 9, false, true);
                // Resetting to 0 makes the next NextSheet reuse the new workbook's first sheet.
                this.sheet = 0;
                this.FileInProg = false;
            }
        }

        public void NextSheet(string name)
        {
            // In the event we're creating separate files per script instance, we need to do a few things
            // Namely, close the prior file
            //        open the new file
            //        name the sheet we're about to create the same as the file being produced
            if (this.FilePerScript)
            {
                CloseCurrentFile();
                this.FileInProg = true;
                this.lastName = name;
            }

            // Example: sheet goes from 0 to 1 and the existing first sheet is reused; on the next
            // call 2 exceeds a count of 1, so a sheet is added after sheet 1.
            this.sheet++;
            if (this.sheet > xlWk.Worksheets.Count)
            {
                // We need a new sheet after everyone else.
                xlWk.Worksheets.Add(After: xlWk.Worksheets[this.sheet - 1]);
            }
            this.xlSht = xlWk.Worksheets[this.sheet];
            this.xlSht.Tab.Color = 10498160;
            try
            {
                // Renaming can throw, e.g. for a duplicate or disallowed name; the sheet then
                // keeps its default name.
                this.xlSht.Name = Path.GetFileNameWithoutExtension(name);
            }
            catch { }
        }

        public void ShipToExcel(int colCount, string[,] data, int BatchCount, int RowPointer, int StartCol)
        {
            // The range is BatchCount rows by colCount columns from a 1-based origin; RowPointer
            // 2, StartCol 1, BatchCount 3, colCount 4 gives A2:D4, which data should match.
            dynamic Beginning = xlSht.Cells[RowPointer, StartCol];
            dynamic End = xlSht.Cells[RowPointer + BatchCount - 1, StartCol + colCount - 1];
            dynamic rngSheet = xlSht.Range[Beginning, End];
            rngSheet.Value2 = data;
        }

        private int sheet = 0;

        public void SetStyle(int Row, int ColCount, string StyleName, bool SetAlignTop)
        {
            dynamic Beg = xlSht.Cells[Row, 1];
            dynamic End = xlSht.Cells[Row, ColCount];
            dynamic rngSheet = xlSht.Range[Beg, End];
            // StyleName must exist in the current workbook, such as one made by CreateSGStyle.
            rngSheet.Style = StyleName;
            if (SetAlignTop)
            {
                int topAlign = -4160;
                rngSheet.VerticalAlignment = topAlign;
            }
        }
           
        public void AutoFitColumns(int ColCount)
        {
            dynamic Beginning = xlSht.Cells[1, 1];
            dynamic End = xlSht.Cells[1, ColCount];
            dynamic rngSheet = xlSht.Range[Beginning, End];
            // A fixed width is set first, then AutoFit resizes each whole column to its content.
            rngSheet.ColumnWidth = 11.29;
            rngSheet.EntireColumn.AutoFit();
        }

        public void Show()
        {
            // In per-script mode this saves, quits Excel and opens the output folder; otherwise it
            // only shows the live, unsaved workbook.
            if(FilePerScript)
                System.Diagnostics.Process.Start("Explorer.exe", "\"" + SaveToFile() + "\"");
            else
                xl.Visible = true;
        }

        public string SaveToFile()
        {
            if (this.FilePerScript)
            {
                CloseCurrentFile();
                // The blank workbook that CloseCurrentFile opened is dropped unsaved, and Excel quits.
                xlWk.Close(false);
                xl.Quit();
                return this.basePath;
            }
            string file = System.IO.Path.Combine(Environment.CurrentDirectory, "Data Extract " + DateTime.Now.ToString("s").Replace(":", ""));
            xlWk.SaveAs(file, Type.Missing, Type.Missing, Type.Missing, false, false, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            // SaveAs was given no extension, so ".xlsx" is added only to the returned path.
            file += ".xlsx";
            xlWk.Close();
            xl.Quit();
            return file;
        }
    }
}
