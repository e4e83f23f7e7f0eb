/*
 * Writes query results as CSV files, one per sheet name, in a folder under the working directory
 * named from the current time. Connect sets the folder, NextSheet opens each file, ShipToExcel
 * appends rows, and SaveToFile closes the file and returns the folder that Show opens.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace DataUploadClient.ExcelLink
{
    class CSVFileDump : iExcel
    {
        string basePath;
        FileStream currentFile;
        TextWriter currentFileText;
        
        /// <summary>
        /// CSV has no widths or styles, so this method and SetStyle do nothing.
        /// </summary>
        public void AutoFitColumns(int ColCount)
        {
        }

        public bool Connect()
        {
            // The sortable "s" timestamp contains colons, which are removed because folder names
            // cannot hold them.
            basePath = Path.Combine(Environment.CurrentDirectory, ("Data Extract " + System.DateTime.Now.ToString("s")).Replace(":", ""));
            System.IO.Directory.CreateDirectory(basePath);

            return true;
        }

        public void NextSheet(string Name)
        {            
            // Closes the previous sheet's writer and stream before opening the next file.
            if (currentFile != null)
            {
                currentFileText.Close();
                currentFile.Close();
            }

            currentFile = File.OpenWrite(basePath + Path.DirectorySeparatorChar + Name + ".csv");
            currentFileText = new StreamWriter(currentFile);
        }

        public void SetStyle(int Row, int ColCount, string StyleName, bool SetAlignTop)
        {
        }

        public void ShipToExcel(int colCount, string[,] data, int BatchCount, int RowPointer, int StartCol)
        {

            for (int j = 0; j < BatchCount; j++)
            {
                bool needsComma = false;

                // Writes leading empty fields: with StartCol 3 this loop emits one comma and the
                // first value adds another, giving ,,"value".
                for (int i = 0; i < StartCol - 1; i++)
                {
                    if (needsComma) currentFileText.Write(",");
                    needsComma = true;
                }

                for (int i = 0; i < colCount; i++)
                {
                    if (needsComma)
                    {
                        currentFileText.Write(",");
                    }
                    needsComma = true;
                    // Quotes each value and doubles inner quotes, so commas and line breaks stay
                    // in one field; null gives an empty quoted field.
                    currentFileText.Write('"');
                    string value = data[j, i];
                    currentFileText.Write(value == null ? null : value.Replace("\"", "\"\""));
                    currentFileText.Write('"');
                }
                currentFileText.WriteLine();
            }
            
            currentFileText.Flush();
        }

        public void Show()
        {
            System.Diagnostics.Process.Start("Explorer.exe", "\"" + SaveToFile() + "\"");
        }

        public string SaveToFile()
        {
            if (currentFile != null)
            {
                currentFile.Close();
            }

            return basePath;
        }
    }
}
