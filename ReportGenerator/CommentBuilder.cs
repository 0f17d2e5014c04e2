/*
 * Attaches the Text property as a cell comment to the Range passed to Build.
 */
using System;
using System.Runtime.CompilerServices;
using System.Dynamic;
using Microsoft.Office.Interop.Excel;
using NLog;

namespace ReportGenerator
{
    public class CommentBuilder
    {
        public string Text { get; set; }

        public void Build(Range range)
        {
            range.AddComment(Text);
        }
    }
}
