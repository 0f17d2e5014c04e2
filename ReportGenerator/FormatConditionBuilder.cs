/*
 * Configures a single conditional-format rule through chainable preset methods and then adds that
 * rule to a Range. Each preset overwrites the type, operator, formula and fill colour, and returns
 * the same instance. Build converts the builder's enums to the Excel interop enums with
 * AutoMapper's static Mapper. For that reason, AutoMapper must be configured to map these types
 * before Build runs.
 */
using Microsoft.Office.Interop.Excel;
using NLog;
using System;

namespace ReportGenerator
{
    using AutoMapper;
    using System.Drawing;
    using XlFormatConditionType = Microsoft.Office.Interop.Excel.XlFormatConditionType;
    using XlFormatConditionOperator = Microsoft.Office.Interop.Excel.XlFormatConditionOperator;

    public class FormatConditionBuilder
    {
        public EFormatConditionType ConditionType;
        public EFormatConditionOperator ConditionOperator;
        public string Formula;
        public Color? InteriorColor;

        /// <summary>
        /// Calling a second preset on the same instance replaces the first one, so a builder holds
        /// only one rule.
        /// </summary>
        public FormatConditionBuilder CellGreaterThen(string formula, Color interiorColor)
        {
            ConditionType = EFormatConditionType.ECellValue;
            ConditionOperator = EFormatConditionOperator.EGreater;
            Formula = formula;
            InteriorColor = interiorColor;

            return this;
        }

        public FormatConditionBuilder CellLessThen(string formula, Color interiorColor)
        {
            ConditionType = EFormatConditionType.ECellValue;
            ConditionOperator = EFormatConditionOperator.ELess;
            Formula = formula;
            InteriorColor = interiorColor;

            return this;
        }

        public FormatConditionBuilder CellEqual(string formula, Color interiorColor)
        {
            ConditionType = EFormatConditionType.ECellValue;
            ConditionOperator = EFormatConditionOperator.EEqual;
            Formula = formula;
            InteriorColor = interiorColor;

            return this;
        }

        /// <summary>
        /// With the expression type, Formula is evaluated as a condition in its own right rather
        /// than compared with the cell value.
        /// </summary>
        public FormatConditionBuilder ExpressionEqual(string formula, Color interiorColor)
        {
            ConditionType = EFormatConditionType.EExpression;
            ConditionOperator = EFormatConditionOperator.EEqual;
            Formula = formula;
            InteriorColor = interiorColor;

            return this;
        }

        public void Build(Range newCurrentRange)
        {
            // Unused optional arguments are passed as Type.Missing. The result is held as dynamic
            // so that Interior can be reached late-bound.
            dynamic formatCondition = newCurrentRange.FormatConditions.Add(Mapper.Map<XlFormatConditionType>(ConditionType), Mapper.Map<XlFormatConditionOperator>(ConditionOperator), Formula, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            // If the fields are set directly and no colour is given, the rule is added with no
            // fill.
            if (InteriorColor != null)
            {
                formatCondition.Interior.Color = ColorTranslator.ToOle((Color) InteriorColor);
            }
        }

    }
}
