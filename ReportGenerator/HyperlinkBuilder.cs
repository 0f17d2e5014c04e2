/*
 * Adds a hyperlink over a Range, showing DisplayText and pointing at Link, but does nothing unless
 * both are non-empty.
 */
using Microsoft.Office.Interop.Excel;
using System;

namespace ReportGenerator
{
    public class HyperlinkBuilder
    {
        public string Link { get; set; }
        public string DisplayText { get; set; }

        public void Build(Range excelRange)
        {
            if (string.IsNullOrEmpty(Link) || string.IsNullOrEmpty(DisplayText))
            {
                return;
            }

            // The range itself serves as the anchor.
            excelRange.Hyperlinks.Add(excelRange, Link, Type.Missing, Type.Missing, DisplayText);
        }
    }
}
