/*
 * Describes a rectangular block of worksheet cells and its nested blocks, collecting content,
 * formatting and extras through chainable setters, then writes all of it to an Excel worksheet
 * through interop in one Build call. Positions are zero-based offsets from a parent's origin, so a
 * tree of RangeBuilders lays out a report relative to a single anchor. Build writes this block's
 * content first, recurses into the subranges, widens its own size to cover them, and only then
 * applies style, borders, comment, hyperlink, merge, conditional formats, name and autofilter over
 * the enlarged area. The setters only store state; nothing reaches Excel until Build runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Microsoft.Office.Interop.Excel;
using NLog;

namespace ReportGenerator
{
    public class RangeBuilder
    {
        #region Fields

        private readonly ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion

        #region Properties

        /// <summary>
        /// Child blocks whose RowPos and ColumnPos count from this block's top-left; Build grows
        /// this block's RowCount and ColumnCount until they enclose every child.
        /// </summary>
        public List<RangeBuilder> SubrangeList { get; private set; } = new List<RangeBuilder>();

        public string StyleName { get; private set; }

        /// <summary>
        /// Zero-based offset from the origin passed to Build (for a subrange, the parent's absolute
        /// top-left); Build adds 1 to reach Excel's one-based Cells, and RowPos works the same way
        /// for rows.
        /// </summary>
        public int ColumnPos { get; set; }

        public int RowPos { get; set; }

        /// <summary>
        /// Size in cells, 1 by default; Build may enlarge this and RowCount to fit subranges, and
        /// the enlarged values stay on the object for any later Build.
        /// </summary>
        public int ColumnCount { get; set; } = 1;

        public int RowCount { get; set; } = 1;

        public bool IsBorderAround { get; private set; }

        public string Value { get; private set; }

        public string Formula { get; private set; }

        public string Name { get; private set; }

        public bool AutoFilter { get; set; }

        public int? ColumnWidth { get; set; }

        public Color? InteriorColor { get; private set; }

        public CommentBuilder Comment { get; private set; }

        public HyperlinkBuilder Hyperlink { get; private set; }

        public MergeBuilder Merge { get; private set; }

        public BorderBuilder Border { get; private set; }

        public IList<FormatConditionBuilder> FormatConditionBuilders { get; private set; }

        public EConnectionType ConnectionType;

        public enum EConnectionType
        {
            Down = 0,
            Right = 1,
            DownRight = 2
        }

        #endregion

        #region Constructor

        public RangeBuilder()
        {
            FormatConditionBuilders = new List<FormatConditionBuilder>();
        }

        #endregion

        #region Methods

        public RangeBuilder AddSubRange(int row, int column)
        {
            // Creates a one-by-one child at the given offset and returns the child, not this, so
            // calls chained after it configure the child.
            return AddSubRange(row, column, 1, 1);
        }

        /// <summary>
        /// Attaches an existing builder as a child, overwriting its RowPos and ColumnPos but
        /// keeping its own counts. Adding the same builder twice lists it twice, both at the last
        /// position set, so it is built twice.
        /// </summary>
        public RangeBuilder AddSubRange(int row, int column, RangeBuilder range)
        {
            range.RowPos = row;
            range.ColumnPos = column;
            SubrangeList.Add(range);

            return range;
        }

        public RangeBuilder AddSubRange(int row, int column, int rowCount, int columnCount)
        {
            var subRange = new RangeBuilder()
            {
                RowPos = row,
                ColumnPos = column,
                RowCount = rowCount,
                ColumnCount = columnCount,
            };
            SubrangeList.Add(subRange);
            return subRange;
        }

        public RangeBuilder SetValue(string value)
        {
            _logger.Trace($"RangeBuilder.SetValue({value}), RowPos = {RowPos}, ColumnPos = {ColumnPos}");
            Value = value;
            return this;
        }

        public RangeBuilder SetFormula(string formula)
        {
            Formula = formula;
            return this;
        }

        public RangeBuilder SetStyleName(string styleName)
        {
            StyleName = styleName;
            return this;
        }

        public RangeBuilder SetInteriorColor(Color color)
        {
            InteriorColor = color;
            return this;
        }

        public RangeBuilder SetName(string name)
        {
            _logger.Trace("RangeBuilder.SetName(" + name + ")");
            Name = name;
            return this;
        }

        public RangeBuilder SetColumnWidth(int width)
        {
            ColumnWidth = width;
            return this;
        }

        /// <summary>
        /// Flags a continuous outline around the final, grown range; passing false clears the flag
        /// again.
        /// </summary>
        public RangeBuilder BorderAround(bool value = true)
        {
            IsBorderAround = value;
            return this;
        }

        /// <summary>
        /// A plain BorderAround() call binds to this overload, because C# prefers a method that
        /// needs no omitted optional arguments.
        /// </summary>
        public RangeBuilder BorderAround()
        {
            BorderAround(true);
            return this;
        }

        public RangeBuilder AddBorderLeft()
        {
            return AddBorder(BorderBuilder.eBorderIndex.Left);
        }

        public RangeBuilder AddBorderRight()
        {
            return AddBorder(BorderBuilder.eBorderIndex.Right);
        }

        public RangeBuilder AddBorderTop()
        {
            return AddBorder(BorderBuilder.eBorderIndex.Top);
        }

        public RangeBuilder AddBorderBottom()
        {
            return AddBorder(BorderBuilder.eBorderIndex.Bottom);
        }

        /// <summary>
        /// Creates the BorderBuilder on first use, so Border stays null, and Build skips it, until
        /// some border is added or removed.
        /// </summary>
        private RangeBuilder AddBorder(BorderBuilder.eBorderIndex index)
        {
            if (Border == null)
            {
                Border = new BorderBuilder();
            }
            Border.AddBorder(index);

            return this;
        }

        public RangeBuilder AddBorder(BorderBuilder.eBorderIndex borderIndex, BorderBuilder.eBorderWeight borderWeight, BorderBuilder.eBorderStyle borderStyle, Color borderColor)
        {
            if (Border == null)
            {
                Border = new BorderBuilder();
            }
            Border.AddBorder(borderIndex, borderWeight, borderStyle, borderColor);

            return this;
        }

        public RangeBuilder SetAutoFilter()
        {
            AutoFilter = true;
            return this;
        }

        public RangeBuilder RemoveBorderLeft()
        {
            return RemoveBorder(BorderBuilder.eBorderIndex.Left);
        }

        public RangeBuilder RemoveBorderRight()
        {
            return RemoveBorder(BorderBuilder.eBorderIndex.Right);
        }

        public RangeBuilder RemoveBorderTop()
        {
            return RemoveBorder(BorderBuilder.eBorderIndex.Top);
        }

        public RangeBuilder RemoveBorderBottom()
        {
            return RemoveBorder(BorderBuilder.eBorderIndex.Bottom);
        }

        private RangeBuilder RemoveBorder(BorderBuilder.eBorderIndex index)
        {
            // Removing also creates a BorderBuilder when none exists, so after any removal Build
            // calls Border.Build even if no border was ever added.
            if (Border == null)
            {
                Border = new BorderBuilder();
            }
            Border.RemoveBorder(index);

            return this;
        }

        public RangeBuilder RemoveBorder()
        {
            // Walks every value the eBorderIndex enum defines, not only the four sides that have
            // named methods.
            foreach (var index in (BorderBuilder.eBorderIndex[])Enum.GetValues(typeof(BorderBuilder.eBorderIndex)))
            {
                RemoveBorder(index);
            }
            return this;
        }

        public CommentBuilder AddComment(string text)
        {
            // Replaces any earlier comment and returns the CommentBuilder so its own settings can
            // be chained.
            Comment = new CommentBuilder()
            {
                Text = text
            };
            return Comment;
        }

        public RangeBuilder SetHyperlink(HyperlinkBuilder hyperlink)
        {
            Hyperlink = hyperlink;
            return this;
        }

        public HyperlinkBuilder AddHyperlink(string link, string displayText)
        {
            // Replaces any earlier hyperlink, including one given through SetHyperlink, and
            // returns the new HyperlinkBuilder.
            Hyperlink = new HyperlinkBuilder()
            {
                Link = link,
                DisplayText = displayText
            };
            return Hyperlink;
        }

        public MergeBuilder AddMerge()
        {
            Merge = new MergeBuilder();
            return Merge;
        }

        public RangeBuilder AddFormatConditionBuilder(FormatConditionBuilder formatConditionBuilder)
        {
            FormatConditionBuilders.Add(formatConditionBuilder);
            return this;
        }

        /// <summary>
        /// Assembles a condition from the parts, appends it and returns the condition rather than
        /// this; conditions accumulate and Build applies them in insertion order.
        /// </summary>
        public FormatConditionBuilder AddFormatConditionBuilder(EFormatConditionType conditionType, EFormatConditionOperator conditionOperator, string formula, Color interiorColor)
        {
            var formatConditionBuilder = new FormatConditionBuilder
            {
                ConditionType = conditionType,
                ConditionOperator = conditionOperator,
                Formula = formula,
                InteriorColor = interiorColor
            };
            FormatConditionBuilders.Add(formatConditionBuilder);
            return formatConditionBuilder;
        }

        public void Build(Worksheet sheet, int row, int column)
        {
            // Converts offsets to absolute zero-based corners. Example: row 0, column 0, RowPos 2,
            // ColumnPos 1, RowCount 1, ColumnCount 3 gives rows 2..2 and columns 1..3, which after
            // the +1 is Cells[3,2] to Cells[3,4], that is B3:D3.
            int columnStart = column + ColumnPos;
            int columnEnd = column + ColumnPos + ColumnCount - 1;
            int rowStart = row + RowPos;
            int rowEnd = row + RowPos + RowCount - 1;
            Microsoft.Office.Interop.Excel.Range rangeSheet = sheet.Range[sheet.Cells[rowStart + 1, columnStart + 1], sheet.Cells[rowEnd + 1, columnEnd + 1]];
            // When both a formula and a value are set, the value is written second and replaces
            // the formula.
            if (Formula != null)
            {
                // FormulaR1C1Local reads the text as R1C1 notation in the language of the running
                // Excel.
                rangeSheet.FormulaR1C1Local = Formula;
            }

            if (Value != null)
            {
                rangeSheet.Value = Value;
            }

            if (InteriorColor != null)
            {
                // ColorTranslator.ToOle turns the Color into the OLE colour integer that
                // Interior.Color takes.
                rangeSheet.Interior.Color = ColorTranslator.ToOle(InteriorColor.Value);
            }

            if (ColumnWidth != null)
            {
                // Content, colour and width use the range before growth, so they cover only this
                // block's own declared cells.
                rangeSheet.ColumnWidth = ColumnWidth;
            }

            // Each child receives this block's absolute top-left, so child offsets stack on this
            // one's. Example: ColumnCount 1 and a child at ColumnPos 2 with ColumnCount 3 gives
            // Max(1, 2 + 3) = 5 columns.
            foreach (var subrange in SubrangeList)
            {
                subrange.Build(sheet, row + RowPos, column + ColumnPos);
                ColumnCount = Math.Max(ColumnCount, subrange.ColumnCount + subrange.ColumnPos);
                RowCount = Math.Max(RowCount, subrange.RowCount + subrange.RowPos);
            }

            //NOTE build stord after SubrangeList to grow up
            columnStart = column + ColumnPos;
            columnEnd = column + ColumnPos + ColumnCount - 1;
            rowStart = row + RowPos;
            rowEnd = row + RowPos + RowCount - 1;
            // Positions are unchanged, so only the bottom-right corner moves to the grown size.
            rangeSheet = sheet.Range[sheet.Cells[rowStart + 1, columnStart + 1], sheet.Cells[rowEnd + 1, columnEnd + 1]];
            if (StyleName != null)
            {
                rangeSheet.Style = StyleName;
            }

            if (IsBorderAround)
            {
                rangeSheet.BorderAround(XlLineStyle.xlContinuous);
            }
            if (Comment != null)
            {
                Comment.Build(rangeSheet);
            }
            if (Hyperlink != null)
            {
                Hyperlink.Build(rangeSheet);
            }
            if (Merge != null)
            {
                Merge.Build(rangeSheet);
            }
            if (Border != null)
            {
                Border.Build(rangeSheet);
            }
            // Each condition is applied to the grown range in the order it was added.
            if (FormatConditionBuilders.Any())
            {
                foreach (var formatConditionBuilder in FormatConditionBuilders)
                {
                    formatConditionBuilder.Build(rangeSheet);
                }
            }
            if (Name != null)
            {
                // The name covers the grown range, so a name reference spans all subranges too.
                rangeSheet.Name = Name;
            }
            if (AutoFilter)
            {
                // AutoFilter runs last, over the whole grown range.
                rangeSheet.AutoFilter();
            }
        }

        #endregion

    }
}
