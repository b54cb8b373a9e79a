// Stand-in for Infragistics NetAdvantage ASP.NET UltraWebToolbar: a row of toolbar buttons declared in the
// markup (<Items><igtbar:TBarButton Key=".." Text=".." Image=".." /></Items>); each TBarButton is a toggle
// rendered as a check box with its image and text, whose posted state is read back into Selected.
// Written from the callers in this repository.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Infragistics.WebUI.UltraWebToolbar
{
    public class ToolbarItem
    {
        public string Key { get; set; }
        public string Text { get; set; }
        public string Image { get; set; }
    }

    public class TBarButton : ToolbarItem
    {
        public bool Selected { get; set; }
    }

    public class ToolbarItemCollection : CollectionBase
    {
        public ToolbarItem this[int index] { get { return (ToolbarItem)List[index]; } }

        public void Add(ToolbarItem item)
        {
            List.Add(item);
        }

        public ToolbarItem FromKey(string key)
        {
            foreach (ToolbarItem item in List)
                if (item.Key == key)
                    return item;
            return null;
        }
    }

    [ParseChildren(true)]
    public class UltraWebToolbar : WebControl, IPostBackDataHandler
    {
        private readonly ToolbarItemCollection items = new ToolbarItemCollection();

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ToolbarItemCollection Items { get { return items; } }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        protected override void RenderContents(HtmlTextWriter w)
        {
            w.Write("<input type=\"hidden\" name=\"{0}\" value=\"\" />", UniqueID);
            for (int i = 0; i < items.Count; i++)
            {
                ToolbarItem item = items[i];
                TBarButton b = item as TBarButton;
                w.Write("<label id=\"{0}_{1}\">", ClientID, HttpUtility.HtmlAttributeEncode(item.Key ?? i.ToString()));
                if (b != null)
                    w.Write("<input type=\"checkbox\" name=\"{0}${1}\"{2} />", UniqueID, i, b.Selected ? " checked=\"checked\"" : "");
                if (!string.IsNullOrEmpty(item.Image))
                    w.Write("<img src=\"{0}\" alt=\"\" />", HttpUtility.HtmlAttributeEncode(ResolveClientUrl(item.Image)));
                w.Write("{0}</label> ", item.Text);
            }
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection form)
        {
            for (int i = 0; i < items.Count; i++)
            {
                TBarButton b = items[i] as TBarButton;
                if (b != null)
                    b.Selected = form[UniqueID + "$" + i] != null;
            }
            return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }
    }
}
