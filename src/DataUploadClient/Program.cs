/*
 * Reads command-line arguments, picks one of three export back ends behind iExcel (CSV dump, NPOI
 * or Excel COM), and turns each CSV file into a sheet named after that file. Every back end is
 * driven the same way. Connect must succeed first. Then each file gets NextSheet, ShipToExcel,
 * SetStyle and AutoFitColumns, in that order. At the end the result is either shown or saved, and
 * the saved path is printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using DataUploadClient.ExcelLink;
using Microsoft.VisualBasic.FileIO;

namespace DataUploadClient
{
    static class Program
    {
        const string Usage = "Usage: DataUploadClient.exe csv|npoi|excel [/fileperscript] [/show] FILE.csv [FILE.csv ...]";

        internal static int Main(string[] args)
        {
            // The dependencies are embedded in the exe, so their resolver is attached before Run,
            // which touches NPOI types, is compiled.
            Costura.AssemblyLoader.Attach();
            return Run(args);
        }

        /// <summary>
        /// Inlining Run into Main would make its NPOI references resolve before Attach runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Run(string[] args)
        {
            List<string> words = new List<string>(args);
            // Remove reports whether the flag was present and drops its first occurrence, so flags
            // may sit anywhere. For example, "npoi /fileperscript a.csv" leaves ["npoi", "a.csv"].
            bool filePerScript = words.Remove("/fileperscript");
            bool show = words.Remove("/show");
            string target = words.Count > 0 ? words[0] : "";

            iExcel excel = null;
            if (target == "csv") excel = new CSVFileDump();
            else if (target == "npoi") excel = new ExcelLink.NPOI(filePerScript);
            else if (target == "excel") excel = new ExcelCom(filePerScript);

            // At least a target and one file are needed; "csv" alone leaves a count of 1.
            if (excel == null || words.Count < 2)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            if (!excel.Connect())
            {
                Console.Error.WriteLine("Could not connect to " + target + ".");
                return 1;
            }

            // Starts at 1 because words[0] is the target.
            for (int f = 1; f < words.Count; f++)
            {
                List<string[]> rows = new List<string[]>();
                int colCount = 0;
                using (TextFieldParser parser = new TextFieldParser(words[f]))
                {
                    parser.SetDelimiters(",");
                    // Spaces inside fields are kept as written; quoting and doubled quotes are
                    // handled by ReadFields.
                    parser.TrimWhiteSpace = false;
                    while (!parser.EndOfData)
                    {
                        string[] fields = parser.ReadFields();
                        rows.Add(fields);
                        // The grid is as wide as the widest row in the file.
                        colCount = Math.Max(colCount, fields.Length);
                    }
                }

                // Short rows leave their last cells null.
                string[,] data = new string[rows.Count, colCount];
                for (int r = 0; r < rows.Count; r++)
                {
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        data[r, c] = rows[r][c];
                    }
                }

                excel.NextSheet(Path.GetFileNameWithoutExtension(words[f]));
                // Writes the whole grid starting at row 1, column 1.
                excel.ShipToExcel(colCount, data, rows.Count, 1, 1);
                // Row 1 is treated as the header across every column of the grid.
                excel.SetStyle(1, colCount, "SGHeader", false);
                excel.AutoFitColumns(colCount);
            }

            // With /show nothing is printed; otherwise stdout carries only the saved path.
            if (show) excel.Show();
            else Console.WriteLine(excel.SaveToFile());
            return 0;
        }
    }
}
