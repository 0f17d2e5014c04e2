/*
 * Describes one worksheet and writes it into an Excel workbook through Office interop. Callers set
 * the name and position, add ranges and set freeze options through chained calls. Build then
 * places the sheet and builds each range in list order at a running row and column offset. It
 * autofits what has been written so far after each range, and freezes panes last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace ReportGenerator
{
    public class SheetBuilder
    {
        public string Name { get; set; }

        /// <summary>
        /// Zero-based position Build gives the new sheet: 0 puts it first, and 2 makes it the third
        /// sheet.
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// When false, Build skips column autofit; row heights are autofitted either way.
        /// </summary>
        public bool IsWidthAutoFit { get; set; } = true;

        public bool FreezeFirstRow { get; private set; }

        /// <summary>
        /// Column index of the cell selected before freezing, so 3 freezes columns 1 and 2, and 1
        /// freezes none but still runs the freeze step.
        /// </summary>
        public int FreezeColumNumber { get; set; }

        /// <summary>
        /// Row index of the cell selected before freezing, so 3 freezes rows 1 and 2.
        /// </summary>
        public int FreezeRowNumber { get; set; }

        /// <summary>
        /// Build lays the ranges out in this order, and each range's connection type decides where
        /// the next one starts.
        /// </summary>
        public List<RangeBuilder> RangeList { get; private set; } = new List<RangeBuilder>();

        /// <summary>
        /// The shifts are the range's offset from the running position. Down pushes later ranges
        /// below this one, and the range is returned so the caller can fill it in.
        /// </summary>
        public RangeBuilder AddRangeDown(int rowShift, int columnShift)
        {
            RangeBuilder rangeBuilder = new RangeBuilder
            {
                RowPos = rowShift,
                ColumnPos = columnShift,
                ConnectionType = RangeBuilder.EConnectionType.Down
            };
            RangeList.Add(rangeBuilder);
            return rangeBuilder;
        }
        /// <summary>
        /// Right pushes later ranges to the right of this range.
        /// </summary>
        public RangeBuilder AddRangeRight(int rowShift, int columnShift)
        {
            RangeBuilder rangeBuilder = new RangeBuilder
            {
                RowPos = rowShift,
                ColumnPos = columnShift,
                ConnectionType = RangeBuilder.EConnectionType.Right
            };
            RangeList.Add(rangeBuilder);
            return rangeBuilder;
        }

        /// <summary>
        /// DownRight pushes later ranges both below and to the right, so the next one starts
        /// diagonally past this range.
        /// </summary>
        public RangeBuilder AddRange(int rowShift, int columnShift)
        {
            RangeBuilder rangeBuilder = new RangeBuilder
            {
                RowPos = rowShift,
                ColumnPos = columnShift,
                ConnectionType = RangeBuilder.EConnectionType.DownRight
            };
            RangeList.Add(rangeBuilder);
            return rangeBuilder;
        }

        public SheetBuilder FreezeHeader()
        {
            FreezeFirstRow = true;
            return this;
        }
        public SheetBuilder SetFreezeColumNumber(int value)
        {
            FreezeColumNumber = value;
            return this;
        }
        public SheetBuilder SetFreezeRowNumber(int value)
        {
            FreezeRowNumber = value;
            return this;
        }

        public Microsoft.Office.Interop.Excel.Worksheet Build(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            // Worksheets is 1-based. Number 2 trims the workbook to at most 3 sheets and pads it
            // to at least 2, so the insert below lands at index 3.
            while (workbook.Worksheets.Count > Number + 1)
            {
                workbook.Worksheets[Number + 1].Delete();
            }
            while (workbook.Worksheets.Count < Number)
            {
                workbook.Worksheets.Add();
            }
            // Number 0 inserts before sheet 1; otherwise the sheet is inserted after sheet Number.
            Microsoft.Office.Interop.Excel.Worksheet worksheet = workbook.Worksheets.Add(
                Number == 0 ? workbook.Worksheets[Number + 1] : System.Type.Missing,
                Number == 0 ? System.Type.Missing : workbook.Worksheets[Number]);

            worksheet.Name = Name;

            // Running offset that each range's RowPos and ColumnPos are added to.
            int rowShift = 0;
            int columnShift = 0;
            foreach (var rangeBuilder in RangeList)
            {
                // RowPos, RowCount and the column values are read only after the range has been
                // built.
                rangeBuilder.Build(worksheet, rowShift, columnShift);
                
                if (IsWidthAutoFit)
                {
                    // The fitted area runs from A1 to this range's bottom right corner, so earlier
                    // ranges are refitted each time.
                    worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[rangeBuilder.RowPos + rangeBuilder.RowCount + rowShift, rangeBuilder.ColumnPos + rangeBuilder.ColumnCount + columnShift]].Columns.AutoFit();
                }
                worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[rangeBuilder.RowPos + rangeBuilder.RowCount + rowShift, rangeBuilder.ColumnPos + rangeBuilder.ColumnCount + columnShift]].Rows.AutoFit();

                // A Down range at RowPos 1 with RowCount 5 moves the rows 6 lower. A Right range
                // moves the rows only by its RowPos, so ranges placed side by side stay level.
                rowShift += rangeBuilder.ConnectionType == RangeBuilder.EConnectionType.Down ||
                            rangeBuilder.ConnectionType == RangeBuilder.EConnectionType.DownRight
                    ? rangeBuilder.RowPos + rangeBuilder.RowCount
                    : rangeBuilder.RowPos;
                columnShift += rangeBuilder.ConnectionType == RangeBuilder.EConnectionType.Right ||
                               rangeBuilder.ConnectionType == RangeBuilder.EConnectionType.DownRight
                    ? rangeBuilder.ColumnPos + rangeBuilder.ColumnCount
                    : rangeBuilder.ColumnPos;
            }
            if (FreezeFirstRow)
            {
                // Panes belong to the active window. The old freeze is cleared and the sheet is
                // activated, then A2 is selected so only row 1 freezes.
                workbook.Application.ActiveWindow.FreezePanes = false;
                worksheet.Activate();
                worksheet.Range["A2"].Select();
                workbook.Application.ActiveWindow.FreezePanes = true;
            }
            // Runs after the header freeze, so when both are set this one decides the frozen area.
            if (FreezeColumNumber > 0 || FreezeRowNumber > 0)
            {
                workbook.Application.ActiveWindow.FreezePanes = false;
                worksheet.Activate();
                // The panes freeze above and left of the selected cell. A number left at 0 selects
                // the first row or column, so nothing is frozen along it.
                worksheet.Cells[Math.Max(FreezeRowNumber, 1), Math.Max(FreezeColumNumber, 1)].Select();
                workbook.Application.ActiveWindow.FreezePanes = true;
            }

            return worksheet;
        }
    }


}
