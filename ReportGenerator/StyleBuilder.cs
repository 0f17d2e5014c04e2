/*
 * Describes a named Excel cell style and writes it into a workbook's style collection through
 * Office interop. Setters record only the options the caller chooses, and each returns the builder
 * for chaining. Build replaces any style of the same name and turns every Include group off. It
 * then sets and turns on only the groups whose options were recorded, and returns the name so
 * cells can take the style by it.
 */
namespace ReportGenerator
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;

    using Microsoft.Office.Interop.Excel;
    using NLog;

    public class StyleBuilder
    {
        public string Name { get; set; }

        /// <summary>
        /// Each nullable option stays null until its setter runs, and Build skips null ones.
        /// </summary>
        public Color? FontColor { get; private set; }

        public Color? InteriorColor { get; private set; }

        public string NumberFormat { get; private set; }

        public int? FontSize { get; private set; }

        public bool? IsBold { get; private set; }

        public bool? IsItalic { get; private set; }

        public bool? IsWrapText { get; private set; }

        /// <summary>
        /// Edges to draw with their colours; setting an edge again replaces its colour instead of
        /// adding a duplicate.
        /// </summary>
        public Dictionary<XlBordersIndex, Color> borderDataList { get; private set; } = new Dictionary<XlBordersIndex, Color>();

        public string Build(Workbook excelWorkbook)
        {
            // Any style with this name is deleted first, so Styles.Add creates it afresh with only
            // this builder's settings.
            foreach (Style style in excelWorkbook.Styles)
            {
                if (style.Name == Name)
                {
                    style.Delete();
                }
            }

            Style excelStyle = excelWorkbook.Styles.Add(Name);

            // With every group off, the style leaves a cell's own number format, alignment,
            // borders, font, fill and protection alone. Each group is switched back on below only
            // when one of its options was set.
            excelStyle.IncludeNumber = false;
            excelStyle.IncludeAlignment = false;
            excelStyle.IncludeBorder = false;
            excelStyle.IncludeFont = false;
            excelStyle.IncludePatterns = false;
            excelStyle.IncludeProtection = false;

            // Excel takes colours as OLE colour values. The font colour turns on the font group
            // and the interior colour the pattern group.
            if (FontColor.HasValue)
            {
                excelStyle.Font.Color = ColorTranslator.ToOle(FontColor.Value);
                excelStyle.IncludeFont = true;
            }
            if (InteriorColor.HasValue)
            {
                excelStyle.Interior.Color = ColorTranslator.ToOle(InteriorColor.Value);
                excelStyle.IncludePatterns = true;
            }

            // Null means unset; an empty string still counts as set and is written.
            if (NumberFormat != null)
            {
                excelStyle.NumberFormat = NumberFormat;
                excelStyle.IncludeNumber = true;
            }
            // Size, bold and italic all switch on the same font group, so any one of them is
            // enough.
            if (FontSize != null)
            {
                excelStyle.Font.Size = FontSize;
                excelStyle.IncludeFont = true;
            }
            if (IsBold != null)
            {
                excelStyle.Font.Bold = IsBold;
                excelStyle.IncludeFont = true;
            }
            if (IsItalic != null)
            {
                excelStyle.Font.Italic = IsItalic;
                excelStyle.IncludeFont = true;
            }
            if (IsWrapText != null)
            {
                // Wrapping belongs to the alignment group, so only this option turns that group
                // on.
                excelStyle.WrapText = IsWrapText.Value;
                excelStyle.IncludeAlignment = true;
            }

            // Each listed edge gets a thin continuous line in its colour; edges not listed are not
            // set here.
            if (borderDataList.Any())
            {
                excelStyle.IncludeBorder = true;
                foreach (var borderData in borderDataList)
                {
                    excelStyle.Borders[borderData.Key].Weight = XlBorderWeight.xlThin;
                    excelStyle.Borders[borderData.Key].LineStyle = XlLineStyle.xlContinuous;
                    excelStyle.Borders[borderData.Key].Color = ColorTranslator.ToOle(borderData.Value);
                }
            }
            // Callers apply the style to cells through this returned name.
            return Name;
        }

        public StyleBuilder SetFontColor(Color color)
        {
            FontColor = color;
            return this;
        }
        public StyleBuilder SetInteriorColor(Color color)
        {
            InteriorColor = color;
            return this;
        }
        public StyleBuilder SetNumberFormat(string numberFormat)
        {
            NumberFormat = numberFormat;
            return this;
        }
        public StyleBuilder SetFontSize(int fontSize)
        {
            FontSize = fontSize;
            return this;
        }
        public StyleBuilder SetBold(bool isBold)
        {
            IsBold = isBold;
            return this;
        }
        public StyleBuilder SetItalic(bool isItalic)
        {
            IsItalic = isItalic;
            return this;
        }
        public StyleBuilder SetWrapText(bool isWrapText)
        {
            IsWrapText = isWrapText;
            return this;
        }

        /// <summary>
        /// Without a colour the edge is drawn in black.
        /// </summary>
        public StyleBuilder SetBorder(XlBordersIndex index)
        {
            borderDataList[index] = Color.Black;
            return this;
        }
        public StyleBuilder SetBorder(XlBordersIndex index, Color color)
        {
            borderDataList[index] = color;
            return this;
        }
    }
}
