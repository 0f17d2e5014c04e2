/*
 * Builds a two-sheet Excel report through the ReportGenerator builders and saves it under the path
 * from the first argument. The AutoMapper maps must exist before any format condition is built.
 * The builders only describe the layout until report.Build writes it into a new workbook.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using AutoMapper;
using Microsoft.Office.Interop.Excel;
using ReportGenerator;

namespace ReportExample
{
    /// <summary>
    /// Builds a small two-sheet report and saves it to the path given on the command line.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // FormatConditionBuilder maps its enums to Excel's through AutoMapper, configured by its caller.
            Mapper.Initialize(cfg =>
            {
                cfg.CreateMap<EFormatConditionType, XlFormatConditionType>();
                cfg.CreateMap<EFormatConditionOperator, XlFormatConditionOperator>();
            });

            string path = Path.GetFullPath(args.Length > 0 ? args[0] : "report.txt");
            var report = new ReportBuilder { Folder = Path.GetDirectoryName(path), FileName = Path.GetFileName(path) };
            report.AddStyle("Header").SetBold(true).SetInteriorColor(Color.LightGray);

            // Every block here is added with AddRangeDown(0, 0), so SheetBuilder.Build stacks the
            // header, the data rows and the total directly under one another.
            SheetBuilder results = report.AddSheet("Results", 0).FreezeHeader();
            RangeBuilder header = results.AddRangeDown(0, 0).SetStyleName("Header").AddBorderTop().AddBorderBottom();
            header.AddSubRange(0, 0).SetValue("Student");
            header.AddSubRange(0, 1).SetValue("Score");
            RangeBuilder rows = results.AddRangeDown(0, 0);
            string[,] data = { { "Ivanov", "92" }, { "Petrova", "78" }, { "Sidorov", "55" } };
            for (int i = 0; i < data.GetLength(0); i++)
            {
                rows.AddSubRange(i, 0).SetValue(data[i, 0]);
                rows.AddSubRange(i, 1).SetValue(data[i, 1]);
            }
            // Cells below 60 get a salmon fill; of the sample scores, only 55 qualifies.
            rows.AddSubRange(0, 1, 3, 1).AddFormatConditionBuilder(new FormatConditionBuilder().CellLessThen("60", Color.Salmon));
            RangeBuilder total = results.AddRangeDown(0, 0);
            total.AddSubRange(0, 0).SetValue("Average");
            // The R1C1 formula averages the three cells above it in the same column, which are the
            // three scores, as long as the total row follows the data rows directly.
            total.AddSubRange(0, 1).SetFormula("=AVERAGE(R[-3]C:R[-1]C)").SetName("Average");

            // Sheet number 1 is inserted after the workbook's first sheet, so Results, built at
            // number 0, stays ahead of it.
            SheetBuilder about = report.AddSheet("About", 1);
            RangeBuilder title = about.AddRangeDown(0, 0).SetValue("Exam results");
            title.ColumnCount = 3;
            title.AddMerge();
            about.AddRangeDown(0, 0).SetValue("Source").AddComment("Taken from the exam server");
            about.AddRangeDown(0, 0).AddHyperlink("https://example.org/exams", "Exam rules");

            Workbook workbook = new Application().Workbooks.Add();
            IList<Worksheet> sheets = new List<Worksheet>();
            report.Build(workbook, ref sheets);
            Console.WriteLine("Saved " + report.Path);
        }
    }
}
