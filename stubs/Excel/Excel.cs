// Stand-in for Microsoft.Office.Interop.Excel, the interop assembly of Excel. Excel is a host
// program these machines lack, so this plain assembly keeps a workbook in memory, with only the
// types and members that ReportGenerator and its example call; SaveAs writes what the
// workbook holds as plain text, one sheet after another. Enum values are Excel's own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFormatConditionType { xlCellValue = 1, xlExpression = 2 }

    public enum XlFormatConditionOperator { xlEqual = 3, xlGreater = 5, xlLess = 6 }

    public enum XlBordersIndex { xlEdgeLeft = 7, xlEdgeTop = 8, xlEdgeBottom = 9, xlEdgeRight = 10 }

    public enum XlBorderWeight { xlHairline = 1, xlThin = 2, xlMedium = -4138, xlThick = 4 }

    public enum XlLineStyle
    {
        xlContinuous = 1, xlDash = -4115, xlDashDot = 4, xlDashDotDot = 5, xlDot = -4118,
        xlDouble = -4119, xlLineStyleNone = -4142, xlSlantDashDot = 13
    }

    public enum XlSaveAsAccessMode { xlNoChange = 1, xlShared = 2, xlExclusive = 3 }

    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public Workbooks Workbooks { get; }

        public Window ActiveWindow { get; } = new Window();
    }

    public class Workbooks
    {
        private readonly Application _application;

        internal Workbooks(Application application) => _application = application;

        public Workbook Add(object Template = null) => new Workbook(_application);
    }

    /// <summary>The window's view: the active sheet, the selection and each sheet's frozen panes.</summary>
    public class Window
    {
        internal Worksheet Sheet;
        internal Range Selected;

        public bool FreezePanes
        {
            get => Sheet?.Frozen != null;
            set => Sheet.Frozen = value ? new[] { Selected.Row - 1, Selected.Column - 1 } : null;
        }

        public int SplitRow => Sheet?.Frozen?[0] ?? 0;

        public int SplitColumn => Sheet?.Frozen?[1] ?? 0;
    }

    public class Workbook
    {
        internal readonly List<Worksheet> List = new List<Worksheet>();
        internal readonly Dictionary<string, Range> Names = new Dictionary<string, Range>();

        internal Workbook(Application application)
        {
            Application = application;
            Sheets = new Sheets(this);
            // A new workbook here holds one sheet, named Sheet1. Excel creates as many sheets as
            // its setting for new workbooks.
            Sheets.Add();
        }

        public Application Application { get; }

        public Sheets Sheets { get; }

        public Sheets Worksheets => Sheets;

        public Styles Styles { get; } = new Styles();

        /// <summary>Like Excel left with no one to confirm a replace, an existing file is not overwritten.</summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword,
            object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode,
            object ConflictResolution, object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            // Only Filename counts here: the output is always this plain-text listing, whatever
            // FileFormat says. Password, AccessMode and the other arguments are ignored, while
            // Excel writes the chosen format and applies them.
            using (var writer = new StreamWriter(new FileStream(Filename.ToString(), FileMode.CreateNew)))
            {
                foreach (Style style in Styles)
                {
                    writer.WriteLine($"Style {style.Name}: {style.Describe()}");
                }
                foreach (var name in Names)
                {
                    writer.WriteLine($"Name {name.Key} = {name.Value.Worksheet.Name}!{name.Value.Address}");
                }
                foreach (var sheet in List)
                {
                    writer.WriteLine();
                    writer.WriteLine($"Sheet {List.IndexOf(sheet) + 1} \"{sheet.Name}\"" +
                        (sheet.Frozen == null ? "" : $"; frozen rows {sheet.Frozen[0]}, columns {sheet.Frozen[1]}") +
                        (sheet.Filter == null ? "" : $"; autofilter {sheet.Filter.Address}"));
                    if (sheet.Widths.Any())
                    {
                        writer.WriteLine("  widths " + string.Join(" ", sheet.Widths.Select(w => $"{Range.ColumnName(w.Key)}={w.Value}")));
                    }
                    foreach (var range in sheet.Ranges.Values.OrderBy(r => r.Row).ThenBy(r => r.Column).ThenBy(r => r.Address.Length))
                    {
                        string text = range.Describe();
                        if (text != "")
                        {
                            writer.WriteLine($"  {range.Address}: {text}");
                        }
                    }
                }
            }
        }
    }

    /// <summary>Sheets of a workbook, 1-based. Enumeration runs over a copy, so sheets can be deleted meanwhile.</summary>
    public class Sheets : IEnumerable
    {
        private readonly Workbook _book;
        private int _made;

        internal Sheets(Workbook book) => _book = book;

        public int Count => _book.List.Count;

        /// <summary>
        /// Only a 1-based number is taken here. Excel also accepts a sheet's name.
        /// </summary>
        public Worksheet this[int Index] => _book.List[Index - 1];

        /// <summary>Without Before or After the sheet goes before the active one; the new sheet becomes active.</summary>
        public Worksheet Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // Count and Type are ignored, so each call adds exactly one worksheet. Excel adds
            // Count sheets.
            var sheet = new Worksheet(_book, "Sheet" + ++_made);
            int index = Before is Worksheet before ? _book.List.IndexOf(before)
                : After is Worksheet after ? _book.List.IndexOf(after) + 1
                : Math.Max(0, _book.List.IndexOf(_book.Application.ActiveWindow.Sheet));
            _book.List.Insert(index, sheet);
            sheet.Activate();
            return sheet;
        }

        public IEnumerator GetEnumerator() => _book.List.ToList().GetEnumerator();
    }

    public class Worksheet
    {
        internal readonly Workbook Book;
        internal readonly Dictionary<string, Range> Ranges = new Dictionary<string, Range>();
        internal readonly SortedDictionary<int, object> Widths = new SortedDictionary<int, object>();
        internal int[] Frozen;
        internal Range Filter;

        internal Worksheet(Workbook book, string name)
        {
            Book = book;
            Name = name;
        }

        public string Name { get; set; }

        /// <summary>The whole sheet: Cells[row, column] and Range[cell1, cell2] or Range["A1:B2"] index it.</summary>
        public Range Cells => new Range(this, 1, 1, 1048576, 16384);

        public Range Range => Cells;

        /// <summary>
        /// Here the range always begins at A1 and counts every range ever asked for through Get,
        /// even one with nothing set. Merely reading Cells[10, 3].Value stretches it to row 10.
        /// Excel's range begins at the first used cell and counts only cells with content or
        /// formats.
        /// </summary>
        public Range UsedRange => new Range(this, 1, 1,
            Ranges.Values.Select(r => r.Row2).DefaultIfEmpty(1).Max(), Ranges.Values.Select(r => r.Column2).DefaultIfEmpty(1).Max());

        public void Activate() => Book.Application.ActiveWindow.Sheet = this;

        /// <summary>
        /// No check is made here: the last sheet can be removed, and the window keeps the deleted
        /// sheet as active. Excel refuses to delete the last visible sheet.
        /// </summary>
        public void Delete() => Book.List.Remove(this);

        /// <summary>The range between two corners; a range asked for again is the same object, with what was set on it.</summary>
        internal Range Get(int row1, int column1, int row2, int column2)
        {
            if (Math.Min(row1, row2) < 1 || Math.Min(column1, column2) < 1)
            {
                throw new ArgumentException($"No cell at row {Math.Min(row1, row2)}, column {Math.Min(column1, column2)}");
            }
            var range = new Range(this, Math.Min(row1, row2), Math.Min(column1, column2), Math.Max(row1, row2), Math.Max(column1, column2));
            return Ranges.TryGetValue(range.Address, out var known) ? known : Ranges[range.Address] = range;
        }
    }

    /// <summary>
    /// A block of cells. Values and formulas live in the single cells; style, colour, borders, comment,
    /// link, merge and conditional formats belong to the range they were set on.
    /// </summary>
    public class Range
    {
        private readonly bool _columns;
        private object _value, _formula, _style, _name, _comment, _link;
        private Interior _interior;
        private Borders _borders;
        private FormatConditions _conditions;

        internal Range(Worksheet sheet, int row, int column, int row2, int column2, bool columns = false)
        {
            Worksheet = sheet;
            Row = row;
            Column = column;
            Row2 = row2;
            Column2 = column2;
            _columns = columns;
        }

        internal int Row2 { get; }

        internal int Column2 { get; }

        internal string Address => ColumnName(Column) + Row + (Row == Row2 && Column == Column2 ? "" : ":" + ColumnName(Column2) + Row2);

        internal IEnumerable<Range> Cells =>
            Enumerable.Range(Row, Row2 - Row + 1).SelectMany(r => Enumerable.Range(Column, Column2 - Column + 1).Select(c => Worksheet.Get(r, c, r, c)));

        public Worksheet Worksheet { get; }

        public int Row { get; }

        public int Column { get; }

        /// <summary>Two numbers: the cell at that row and column of this range; two cells: the range between them; a string: an address.</summary>
        public Range this[object Cell1, object Cell2 = null]
        {
            get
            {
                if (Cell1 is Range first && Cell2 is Range second)
                {
                    return Worksheet.Get(first.Row, first.Column, second.Row2, second.Column2);
                }
                if (Cell2 != null)
                {
                    int row = Row + Convert.ToInt32(Cell1) - 1, column = Column + Convert.ToInt32(Cell2) - 1;
                    return Worksheet.Get(row, column, row, column);
                }
                // A string is read here only as cell addresses relative to this range, with the
                // first and last matches as corners. Excel also accepts defined names, which are
                // not looked up here.
                var p = Regex.Matches(Cell1.ToString().ToUpperInvariant(), @"([A-Z]+)(\d+)").Cast<Match>()
                    .SelectMany(m => new[] { int.Parse(m.Groups[2].Value), m.Groups[1].Value.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1) }).ToArray();
                return Worksheet.Get(Row + p[0] - 1, Column + p[1] - 1, Row + p[p.Length - 2] - 1, Column + p[p.Length - 1] - 1);
            }
        }

        /// <summary>Reads the upper-left cell; writing fills every cell and replaces its formula.</summary>
        public object Value
        {
            // For a block of several cells, Excel returns a two-dimensional array rather than only
            // the upper-left value.
            get => Worksheet.Get(Row, Column, Row, Column)._value;
            set
            {
                // An array is stored whole in each cell here. Excel spreads the array's items over
                // the cells.
                foreach (var cell in Cells)
                {
                    cell._value = value;
                    cell._formula = null;
                }
            }
        }

        public object FormulaR1C1Local
        {
            // A cell holding a plain value gives null here. In Excel, the formula of such a cell
            // reads as the value itself.
            get => Worksheet.Get(Row, Column, Row, Column)._formula;
            set
            {
                foreach (var cell in Cells)
                {
                    cell._formula = value;
                    cell._value = null;
                }
            }
        }

        public Interior Interior => _interior ?? (_interior = new Interior());

        public Borders Borders => _borders ?? (_borders = new Borders());

        public FormatConditions FormatConditions => _conditions ?? (_conditions = new FormatConditions());

        public Hyperlinks Hyperlinks { get; } = new Hyperlinks();

        public bool MergeCells { get; private set; }

        public object ColumnWidth
        {
            // A column never sized gives null here. Excel gives its standard width.
            get => Worksheet.Widths.TryGetValue(Column, out var width) ? width : null;
            set
            {
                for (int column = Column; column <= Column2; column++)
                {
                    Worksheet.Widths[column] = value;
                }
            }
        }

        /// <summary>A style is applied by the name of one of the workbook's styles.</summary>
        public object Style
        {
            get => _style;
            set => _style = Worksheet.Book.Styles.Cast<Style>().Any(s => s.Name == value?.ToString())
                ? value : throw new ArgumentException($"No style named {value}");
        }

        /// <summary>Defines a workbook name for this range.</summary>
        public object Name
        {
            get => _name;
            set => Worksheet.Book.Names[(_name = value).ToString()] = this;
        }

        public Range Columns => new Range(Worksheet, Row, Column, Row2, Column2, true);

        public Range Rows => new Range(Worksheet, Row, Column, Row2, Column2);

        /// <summary>Columns get the width of their longest text outside merged cells; row heights are not kept.</summary>
        public object AutoFit()
        {
            if (!_columns)
            {
                return true;
            }
            var merged = Worksheet.Ranges.Values.Where(r => r.MergeCells && r.Address.Contains(":")).ToList();
            for (int column = Column; column <= Column2; column++)
            {
                // Width here is the number of characters plus one, so "Total" gives 6, and only
                // single cells with a value count. Excel measures the displayed text in its font.
                int width = Worksheet.Ranges.Values
                    .Where(c => c.Column == column && c.Column2 == column && c.Row == c.Row2 && c.Row >= Row && c.Row <= Row2 && c._value != null)
                    .Where(c => !merged.Any(m => c.Row >= m.Row && c.Row <= m.Row2 && column >= m.Column && column <= m.Column2))
                    .Select(c => c._value.ToString().Length + 1).DefaultIfEmpty(0).Max();
                if (width > 0)
                {
                    Worksheet.Widths[column] = (double)width;
                }
            }
            return true;
        }

        public object Select()
        {
            Worksheet.Book.Application.ActiveWindow.Selected = this;
            return true;
        }

        /// <summary>Drops contents and formats of every range inside this one.</summary>
        public object Clear()
        {
            // Only ranges lying wholly inside are dropped, so the formats of a range that merely
            // overlaps this one stay. Excel clears every cell of the range.
            foreach (var range in Worksheet.Ranges.Values.Where(r => r.Row >= Row && r.Row2 <= Row2 && r.Column >= Column && r.Column2 <= Column2).ToList())
            {
                Worksheet.Ranges.Remove(range.Address);
            }
            return true;
        }

        public object BorderAround(object LineStyle, XlBorderWeight Weight = XlBorderWeight.xlThin)
        {
            foreach (XlBordersIndex edge in Enum.GetValues(typeof(XlBordersIndex)))
            {
                Borders[edge].LineStyle = LineStyle;
                Borders[edge].Weight = Weight;
            }
            return true;
        }

        /// <summary>Like Excel, refuses a second comment.</summary>
        public Comment AddComment(object Text = null)
        {
            _comment = _comment == null ? Text : throw new InvalidOperationException("The range already holds a comment");
            return new Comment();
        }

        /// <summary>Merging keeps only the upper-left cell's contents.</summary>
        public void Merge(object Across = null)
        {
            // Across is ignored here. In Excel, true merges each row of the range on its own.
            MergeCells = true;
            foreach (var cell in Cells.Skip(1))
            {
                cell._value = cell._formula = null;
            }
        }

        /// <summary>
        /// Each call here sets the filter. Excel's AutoFilter without arguments turns an existing
        /// filter off.
        /// </summary>
        public object AutoFilter()
        {
            Worksheet.Filter = this;
            return true;
        }

        internal void Link(object address, object text)
        {
            _link = address;
            if (text != null)
            {
                Worksheet.Get(Row, Column, Row, Column).Value = text;
            }
        }

        internal static string ColumnName(int column) =>
            (column > 26 ? ColumnName((column - 1) / 26) : "") + (char)('A' + (column - 1) % 26);

        internal string Describe()
        {
            var parts = new List<string>();
            if (_formula != null) parts.Add($"formula {_formula}");
            if (_value != null) parts.Add($"\"{_value}\"");
            if (_style != null) parts.Add($"style {_style}");
            if (_interior?.Color != null) parts.Add($"interior {_interior.Color}");
            if (_borders != null) parts.AddRange(_borders.Describe());
            if (MergeCells) parts.Add("merged");
            if (_comment != null) parts.Add($"comment \"{_comment}\"");
            if (_link != null) parts.Add($"link {_link}");
            if (_conditions != null) parts.AddRange(_conditions.List.Select(f =>
                $"condition {f.Type} {(XlFormatConditionOperator)f.Operator} {f.Formula1} interior {f.Interior.Color}"));
            return string.Join("; ", parts);
        }
    }

    public class Comment
    {
    }

    public class Hyperlinks
    {
        /// <summary>Links the anchor and shows TextToDisplay in its upper-left cell.</summary>
        public object Add(object Anchor, string Address, object SubAddress = null, object ScreenTip = null, object TextToDisplay = null)
        {
            ((Range)Anchor).Link(Address, TextToDisplay);
            return true;
        }
    }

    public class Interior
    {
        public object Color { get; set; }
    }

    public class Font
    {
        public object Color { get; set; }

        public object Size { get; set; }

        public object Bold { get; set; }

        public object Italic { get; set; }
    }

    public class Border
    {
        public object Weight { get; set; }

        public object LineStyle { get; set; }

        public object Color { get; set; }
    }

    public class Borders
    {
        private readonly SortedDictionary<XlBordersIndex, Border> _edges = new SortedDictionary<XlBordersIndex, Border>();

        public Border this[XlBordersIndex Index] => _edges.TryGetValue(Index, out var border) ? border : _edges[Index] = new Border();

        internal IEnumerable<string> Describe() =>
            _edges.Select(e => $"border {e.Key} {e.Value.LineStyle} {e.Value.Weight} colour {e.Value.Color}");
    }

    public class FormatCondition
    {
        public XlFormatConditionType Type { get; internal set; }

        public int Operator { get; internal set; }

        public object Formula1 { get; internal set; }

        public Interior Interior { get; } = new Interior();
    }

    public class FormatConditions
    {
        internal readonly List<FormatCondition> List = new List<FormatCondition>();

        public int Count => List.Count;

        public FormatCondition this[int Index] => List[Index - 1];

        public FormatCondition Add(XlFormatConditionType Type, object Operator = null, object Formula1 = null, object Formula2 = null,
            object String = null, object TextOperator = null, object DateOperator = null, object ScopeType = null)
        {
            // Formula2 and the later arguments are dropped, and a missing Operator becomes 0.
            // Excel uses Formula2 as the upper bound of a between condition.
            var condition = new FormatCondition { Type = Type, Operator = Convert.ToInt32(Operator), Formula1 = Formula1 };
            List.Add(condition);
            return condition;
        }
    }

    /// <summary>Named styles; enumeration runs over a copy, so styles can be deleted meanwhile.</summary>
    public class Styles : IEnumerable
    {
        internal readonly List<Style> List = new List<Style>();

        public Style Add(string Name, object BasedOn = null)
        {
            // BasedOn is ignored, so a new style starts with no formats. Excel copies the formats
            // of the BasedOn cell, or of the Normal style when BasedOn is omitted.
            var style = List.Any(s => s.Name == Name) ? throw new ArgumentException($"Style {Name} exists") : new Style(this, Name);
            List.Add(style);
            return style;
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    /// <summary>A named style; like Excel's, a new one includes every group of formats.</summary>
    public class Style
    {
        private readonly Styles _styles;

        internal Style(Styles styles, string name)
        {
            _styles = styles;
            Name = name;
        }

        public string Name { get; }

        public bool IncludeNumber { get; set; } = true;

        public bool IncludeAlignment { get; set; } = true;

        public bool IncludeBorder { get; set; } = true;

        public bool IncludeFont { get; set; } = true;

        public bool IncludePatterns { get; set; } = true;

        public bool IncludeProtection { get; set; } = true;

        public Font Font { get; } = new Font();

        public Interior Interior { get; } = new Interior();

        public string NumberFormat { get; set; }

        public object WrapText { get; set; }

        public Borders Borders { get; } = new Borders();

        /// <summary>
        /// Cells keep the deleted style's name here. In Excel, they fall back to the Normal style.
        /// </summary>
        public void Delete() => _styles.List.Remove(this);

        internal string Describe() =>
            $"include number {IncludeNumber}, alignment {IncludeAlignment}, border {IncludeBorder}, font {IncludeFont}, " +
            $"patterns {IncludePatterns}, protection {IncludeProtection}; font colour {Font.Color} size {Font.Size} bold {Font.Bold} " +
            $"italic {Font.Italic}; interior {Interior.Color}; number format {NumberFormat}; wrap {WrapText}" +
            string.Concat(Borders.Describe().Select(b => "; " + b));
    }
}
