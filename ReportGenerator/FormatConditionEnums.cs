namespace ReportGenerator
{
    /// <summary>
    /// Kind of a conditional-format rule; values equal Excel's XlFormatConditionType, which
    /// FormatConditionBuilder maps them to.
    /// </summary>
    public enum EFormatConditionType
    {
        ECellValue = 1,
        EExpression = 2
    }

    /// <summary>
    /// Comparison of a cell-value rule; values equal Excel's XlFormatConditionOperator.
    /// </summary>
    public enum EFormatConditionOperator
    {
        EEqual = 3,
        EGreater = 5,
        ELess = 6
    }
}
