/*
 * Collects border settings (weight, line style, colour) for each edge of a cell range and later
 * writes them onto an Excel Range through interop. AddBorder stores or replaces the setting for
 * one edge, and RemoveBorder drops it. Build goes through the stored edges and converts each of
 * the builder's own enum values to its Excel equivalent using the lookup maps. It also converts
 * the colour to an OLE colour integer. Edges that were never added are left untouched on the
 * range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Office.Interop.Excel;
using NLog;
using AutoMapper;

namespace ReportGenerator
{
    public class BorderBuilder
    {
        public enum eBorderIndex
        {
            Left,
            Right,
            Top,
            Bottom,
        }

        public enum eBorderWeight
        {
            HairLine,
            Medium,
            Thick,
            Thin,
        }

        public enum eBorderStyle
        {
            Continuous,
            Dash,
            DashDot,
            DashDotDot,
            Dot,
            Double,
            LineStyleNone,
            SlantDashDot,
        }

        private struct BorderSetting
        {
            public eBorderWeight Weight { get; set; }
            public eBorderStyle Style { get; set; }
            public System.Drawing.Color Color { get; set; }
        }

        /// <summary>
        /// Holds at most one setting per edge, so adding the same edge a second time overwrites the
        /// earlier setting.
        /// </summary>
        private Dictionary<eBorderIndex, BorderSetting> borders { get; set; } = new Dictionary<eBorderIndex, BorderSetting>();

        /// <summary>
        /// Each of these three maps covers every value of its matching enum, so the lookups in
        /// Build always find their key.
        /// </summary>
        Dictionary<eBorderIndex, XlBordersIndex> XlIndexes = new Dictionary<eBorderIndex, XlBordersIndex>
        {
            {eBorderIndex.Left, XlBordersIndex.xlEdgeLeft },
            {eBorderIndex.Right, XlBordersIndex.xlEdgeRight },
            {eBorderIndex.Top, XlBordersIndex.xlEdgeTop },
            {eBorderIndex.Bottom, XlBordersIndex.xlEdgeBottom }
        };

        Dictionary<eBorderWeight, XlBorderWeight> XlWeight = new Dictionary<eBorderWeight, XlBorderWeight>
        {
            {eBorderWeight.HairLine, XlBorderWeight.xlHairline },
            {eBorderWeight.Medium, XlBorderWeight.xlMedium },
            {eBorderWeight.Thick, XlBorderWeight.xlThick },
            {eBorderWeight.Thin, XlBorderWeight.xlThin },
        };

        Dictionary<eBorderStyle, XlLineStyle> XlStyles = new Dictionary<eBorderStyle, XlLineStyle>
        {
            {eBorderStyle.Continuous, XlLineStyle.xlContinuous },
            {eBorderStyle.Dash, XlLineStyle.xlDash },
            {eBorderStyle.DashDot, XlLineStyle.xlDashDot },
            {eBorderStyle.DashDotDot, XlLineStyle.xlDashDotDot },
            {eBorderStyle.Dot, XlLineStyle.xlDot },
            {eBorderStyle.Double, XlLineStyle.xlDouble },
            {eBorderStyle.LineStyleNone, XlLineStyle.xlLineStyleNone },
            {eBorderStyle.SlantDashDot, XlLineStyle.xlSlantDashDot },
        };

        public void AddBorder(eBorderIndex borderIndex)
        {
            // The default border is thin, continuous and black.
            AddBorder(borderIndex, eBorderWeight.Thin, eBorderStyle.Continuous, Color.Black);
        }

        public void AddBorder(eBorderIndex borderIndex, eBorderWeight borderWeight, eBorderStyle borderStyle, Color borderColor)
        {
            // The indexer assignment replaces an existing entry, where Dictionary.Add would throw
            // for an edge that is already present.
            borders[borderIndex] = new BorderSetting() { Weight = borderWeight, Style = borderStyle, Color = borderColor };
        }

        public void RemoveBorder(eBorderIndex borderIndex)
        {
            // Removing an edge that was never added just returns false and does not throw.
            borders.Remove(borderIndex);
        }

        /// <summary>
        /// The settings are not cleared afterwards, so the same builder can be applied to several
        /// ranges. With no edges stored, this does nothing.
        /// </summary>
        public void Build(Range range)
        {
            foreach (var borderiter in borders)
            {
                range.Borders[XlIndexes[borderiter.Key]].Weight = XlWeight[borderiter.Value.Weight];
                range.Borders[XlIndexes[borderiter.Key]].LineStyle = XlStyles[borderiter.Value.Style];
                // ColorTranslator.ToOle gives the integer colour format that Excel's Border.Color
                // property takes.
                range.Borders[XlIndexes[borderiter.Key]].Color = ColorTranslator.ToOle(borderiter.Value.Color);
            }
        }
    }
}
