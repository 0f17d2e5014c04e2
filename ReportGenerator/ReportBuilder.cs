/*
 * Collects numbered sheet builders and named style builders, then renders them into an existing
 * Excel workbook: it reduces the workbook to one empty sheet, adds the styles, builds the sheets
 * in ascending number, hands each new worksheet back through the caller's list, and optionally
 * saves to Folder and FileName. With IsAutoSaveReport on, any file already at Path is deleted
 * before building and written again afterwards.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using System.IO;
using System.Linq;

namespace ReportGenerator
{
    public class ReportBuilder
    {
        /// <summary>
        /// Defaults to the user's Personal (Documents) folder; Path joins it with FileName.
        /// </summary>
        public string Folder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        public string FileName { get; set; } = "NewReport.xls";

        public string Path => System.IO.Path.Combine(Folder, FileName);

        public Dictionary<int, SheetBuilder> SheetDictionary { get; private set; } = new Dictionary<int, SheetBuilder>();

        public Dictionary<string, StyleBuilder> StyleDictionary { get; private set; } = new Dictionary<string, StyleBuilder>();

        public bool IsAutoSaveReport { get; set; } = true;

        /// <summary>
        /// Sheet numbers must be unique; a repeat throws ArgumentException and leaves the stored
        /// entry untouched. The number only sets build order, and the SheetBuilder returned is the
        /// stored instance to configure.
        /// </summary>
        public SheetBuilder AddSheet(string nameSheet, int numberSheet)
        {
            if (SheetDictionary.ContainsKey(numberSheet))
            {
                throw new System.ArgumentException("Sheet with this numberSheer already exists");
            }

            SheetDictionary[numberSheet] = new SheetBuilder
            {
                Name = nameSheet,
                Number = numberSheet
            };

            return SheetDictionary[numberSheet];
        }

        public StyleBuilder AddStyle(string nameStyle)
        {
            // Style names must be unique; a repeat throws ArgumentException before anything is
            // replaced.
            if (StyleDictionary.ContainsKey(nameStyle))
            {
                throw new System.ArgumentException("Style with this nameStyle already exists");
            }

            StyleDictionary[nameStyle] = new StyleBuilder
            {
                Name = nameStyle
            };

            return StyleDictionary[nameStyle];
        }

        public Workbook Build(Workbook excelWorkbook, ref IList<Worksheet> excelWorksheets)
        {
            // Clearing runs first, so styles and sheets are added to a workbook holding a single
            // blank sheet.
            BeforeBuild(excelWorkbook);

            // Styles are built before any sheet, whose ranges may assign a style by name.
            foreach (KeyValuePair<string, StyleBuilder> pair in this.StyleDictionary)
                pair.Value.Build(excelWorkbook);

            // Sheets are built in order of Number, so building one never deletes a sheet built
            // before it.
            foreach (KeyValuePair<int, SheetBuilder> pair in SheetDictionary.OrderBy(item => item.Key))
            {
                Worksheet sheet = pair.Value.Build(excelWorkbook);
                // Appends to whatever the caller's list already holds, so new entries follow
                // ascending Number.
                excelWorksheets.Add(sheet);
            }

            // Saves only with autosave on and a non-empty Path; FileFormat left as Missing lets
            // Excel choose its default format.
            if (IsAutoSaveReport && !string.IsNullOrEmpty(Path))
            {
                //NOTE Без этого файл блокируется
                excelWorkbook.SaveAs(
                    Filename: Path,
                    FileFormat: Type.Missing,
                    Password: Type.Missing,
                    WriteResPassword: Type.Missing,
                    ReadOnlyRecommended: Type.Missing,
                    CreateBackup: Type.Missing,
                    AccessMode: XlSaveAsAccessMode.xlNoChange,
                    ConflictResolution: Type.Missing,
                    AddToMru: Type.Missing,
                    TextCodepage: Type.Missing,
                    TextVisualLayout: Type.Missing,
                    Local: Type.Missing);
            }

            return excelWorkbook;
        }

        private void BeforeBuild(Workbook excelWorkbook)
        {
            // Deleting the old file here means the later SaveAs creates the file instead of
            // writing over an existing one.
            if (IsAutoSaveReport && File.Exists(Path))
            {
                File.Delete(Path);
            }

            // Every sheet is cleared, and all but the last remaining one are deleted, because a
            // workbook cannot be left with no sheets; the survivor is renamed to the default name.
            // The loop runs over a copy of the collection it deletes from, so no sheet is skipped.
            foreach (Microsoft.Office.Interop.Excel.Worksheet sheet in excelWorkbook.Sheets.Cast<Worksheet>().ToList())
            {
                // Each sheet is emptied of content and formatting before the delete check, so the
                // one that survives is blank.
                sheet.UsedRange.Clear();
                if (excelWorkbook.Sheets.Count > 1)
                {
                    sheet.Delete();
                }
                else
                {
                    sheet.Name = "Лист1";
                }
            }
        }
    }
}
