/*
 * Tests ReportBuilder against a live Excel through COM interop. Each test declares sheets, blocks
 * of cells, styles and conditions, and the shared Build helper runs them into a workbook. The
 * tests then read the results back from the cells, styles, saved file or active window. The static
 * constructor must configure AutoMapper before any test calls Build. Tests that set Folder write
 * into a fresh temporary folder and remove it at the end, while the others turn auto-save off
 * through Unsaved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using AutoMapper;
using Microsoft.Office.Interop.Excel;
using ReportGenerator;
using Xunit;

namespace ExamCentre.Tests.ReportGenerator
{
    public class ReportBuilderTests
    {
        static ReportBuilderTests()
        {
            // FormatConditionBuilder maps through the static Mapper, which its caller configures once.
            Mapper.Initialize(cfg =>
            {
                cfg.CreateMap<EFormatConditionType, XlFormatConditionType>();
                cfg.CreateMap<EFormatConditionOperator, XlFormatConditionOperator>();
            });
        }

        /// <summary>
        /// Opens a new Excel workbook unless one is passed, and lets report.Build fill a list
        /// passed by ref. It checks that the list names the report's sheets in ascending Number
        /// order, so sheets added as Two(2), Three(3), One(1) must come back as One, Two, Three. It
        /// returns the book so tests can inspect it or hand it to a second Build.
        /// </summary>
        private static Workbook Build(ReportBuilder report, Workbook book = null)
        {
            book = book ?? new Application().Workbooks.Add();
            IList<Worksheet> sheets = new List<Worksheet>();
            report.Build(book, ref sheets);
            Assert.Equal(report.SheetDictionary.Values.OrderBy(s => s.Number).Select(s => s.Name), sheets.Select(s => s.Name));
            return book;
        }

        /// <summary>
        /// With auto-save off, Build writes no file, so Folder and FileName can stay unset.
        /// </summary>
        private static ReportBuilder Unsaved() => new ReportBuilder { IsAutoSaveReport = false };

        /// <summary>
        /// A Guid-named folder under the temp path gives each saving test its own location, which
        /// the test deletes recursively when it ends.
        /// </summary>
        private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        [Fact]
        public void Build_LaysOutSheetsAndSavesTheReport()
        {
            var report = new ReportBuilder { Folder = NewFolder(), FileName = "report.xls" };
            report.AddStyle("Header").SetBold(true);
            SheetBuilder results = report.AddSheet("Results", 0).FreezeHeader();
            // The header starts at A1, and its two sub-ranges at columns 0 and 1 make it span
            // A1:B1, which receives the style and the bottom border.
            RangeBuilder header = results.AddRangeDown(0, 0).SetStyleName("Header").AddBorderBottom();
            header.AddSubRange(0, 0).SetValue("Student");
            header.AddSubRange(0, 1).SetValue("Score");
            // Placed below the header and offset one column, this lands on B2 and holds an R1C1
            // formula that doubles the cell above.
            results.AddRangeDown(0, 1).SetFormula("=R[-1]C*2");
            RangeBuilder title = report.AddSheet("About", 1).AddRangeDown(0, 0).SetValue("Exam results");
            // Widening the title to two columns makes the merge cover A1:B1 on the About sheet.
            title.ColumnCount = 2;
            title.AddMerge();

            Workbook book = Build(report);

            // The workbook's own default sheet is expected to survive after the two built sheets
            // numbered 0 and 1.
            Assert.Equal(new[] { "Results", "About", "Лист1" }, book.Sheets.Cast<Worksheet>().Select(s => s.Name));
            // Interop collections are 1-based, so index 1 is the Results sheet.
            Worksheet sheet = book.Worksheets[1];
            Assert.Equal("Score", sheet.Cells[1, 2].Value);
            Assert.Equal("Header", sheet.Range["A1:B1"].Style);
            Assert.Equal(XlLineStyle.xlContinuous, sheet.Range["A1:B1"].Borders[XlBordersIndex.xlEdgeBottom].LineStyle);
            Assert.Equal("=R[-1]C*2", sheet.Cells[2, 2].FormulaR1C1Local);
            Assert.True(book.Worksheets[2].Range["A1:B1"].MergeCells);
            // Auto-save is on here, so the file at report.Path must already hold text from the
            // About sheet.
            Assert.Contains("Exam results", File.ReadAllText(report.Path));
            Directory.Delete(report.Folder, true);
        }

        [Fact]
        public void Blocks_ShiftLaterBlocksByConnectionType()
        {
            ReportBuilder report = Unsaved();
            SheetBuilder sheet = report.AddSheet("S", 0);
            // With offset (1,1) and a 2×2 size, this block fills B2:C3.
            RangeBuilder down = sheet.AddRangeDown(1, 1).SetValue("down");
            down.RowCount = 2;
            down.ColumnCount = 2;
            // Each later block is placed from where the previous one ended and by its connection
            // type. The assertions trace right to B4, downRight to C4 and next to D5.
            sheet.AddRangeRight(0, 0).SetValue("right");
            sheet.AddRange(0, 0).SetValue("downRight");
            sheet.AddRangeDown(0, 0).SetValue("next");

            Worksheet built = Build(report).Worksheets[1];

            Assert.Equal("down", built.Cells[2, 2].Value);
            Assert.Equal("down", built.Cells[3, 3].Value);
            Assert.Equal("right", built.Cells[4, 2].Value);
            Assert.Equal("downRight", built.Cells[4, 3].Value);
            Assert.Equal("next", built.Cells[5, 4].Value);
        }

        [Fact]
        public void SubRanges_GrowTheirParent()
        {
            ReportBuilder report = Unsaved();
            report.AddStyle("S").SetItalic(true);
            SheetBuilder sheet = report.AddSheet("S", 0);
            RangeBuilder parent = sheet.AddRangeDown(0, 0).SetStyleName("S");
            // The sub-range starts one row and two columns into the parent and spans 2×3, so the
            // parent grows to 1+2 rows by 2+3 columns. The nested value sits one row into that
            // sub-range, at C3.
            parent.AddSubRange(1, 2, 2, 3).AddSubRange(1, 0).SetValue("nested");
            // Because it is connected down, this block starts under the grown parent, at A4.
            sheet.AddRangeDown(0, 0).SetValue("after");

            Worksheet built = Build(report).Worksheets[1];

            Assert.Equal((3, 5), (parent.RowCount, parent.ColumnCount));
            Assert.Equal("S", built.Range["A1:E3"].Style);
            Assert.Equal("nested", built.Cells[3, 3].Value);
            Assert.Equal("after", built.Cells[4, 1].Value);
        }

        [Fact]
        public void Styles_IncludeOnlyWhatIsSetAndColourEachEdge()
        {
            ReportBuilder report = Unsaved();
            report.AddStyle("Fill").SetInteriorColor(Color.Yellow);
            report.AddStyle("Ink").SetFontColor(Color.Blue);
            // The left border is given no colour and is expected to default to thin black. The top
            // border is set twice, and the later red setting must win.
            report.AddStyle("Edges").SetNumberFormat("0.00").SetBorder(XlBordersIndex.xlEdgeLeft)
                .SetBorder(XlBordersIndex.xlEdgeTop).SetBorder(XlBordersIndex.xlEdgeTop, Color.Red);
            // A colour set on a range goes straight onto the cell's interior rather than into a
            // named style.
            report.AddSheet("S", 0).AddRangeDown(0, 0).SetInteriorColor(Color.Green);

            // Building the same report twice into one book checks that existing styles are taken
            // over again without error.
            Workbook book = Build(report, Build(report));

            Style fill = book.Styles.Cast<Style>().Single(s => s.Name == "Fill");
            // Only the interior was set, so only IncludePatterns may be switched on.
            Assert.Equal(new[] { false, false, false, false, true, false },
                new[] { fill.IncludeNumber, fill.IncludeAlignment, fill.IncludeBorder, fill.IncludeFont, fill.IncludePatterns, fill.IncludeProtection });
            Assert.Equal(ColorTranslator.ToOle(Color.Yellow), fill.Interior.Color);
            Style ink = book.Styles.Cast<Style>().Single(s => s.Name == "Ink");
            Assert.Equal((true, false), (ink.IncludeFont, ink.IncludePatterns));
            Assert.Equal(ColorTranslator.ToOle(Color.Blue), ink.Font.Color);
            Assert.Equal(ColorTranslator.ToOle(Color.Green), book.Worksheets[1].Cells[1, 1].Interior.Color);
            Style edges = book.Styles.Cast<Style>().Single(s => s.Name == "Edges");
            Assert.Equal(new[] { true, true, false }, new[] { edges.IncludeNumber, edges.IncludeBorder, edges.IncludeFont });
            Assert.Equal(ColorTranslator.ToOle(Color.Red), edges.Borders[XlBordersIndex.xlEdgeTop].Color);
            Assert.Equal(ColorTranslator.ToOle(Color.Black), edges.Borders[XlBordersIndex.xlEdgeLeft].Color);
            Assert.Equal(XlBorderWeight.xlThin, edges.Borders[XlBordersIndex.xlEdgeLeft].Weight);
        }

        [Fact]
        public void DuplicateSheetNumberOrStyleName_IsRefused()
        {
            var report = new ReportBuilder();
            report.AddSheet("A", 1);
            report.AddStyle("S");

            // A repeated sheet number or style name throws ArgumentException and leaves the first
            // entry in place, keyed by its number.
            Assert.Throws<ArgumentException>(() => report.AddSheet("B", 1));
            Assert.Throws<ArgumentException>(() => report.AddStyle("S"));
            Assert.Equal("A", report.SheetDictionary[1].Name);
        }

        [Fact]
        public void Build_DeletesTheOldFileAndAllOldSheetsButOne()
        {
            var report = new ReportBuilder { Folder = NewFolder(), FileName = "old.xls" };
            // The stale file and the stale cell values let the test prove that Build replaces
            // both.
            File.WriteAllText(report.Path, "stale");
            report.AddSheet("New", 1);
            Workbook book = new Application().Workbooks.Add();
            book.Worksheets.Add();
            book.Worksheets.Add();
            foreach (Worksheet old in book.Sheets)
            {
                old.Cells[1, 1].Value = "stale";
            }

            Build(report, book);

            // Of the three old sheets, only the default-named one is kept, and it is cleared,
            // ahead of the sheet numbered 1.
            Assert.Equal(new[] { "Лист1", "New" }, book.Sheets.Cast<Worksheet>().Select(s => s.Name));
            Assert.Null(book.Worksheets[1].Cells[1, 1].Value);
            Assert.DoesNotContain("stale", File.ReadAllText(report.Path));
            Directory.Delete(report.Folder, true);
        }

        [Fact]
        public void Build_KeepsEverySheetWhenAddedOutOfNumberOrder()
        {
            ReportBuilder report = Unsaved();
            report.AddSheet("Two", 2);
            report.AddSheet("Three", 3);
            report.AddSheet("One", 1);

            Workbook book = Build(report);

            // Sheets numbered from 1 are expected after the kept default sheet and in number
            // order, whatever order they were added in.
            Assert.Equal(new[] { "Лист1", "One", "Two", "Three" }, book.Sheets.Cast<Worksheet>().Select(s => s.Name));
        }

        [Fact]
        public void FormatConditions_MapToExcelTypesAndOperators()
        {
            ReportBuilder report = Unsaved();
            RangeBuilder range = report.AddSheet("S", 0).AddRangeDown(0, 0);
            range.AddFormatConditionBuilder(new FormatConditionBuilder().CellGreaterThen("100", Color.Red));
            range.AddFormatConditionBuilder(new FormatConditionBuilder().CellLessThen("10", Color.Blue));
            range.AddFormatConditionBuilder(new FormatConditionBuilder().CellEqual("5", Color.Blue));
            // An expression condition goes through the same AutoMapper enum maps as the
            // helper-built cell-value conditions.
            range.AddFormatConditionBuilder(EFormatConditionType.EExpression, EFormatConditionOperator.EEqual, "=A1>0", Color.Green);

            FormatConditions conditions = Build(report).Worksheets[1].Cells[1, 1].FormatConditions;

            Assert.Equal(
                new[] { "xlCellValue xlGreater 100", "xlCellValue xlLess 10", "xlCellValue xlEqual 5", "xlExpression xlEqual =A1>0" },
                Enumerable.Range(1, conditions.Count).Select(i => $"{conditions[i].Type} {(XlFormatConditionOperator)conditions[i].Operator} {conditions[i].Formula1}"));
            Assert.Equal(ColorTranslator.ToOle(Color.Red), conditions[1].Interior.Color);
        }

        [Fact]
        public void Freeze_ByHeaderThenByRowAndColumnNumbers()
        {
            ReportBuilder report = Unsaved();
            report.AddSheet("Header", 0).FreezeHeader();
            report.AddSheet("Numbers", 1).FreezeHeader().SetFreezeRowNumber(3).SetFreezeColumNumber(2);
            report.AddSheet("RowsOnly", 2).SetFreezeRowNumber(4);

            Workbook book = Build(report);

            // ActiveWindow follows whichever sheet is active, so each sheet is activated before
            // its split is read.
            Window window = book.Application.ActiveWindow;
            book.Worksheets[1].Activate();
            Assert.Equal((1, 0), (window.SplitRow, window.SplitColumn));
            book.Worksheets[2].Activate();
            // Explicit row and column numbers override FreezeHeader, and the split falls before
            // them: row 3 and column 2 give splits of 2 and 1.
            Assert.Equal((2, 1), (window.SplitRow, window.SplitColumn));
            book.Worksheets[3].Activate();
            // Setting only a row number leaves the column split at 0.
            Assert.Equal((3, 0), (window.SplitRow, window.SplitColumn));
        }
    }
}
