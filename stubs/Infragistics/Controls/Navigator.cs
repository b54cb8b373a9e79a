// Stand-in for Infragistics NetAdvantage ASP.NET UltraWebNavigator (UltraWebTree with Node/Leaf/Nodes,
// UltraWebMenu with its items): the tree renders nested <ul><li> with images, links and check boxes, keeps
// its nodes in view state, reads the posted check boxes back into Node.Checked and on an expand link's
// postback raises DemandLoad for a node whose children are not loaded; the menu renders its items as
// nested lists of links. Written from the callers in this repository.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

namespace Infragistics.WebUI.UltraWebNavigator
{
    public enum LoadOnDemand { NotSet, ManualSmartCallbacks }
    public enum WebTreeTarget { ClassicTree, HierarchicalTree }

    public class Style : Infragistics.WebUI.Shared.Style
    {
        public Style() : base(true) { }
    }

    public class WebTreeNodeEventArgs : EventArgs
    {
        public WebTreeNodeEventArgs(Node node) { Node = node; }
        public Node Node { get; private set; }
    }

    public delegate void DemandLoadEventHandler(object sender, WebTreeNodeEventArgs e);

    public class TreeClientSideEvents
    {
        public string AfterNodeSelectionChange { get; set; }
        public string NodeChecked { get; set; }
        public string InitializeTreeHandler { get; set; }
        public string NodeDataBound { get; set; }
    }

    public class Leaf
    {
        public Leaf() { Enabled = true; }
        public string Text { get; set; }
        public object Tag { get; set; }
        public object DataKey { get; set; }
        public string DataPath { get; set; }
        public string ImageUrl { get; set; }
        public string TargetUrl { get; set; }
        public string TargetFrame { get; set; }
        public bool Checked { get; set; }
        public bool Enabled { get; set; }

        // Дочерние узлы из XML (формат см. Nodes.Read)
        public void ReadXmlDoc(XmlDocument doc)
        {
            ((Node)this).Nodes.Read(doc.DocumentElement);
        }
    }

    public class Node : Leaf
    {
        private readonly Nodes nodes;
        private Style style;

        public Node()
        {
            nodes = new Nodes(this);
        }

        public Nodes Nodes { get { return nodes; } }
        public Node Parent { get; internal set; }
        public bool ShowExpand { get; set; }
        public bool Expanded { get; set; }
        public string SelectedImageUrl { get; set; }
        public Style Style { get { return style ?? (style = new Style()); } }

        public void Expand(bool expandChildren)
        {
            Expanded = true;
            if (expandChildren)
                foreach (Node n in nodes)
                    n.Expand(true);
        }

        // Свойства узла из атрибутов и простых дочерних элементов с именами свойств (Text, Tag, DataPath, ...)
        internal void Read(XmlNode x)
        {
            if (x.Attributes != null)
                foreach (XmlAttribute a in x.Attributes)
                    Set(a.Name, a.Value);
            foreach (XmlNode c in x.ChildNodes)
                if (c is XmlElement && c.Name != "Node" && c.SelectSingleNode("*") == null)
                    Set(c.Name, c.InnerText);
            nodes.Read(x);
        }

        private void Set(string name, string value)
        {
            PropertyInfo p = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p == null || !p.CanWrite)
                return;
            if (p.PropertyType == typeof(bool))
                p.SetValue(this, value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase), null);
            else if (p.PropertyType == typeof(string) || p.PropertyType == typeof(object))
                p.SetValue(this, value, null);
        }

        internal object Save()
        {
            object[] children = new object[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
                children[i] = nodes[i].Save();
            int flags = (Checked ? 1 : 0) | (Enabled ? 2 : 0) | (ShowExpand ? 4 : 0) | (Expanded ? 8 : 0);
            object st = style == null ? null : ((IStateManager)style).SaveViewState();
            return new object[] { Text, Tag, DataKey, DataPath, ImageUrl, SelectedImageUrl, TargetUrl, TargetFrame, flags, st, children };
        }

        internal static Node Load(object state)
        {
            object[] s = (object[])state;
            Node n = new Node
            {
                Text = (string)s[0], Tag = s[1], DataKey = s[2], DataPath = (string)s[3], ImageUrl = (string)s[4],
                SelectedImageUrl = (string)s[5], TargetUrl = (string)s[6], TargetFrame = (string)s[7]
            };
            int flags = (int)s[8];
            n.Checked = (flags & 1) != 0;
            n.Enabled = (flags & 2) != 0;
            n.ShowExpand = (flags & 4) != 0;
            n.Expanded = (flags & 8) != 0;
            if (s[9] != null)
                ((IStateManager)n.Style).LoadViewState(s[9]);
            foreach (object c in (object[])s[10])
                n.nodes.Add(Load(c));
            return n;
        }
    }

    public class Nodes : IEnumerable
    {
        private readonly Node owner;
        private readonly List<Node> list = new List<Node>();

        internal Nodes(Node owner) { this.owner = owner; }

        public int Count { get { return list.Count; } }

        public Node this[int index] { get { return list[index]; } }

        // key становится DataKey узла
        public Node Add(string text, string key)
        {
            return Add(new Node { Text = text, DataKey = key });
        }

        public Node Add(Node node)
        {
            return Insert(list.Count, node);
        }

        public Node Insert(int index, Node node)
        {
            node.Parent = owner;
            list.Insert(index, node);
            return node;
        }

        public void RemoveAt(int index)
        {
            list[index].Parent = null;
            list.RemoveAt(index);
        }

        public void Clear()
        {
            list.Clear();
        }

        // Элементы <Node> на любом уровне вложенности (обёртки вроде <Nodes> пропускаются)
        internal void Read(XmlNode parent)
        {
            foreach (XmlNode x in parent.ChildNodes)
                if (x.Name == "Node")
                    Add(new Node()).Read(x);
                else if (x is XmlElement)
                    Read(x);
        }

        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public class UltraWebTree : WebControl, IEnumerable, IPostBackDataHandler, IPostBackEventHandler
    {
        private readonly Nodes nodes = new Nodes(null);
        private readonly TreeClientSideEvents clientSideEvents = new TreeClientSideEvents();

        public Nodes Nodes { get { return nodes; } }
        /// <summary>
        /// The client-side handler names are stored but never written to the page, so none of these
        /// script functions is ever called; the Infragistics tree hooks them to its client events.
        /// </summary>
        public TreeClientSideEvents ClientSideEvents { get { return clientSideEvents; } }
        /// <summary>
        /// Both script file names are ignored and no script is emitted, so the tree here has no
        /// client-side behaviour at all.
        /// </summary>
        public string JavaScriptFilename { get; set; }
        public string JavaScriptFileNameCommon { get; set; }
        public string ImageDirectory { get; set; }
        /// <summary>
        /// ExpandImage and CollapseImage are ignored: the expand link shows the text [+] or [-]
        /// instead of the plus and minus images the Infragistics tree draws from these settings.
        /// </summary>
        public string ExpandImage { get; set; }
        public string CollapseImage { get; set; }
        public WebTreeTarget WebTreeTarget { get; set; }
        /// <summary>
        /// LoadOnDemand and LoadOnDemandPrompt are not read anywhere. DemandLoad is raised on the
        /// expand postback of any node without children, whatever this is set to, and no prompt is
        /// shown while it loads.
        /// </summary>
        public LoadOnDemand LoadOnDemand { get; set; }
        public string LoadOnDemandPrompt { get; set; }

        public bool CheckBoxes
        {
            get { return ViewState["CheckBoxes"] is bool && (bool)ViewState["CheckBoxes"]; }
            set { ViewState["CheckBoxes"] = value; }
        }

        public event DemandLoadEventHandler DemandLoad;

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        public void ClearAll()
        {
            nodes.Clear();
        }

        public void ExpandAll()
        {
            foreach (Node n in nodes)
                n.Expand(true);
        }

        // clear: сначала удалить все узлы
        public void ReadXmlDoc(XmlDocument doc, bool clear, bool unused)
        {
            if (clear)
                nodes.Clear();
            nodes.Read(doc.DocumentElement);
        }

        public IEnumerator GetEnumerator() { return nodes.GetEnumerator(); }

        private Node Find(string path)
        {
            Node n = null;
            foreach (string i in path.Split('_'))
            {
                int k;
                Nodes list = n == null ? nodes : n.Nodes;
                if (!int.TryParse(i, out k) || k < 0 || k >= list.Count)
                    return null;
                n = list[k];
            }
            return n;
        }

        private string Image(string url)
        {
            return string.IsNullOrEmpty(ImageDirectory) || url.StartsWith("/") || url.Contains(":") ? url : ImageDirectory.TrimEnd('/', '\\') + "/" + url;
        }

        protected override void RenderContents(HtmlTextWriter w)
        {
            w.Write("<input type=\"hidden\" name=\"{0}\" value=\"\" />", UniqueID);
            RenderNodes(w, nodes, "", true);
        }

        private void RenderNodes(HtmlTextWriter w, Nodes list, string prefix, bool visible)
        {
            if (list.Count == 0)
                return;
            w.Write(visible ? "<ul>" : "<ul style=\"display:none\">");
            for (int i = 0; i < list.Count; i++)
            {
                Node n = list[i];
                string path = prefix + i;
                // DataPath и Tag узла - для скриптов страницы (getDataPath/getTag)
                w.Write("<li id=\"{0}_{1}\"{2}{3}>", ClientID, path,
                    string.IsNullOrEmpty(n.DataPath) ? "" : " data-path=\"" + HttpUtility.HtmlAttributeEncode(n.DataPath) + "\"",
                    n.Tag == null ? "" : " data-tag=\"" + HttpUtility.HtmlAttributeEncode(n.Tag.ToString()) + "\"");
                // Expanding and collapsing a node is a full page postback through this link,
                // whereas the Infragistics tree expands and collapses nodes in the browser.
                if (n.Nodes.Count > 0 || n.ShowExpand)
                    w.Write("<a href=\"{0}\">{1}</a> ", HttpUtility.HtmlAttributeEncode(Page.ClientScript.GetPostBackClientHyperlink(this, path)),
                        n.Expanded && n.Nodes.Count > 0 ? "[-]" : "[+]");
                if (CheckBoxes)
                    w.Write("<input type=\"checkbox\" name=\"{0}${1}\"{2}{3} /> ", UniqueID, path,
                        n.Checked ? " checked=\"checked\"" : "", n.Enabled ? "" : " disabled=\"disabled\"");
                if (!string.IsNullOrEmpty(n.ImageUrl))
                    w.Write("<img src=\"{0}\" alt=\"\" /> ", HttpUtility.HtmlAttributeEncode(ResolveClientUrl(Image(n.ImageUrl))));
                n.Style.AddAttributesToRender(w);
                if (!string.IsNullOrEmpty(n.TargetUrl))
                {
                    w.AddAttribute(HtmlTextWriterAttribute.Href, n.TargetUrl);
                    if (!string.IsNullOrEmpty(n.TargetFrame))
                        w.AddAttribute(HtmlTextWriterAttribute.Target, n.TargetFrame);
                    w.RenderBeginTag(HtmlTextWriterTag.A);
                }
                else
                    w.RenderBeginTag(HtmlTextWriterTag.Span);
                w.Write(n.Text);
                w.RenderEndTag();
                RenderNodes(w, n.Nodes, path + "_", n.Expanded);
                w.Write("</li>");
            }
            w.Write("</ul>");
        }

        private void ReadChecks(Nodes list, string prefix, System.Collections.Specialized.NameValueCollection form)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Enabled)
                    list[i].Checked = form[UniqueID + "$" + prefix + i] != null;
                ReadChecks(list[i].Nodes, prefix + i + "_", form);
            }
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection form)
        {
            if (CheckBoxes)
                ReadChecks(nodes, "", form);
            return false;
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
        }

        // Аргумент — путь узла ("0_2_1"): свернуть или развернуть его, незагруженные дочерние узлы запросить через DemandLoad
        void IPostBackEventHandler.RaisePostBackEvent(string argument)
        {
            Node n = Find(argument ?? "");
            if (n == null)
                return;
            if (n.Expanded && n.Nodes.Count > 0)
            {
                n.Expanded = false;
                return;
            }
            if (n.Nodes.Count == 0 && DemandLoad != null)
                DemandLoad(this, new WebTreeNodeEventArgs(n));
            n.Expanded = true;
        }

        protected override object SaveViewState()
        {
            object[] list = new object[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
                list[i] = nodes[i].Save();
            return new Pair(base.SaveViewState(), list);
        }

        protected override void LoadViewState(object state)
        {
            Pair p = state as Pair;
            if (p == null)
            {
                base.LoadViewState(state);
                return;
            }
            base.LoadViewState(p.First);
            nodes.Clear();
            foreach (object n in (object[])p.Second)
                nodes.Add(Node.Load(n));
        }
    }

    [ParseChildren(true)]
    public class Item
    {
        private readonly ItemsCollection items = new ItemsCollection();
        private readonly Style style = new Style();

        public string Text { get; set; }
        public string TargetUrl { get; set; }
        public Style Style { get { return style; } }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ItemsCollection Items { get { return items; } }
    }

    public class ItemsCollection : CollectionBase
    {
        public Item this[int index] { get { return (Item)List[index]; } }

        public Item Add(string text)
        {
            Item item = new Item { Text = text };
            List.Add(item);
            return item;
        }

        public void Add(Item item)
        {
            List.Add(item);
        }
    }

    [ParseChildren(true)]
    public class UltraWebMenu : WebControl
    {
        private readonly ItemsCollection items = new ItemsCollection();

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ItemsCollection Items { get { return items; } }
        /// <summary>
        /// The menu's script file names are ignored as well.
        /// </summary>
        public string JavaScriptFilename { get; set; }
        public string JavaScriptFileNameCommon { get; set; }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        protected override void RenderContents(HtmlTextWriter w)
        {
            RenderItems(w, items);
        }

        /// <summary>
        /// Items render as static nested lists of links with no pop-up or drop-down behaviour,
        /// unlike the script-driven Infragistics menu.
        /// </summary>
        private static void RenderItems(HtmlTextWriter w, ItemsCollection list)
        {
            if (list.Count == 0)
                return;
            w.Write("<ul>");
            foreach (Item item in list)
            {
                w.Write("<li>");
                item.Style.AddAttributesToRender(w);
                if (!string.IsNullOrEmpty(item.TargetUrl))
                    w.AddAttribute(HtmlTextWriterAttribute.Href, item.TargetUrl);
                w.RenderBeginTag(string.IsNullOrEmpty(item.TargetUrl) ? HtmlTextWriterTag.Span : HtmlTextWriterTag.A);
                w.Write(item.Text);
                w.RenderEndTag();
                RenderItems(w, item.Items);
                w.Write("</li>");
            }
            w.Write("</ul>");
        }
    }
}
