// Stand-in for Infragistics NetAdvantage ASP.NET WebDateChooser (Infragistics.WebUI.WebSchedule): a text
// input with the date (dd.MM.yyyy); the posted text is parsed back into Value. Written from the callers in
// this repository.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Infragistics.WebUI.WebSchedule
{
    public class WebDateChooser : WebControl, IPostBackDataHandler
    {
        public string CalendarJavaScriptFileName { get; set; }
        public string ImageDirectory { get; set; }
        public string JavaScriptFileName { get; set; }
        public string JavaScriptFileNameCommon { get; set; }

        // Дата (DateTime) или "" если не задана; строка разбирается как дата dd.MM.yyyy или в формате текущей культуры
        public object Value
        {
            get { return ViewState["Value"] ?? ""; }
            set
            {
                DateTime d;
                if (value is string)
                    value = DateTime.TryParseExact((string)value, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                        || DateTime.TryParse((string)value, out d) ? (object)d : null;
                ViewState["Value"] = value;
            }
        }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Input; }
        }

        protected override void AddAttributesToRender(HtmlTextWriter w)
        {
            base.AddAttributesToRender(w);
            w.AddAttribute(HtmlTextWriterAttribute.Type, "text");
            w.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            object v = ViewState["Value"];
            w.AddAttribute(HtmlTextWriterAttribute.Value, v is DateTime ? ((DateTime)v).ToString("dd.MM.yyyy") : "");
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection form)
        {
            Value = form[postDataKey];
            return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }
    }
}
