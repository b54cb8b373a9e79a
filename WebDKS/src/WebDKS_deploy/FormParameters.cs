using System;

namespace WebDKS
{
    public class FormParameters
    {
        /// <summary>
        /// Код бюджетополучателя и код бюджета
        /// Будет заполнено только для клиентских форм
        /// </summary>
        public string KbpBudg { get; set; }
        /// <summary>
        /// Код бюджетополучателя
        /// Будет заполнено только для клиентських форм
        /// </summary>
        public string Kbp 
        { 
            get 
            {
                if (string.IsNullOrEmpty(KbpBudg))
                {
                    return null;
                }
                // KbpBudg is split on '_' with empty parts dropped, so "123_45" gives "123" and a
                // leading underscore is ignored: "_123_45" also gives "123".
                string[] parameters = KbpBudg.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                return parameters[0];
            }
        }
        /// <summary>
        /// Код бюджета
        /// Будет заполнено только для клиентских форм
        /// </summary>
        public string Budg
        {
            get
            {
                if (string.IsNullOrEmpty(KbpBudg))
                {
                    return null;
                }
                string[] parameters = KbpBudg.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                // With no second part, as in "123" or "123_", there is no budget code and null is
                // returned instead of an index error.
                if (parameters.Length <= 1)
                {
                    return null;
                }
                return parameters[1];
            }
        }
        /// <summary>
        /// Код формы
        /// </summary>
        public string FormCode { get; set; }
        /// <summary>
        /// Имя формы
        /// </summary>
        public string FormName { get; set; }

        /// <summary>
        /// Код отчета
        /// </summary>
        public string ReportCode { get; set; }

        /// <summary>
        /// Код типа отчета
        /// </summary>
        public string ReportType { get; set; }

        /// <summary>
        /// Имя отчета
        /// </summary>
        public string ReportName { get; set; }

        /// <summary>
        /// Начальный период
        /// </summary>
        public Period BeginPeriod { get; set; }
        /// <summary>
        /// Конечный период
        /// </summary>
        public Period EndPeriod { get; set; }
    }
}
