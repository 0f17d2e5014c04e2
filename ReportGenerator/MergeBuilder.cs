/*
 * Merges all cells of the given Range into one cell.
 */
using Microsoft.Office.Interop.Excel;
using System;

namespace ReportGenerator
{
    public class MergeBuilder
    {
        public void Build(Range excelRange)
        {
            excelRange.Merge(Type.Missing);
        }
    }
}
