namespace WebDKS
{
    /// <summary>
    /// Тип значения колонки (VAL_TYPE описания полей, DocumentList.ColumnValType)
    /// </summary>
    public enum EnumColumnsType
    {
        /// <summary>
        /// These are the codes stored in VAL_TYPE. FieldValType derives its constants from them.
        /// </summary>
        DOUBLE = 0,
        STRING = 1
    }

    /// <summary>
    /// Тип периода (period_type): год, квартал, месяц
    /// </summary>
    public enum PeriodType
    {
        /// <summary>
        /// The values match the period_type strings "1", "2" and "4" used in DynSelection. Type 8
        /// (between dates) has no member.
        /// </summary>
        Year = 1,
        Quart = 2,
        Month = 4
    }

    /// <summary>
    /// Режим выходных форм: что выбирается в OutFormsContext
    /// </summary>
    public enum OutFormsModes
    {
        Codes,
        Periods,
        Columns
    }

    public partial class DocumentList
    {
        /// <summary>
        /// Коды типов значений колонок (те же, что EnumColumnsType)
        /// </summary>
        public static class FieldValType
        {
            /// <summary>
            /// Cast from the enum at compile time, so it always equals the enum value.
            /// </summary>
            public const int dpDecimal = (int)EnumColumnsType.DOUBLE;
            public const int dpString = (int)EnumColumnsType.STRING;
        }
    }
}
