using System;
using Microsoft.ApplicationBlocks.Data;
using System.Globalization;

namespace WebDKS
{
    /// <summary>
    /// Описывает период (Год, квартал, месяц)
    /// </summary>
    public class Period
    {
        #region Properties

        /// <summary>
        /// Тип периода
        /// </summary>
        public string PeriodType { get; set; }
        /// <summary>
        /// Дата
        /// </summary>
        public string Date { get; set; }
        /// <summary>
        /// Дакта в формате DateTime
        /// </summary>
        public DateTime DateAsDateTime
        {
            // The compact form yyyyMMdd is tried first, for example "20080401". Any other text
            // goes to DateTime.Parse, which depends on the culture and throws on unparseable text
            // or null.
            get
            {
                DateTime result;
                if (DateTime.TryParseExact(Date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                    return result;
                return DateTime.Parse(Date);
            }
        }
        /// <summary>
        /// Год
        /// </summary>
        public string Year { get; set; }
        /// <summary>
        /// Код периода (1 - 4 квартал, 1-12 мес.)
        /// </summary>
        public string PeriodNumber { get; set; }

        #endregion
        #region Constructors

        public Period()
        {
        }
        /// <summary>
        /// Создает экземпляр класса по строке
        /// </summary>
        /// <param name="request">формат: тип период_год_номер периода
        /// 
        /// Пример: 4_2008_2 - 2 кварта 2008 года
        /// 
        /// </param>
        public Period(string request)
        {
            // Empty parts are dropped, so "4__2008_2" still yields three parts. No parts at all
            // sets every code to "0" and Date to "99991231". Two parts are used only as
            // "date_{value}", with "date" matched in any case. Any other count leaves every
            // property null.
            string[] parameters = request.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            switch (parameters.Length)
            {
                case 0:
                    {
                        PeriodType = PeriodNumber = Year = "0";
                        Date = DateTime.MaxValue.ToString("yyyyMMdd");
                        break;
                    }
                case 2:
                    {
                        if (string.Equals(parameters[0].Trim().ToLower(), "date"))
                        {
                            Date = parameters[1];
                        }
                        break;
                    }
                case 3:
                    PeriodType = parameters[0];
                    Year = parameters[1];
                    PeriodNumber = parameters[2];
                    break;
            }
        }
        #endregion
        /// <summary>
        /// Получить дату в формате DateTime. Для вычисления берется первое либо последнее число периода.
        /// </summary>
        /// <param name="getBeginDate">true: возвратить начальную дату месяца, false: конечную дату месяца</param>
        /// <returns></returns>
        public DateTime ToDateTime(bool getBeginDate)
        {
            // PeriodNumber must be numeric even for type "1", because it is parsed first. Type "2"
            // covers months 3n-2 to 3n, so n = 2 gives 1 April to 30 June. Type "4" covers month
            // n, so 2008 with n = 2 ends on 29 February. Any other type throws.
            int periodNumberInt = int.Parse(PeriodNumber);
            switch (PeriodType)
            {
                case "1":
                    {
                        return getBeginDate ? new DateTime(int.Parse(Year), 1, 1) : new DateTime(int.Parse(Year), 12, 31);
                    }
                case "2":
                    {
                        return getBeginDate ? new DateTime(int.Parse(Year), 3 * periodNumberInt - 2, 1) : new DateTime(int.Parse(Year), 3 * periodNumberInt, DateTime.DaysInMonth(int.Parse(Year), periodNumberInt * 3));
                    }
                case "4":
                    {
                        return getBeginDate ? new DateTime(int.Parse(Year), periodNumberInt, 1) : new DateTime(int.Parse(Year), periodNumberInt, DateTime.DaysInMonth(int.Parse(Year), periodNumberInt));
                    }
            }
            throw new NotSupportedException("Неизвестный тип периода");
        }
        /// <summary>
        /// For example, {"periodType": "4","year": "2008","periodNumber": "2"}. A null property
        /// becomes "".
        /// </summary>
        public string ToJson()
        {
            return string.Format("{{\"periodType\": {0},\"year\": {1},\"periodNumber\": {2}}}", SurrondWithQuote(PeriodType), SurrondWithQuote(Year), SurrondWithQuote(PeriodNumber));
        }

        /// <summary>
        /// Always the first day of the period, so this needs a numeric PeriodNumber and a supported
        /// PeriodType.
        /// </summary>
        public string ToSqlDateString()
        {
            return ToDateTime(true).ToString("yyyyMMdd");
        }
        /// <summary>
        /// Обрамляет data с двух слоен кавычками
        /// </summary>
        public static string SurrondWithQuote(string data)
        {
            return "\"" + data + "\"";
        }
    }
}
