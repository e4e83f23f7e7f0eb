/*
 * These xUnit tests run Program.Main inside a fresh temporary folder used as the working
 * directory. They capture stdout, locate the single "Data Extract *" output and read any workbook
 * back with NPOI to check sheet names, unquoted cell values and header fonts. Other tests call
 * CSVFileDump and NPOI directly to check placement from a start column. The constructor switches
 * into the folder and Dispose switches back and deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DataUploadClient.ExcelLink;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

// The export classes write into Environment.CurrentDirectory, which the tests change.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataUploadClient.Tests
{
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can restore the working directory after the test.
        /// </summary>
        readonly string home = Environment.CurrentDirectory;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own empty folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public JobTests()
        {
            Directory.CreateDirectory(folder);
            // The relative names below, and every export, land in the temporary folder.
            Environment.CurrentDirectory = folder;
            // Quoted fields, an embedded comma, doubled quotes and a ragged row.
            File.WriteAllText("a.csv", "name,note\n\"Smith, J\",\"said \"\"hi\"\"\"\nshort\n");
            File.WriteAllText("b.csv", "x,y\n1,2\n");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = home;
            // Recursive, so the exported files and folders go too.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Console.Out is restored in finally even if Main throws. Trim drops the newline from
        /// WriteLine so printed can be compared with a path.
        /// </summary>
        static int Start(out string printed, params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
                printed = output.ToString().Trim();
            }
        }

        static string Extract(string pattern)
        {
            // Single throws unless exactly one entry matches, which asserts there is exactly one
            // output. An empty pattern matches a folder or a file alike.
            return Directory.GetFileSystemEntries(".", "Data Extract *" + pattern).Single();
        }

        static ISheet ReadSheet(string path, int count, int index)
        {
            using (FileStream fs = File.OpenRead(path))
            {
                XSSFWorkbook wb = new XSSFWorkbook(fs);
                // Checks the sheet count before returning the requested sheet.
                Assert.Equal(count, wb.NumberOfSheets);
                return wb.GetSheetAt(index);
            }
        }

        static void AssertSheetA(ISheet sheet)
        {
            Assert.Equal("a", sheet.SheetName);
            // An embedded comma survives inside a quoted field, and doubled quotes collapse to
            // one.
            Assert.Equal("Smith, J", sheet.GetRow(1).GetCell(0).StringCellValue);
            Assert.Equal("said \"hi\"", sheet.GetRow(1).GetCell(1).StringCellValue);
            Assert.Equal("short", sheet.GetRow(2).GetCell(0).StringCellValue);
            AssertHeaderStyled(sheet);
        }

        static void AssertHeaderStyled(ISheet sheet)
        {
            IFont header = sheet.GetRow(0).GetCell(0).CellStyle.GetFont(sheet.Workbook);
            IFont data = sheet.GetRow(1).GetCell(0).CellStyle.GetFont(sheet.Workbook);
            Assert.True(header.IsBold);
            // A bold 11-point header next to a non-bold data cell shows that the header style was
            // applied.
            Assert.Equal(11, header.FontHeightInPoints);
            Assert.False(data.IsBold);
        }

        [Fact]
        public void Csv_WritesOneQuotedFilePerSheetInOneFolder()
        {
            string printed;
            Assert.Equal(0, Start(out printed, "csv", "a.csv", "b.csv"));

            Assert.Equal(Path.GetFullPath(Extract("")), printed);
            // Every value is written quoted, and the missing second cell of "short" becomes "".
            // Line endings are normalised first.
            Assert.Equal("\"name\",\"note\"\n\"Smith, J\",\"said \"\"hi\"\"\"\n\"short\",\"\"\n",
                File.ReadAllText(Path.Combine(printed, "a.csv")).Replace("\r\n", "\n"));
            Assert.Equal("\"x\",\"y\"\n\"1\",\"2\"\n", File.ReadAllText(Path.Combine(printed, "b.csv")).Replace("\r\n", "\n"));
        }

        [Fact]
        public void Npoi_WritesAllSheetsToOneStyledWorkbook()
        {
            string printed;
            Assert.Equal(0, Start(out printed, "npoi", "a.csv", "b.csv"));

            // A single workbook holds both sheets in argument order.
            Assert.Equal(Path.GetFullPath(Extract(".xlsx")), printed);
            AssertSheetA(ReadSheet(printed, 2, 0));
            ISheet b = ReadSheet(printed, 2, 1);
            Assert.Equal("b", b.SheetName);
            AssertHeaderStyled(b);
        }

        [Fact]
        public void NpoiFilePerScript_WritesOneStyledWorkbookPerSheet()
        {
            string printed;
            // With /fileperscript the printed path is a folder holding one workbook per sheet,
            // named after the sheet.
            Assert.Equal(0, Start(out printed, "npoi", "/fileperscript", "a.csv", "b.csv"));

            Assert.True(Directory.Exists(printed));
            AssertSheetA(ReadSheet(Path.Combine(printed, "a.xlsx"), 1, 0));
            AssertHeaderStyled(ReadSheet(Path.Combine(printed, "b.xlsx"), 1, 0));
        }

        [Fact]
        public void Excel_WithoutExcel_CannotConnect()
        {
            string printed;
            // Connect fails on a machine without Excel, so nothing is exported.
            Assert.NotEqual(0, Start(out printed, "excel", "a.csv"));
            Assert.Empty(Directory.GetFileSystemEntries(".", "Data Extract *"));
        }

        [Fact]
        public void Start_WithoutTargetOrFile_ExitsNonZero()
        {
            string printed;
            // Covers no arguments at all, an unknown target, and a target with no file.
            Assert.NotEqual(0, Start(out printed));
            Assert.NotEqual(0, Start(out printed, "xls", "a.csv"));
            Assert.NotEqual(0, Start(out printed, "csv"));
            Assert.Empty(Directory.GetFileSystemEntries(".", "Data Extract *"));
        }

        [Fact]
        public void Show_OpensTheResultThroughExplorer()
        {
            // The stubs folder is put first on PATH so the program that /show launches is found
            // there.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            try
            {
                string printed;
                // Nothing is printed under /show, but the exported folder must still exist.
                Assert.Equal(0, Start(out printed, "csv", "/show", "a.csv"));
                Assert.True(File.Exists(Path.Combine(Extract(""), "a.csv")));
                // Explorer runs on its own: it is given time to list the folder before it is removed.
                Thread.Sleep(1000);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void Exe_CopiedAlone_LoadsNpoiFromItsResources()
        {
            // Only the exe is copied, without its dependency files. Success under mono therefore
            // means NPOI was loaded from the embedded resources.
            File.Copy(typeof(Program).Assembly.Location, "DataUploadClient.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "DataUploadClient.exe npoi b.csv");
            start.UseShellExecute = false;
            using (Process mono = Process.Start(start))
            {
                mono.WaitForExit();
                Assert.Equal(0, mono.ExitCode);
            }

            // Row 1, column 1 of b.csv holds "2".
            Assert.Equal("2", ReadSheet(Extract(".xlsx"), 1, 0).GetRow(1).GetCell(1).StringCellValue);
        }

        [Fact]
        public void CsvFileDump_QuotesEveryValueAfterStartColEmptyFields()
        {
            CSVFileDump csv = new CSVFileDump();
            csv.Connect();
            csv.NextSheet("s");
            // With a start column of 3, two empty fields come first. The quote is doubled, and the
            // null cell becomes "", giving ,,"a""b","".
            csv.ShipToExcel(2, new string[,] { { "a\"b", null } }, 1, 1, 3);

            // TrimEnd drops the trailing line ending.
            Assert.Equal(",,\"a\"\"b\",\"\"", File.ReadAllText(Path.Combine(csv.SaveToFile(), "s.csv")).TrimEnd());
        }

        [Fact]
        public void Npoi_PlacesDataFromStartColIntoExistingRows()
        {
            ExcelLink.NPOI npoi = new ExcelLink.NPOI(false);
            npoi.Connect();
            npoi.NextSheet("s");
            // Start column 3 puts "c" and "d" at cell indexes 2 and 3, and "a" then goes to index
            // 0, so index 1 stays absent.
            npoi.ShipToExcel(2, new string[,] { { "c", "d" } }, 1, 1, 3);
            // A second batch into the same, last, row keeps the cells of the first.
            npoi.ShipToExcel(1, new string[,] { { "a" } }, 1, 1, 1);

            // Without /fileperscript, SaveToFile returns the workbook path.
            IRow row = ReadSheet(npoi.SaveToFile(), 1, 0).GetRow(0);
            Assert.Equal("a", row.GetCell(0).StringCellValue);
            Assert.Null(row.GetCell(1));
            Assert.Equal("c", row.GetCell(2).StringCellValue);
            Assert.Equal("d", row.GetCell(3).StringCellValue);
        }
    }
}
