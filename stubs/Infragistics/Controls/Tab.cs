// Stand-in for Infragistics NetAdvantage ASP.NET UltraWebTab: tabs are child controls
// (<igtab:Tab runat="server" Key=".." Text="..">content</igtab:Tab>); the tab headers render as postback
// links, a click selects the tab and raises TabClick with WebTabEvent, and only the selected tab's content
// is shown (the others stay in the page, hidden). Written from the callers in this repository.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Infragistics.WebUI.UltraWebTab
{
    public class Tab : Control
    {
        public string Key { get; set; }
        public string Text { get; set; }
    }

    public class WebTabEvent : EventArgs
    {
        public WebTabEvent(Tab tab) { Tab = tab; }
        public Tab Tab { get; private set; }
    }

    public delegate void TabClickEventHandler(object sender, WebTabEvent e);

    [ParseChildren(false)]
    public class UltraWebTab : WebControl, IPostBackEventHandler
    {
        public event TabClickEventHandler TabClick;

        public int SelectedTab
        {
            get { object o = ViewState["SelectedTab"]; return o == null ? 0 : (int)o; }
            set { ViewState["SelectedTab"] = value; }
        }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        private List<Tab> Tabs
        {
            get { return Controls.OfType<Tab>().ToList(); }
        }

        // Аргумент — номер вкладки
        void IPostBackEventHandler.RaisePostBackEvent(string argument)
        {
            int i;
            if (!int.TryParse(argument, out i) || i < 0 || i >= Tabs.Count)
                return;
            SelectedTab = i;
            if (TabClick != null)
                TabClick(this, new WebTabEvent(Tabs[i]));
        }

        protected override void RenderContents(HtmlTextWriter w)
        {
            List<Tab> tabs = Tabs;
            w.Write("<div>");
            for (int i = 0; i < tabs.Count; i++)
                w.Write(i == SelectedTab ? " <b>{1}</b> " : " <a href=\"{0}\">{1}</a> ",
                    HttpUtility.HtmlAttributeEncode(Page.ClientScript.GetPostBackClientHyperlink(this, i.ToString())), tabs[i].Text);
            w.Write("</div>");
            for (int i = 0; i < tabs.Count; i++)
            {
                w.Write(i == SelectedTab ? "<div id=\"{0}_{1}\">" : "<div id=\"{0}_{1}\" style=\"display:none\">", ClientID, i);
                tabs[i].RenderControl(w);
                w.Write("</div>");
            }
        }
    }
}
