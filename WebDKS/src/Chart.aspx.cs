/*
 * Data shapes for chart series. Each series carries a Y-axis label, a legend text and an array of
 * points, and each point pairs an X label with a numeric value.
 */
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Infragistics.WebUI.Misc;
using Infragistics.WebUI.WebDataInput;
using AjaxPro;

namespace WebDKS
{
    public class ChartValue
    {
        public double Value { get; set; }
        public string X { get; set; }
    }
    public class StatChartSerie
    {
        public string YAxisLabel { get; set; }
        public string LegendText { get; set; }
        public ChartValue[] Values { get; set; }
    }
}
