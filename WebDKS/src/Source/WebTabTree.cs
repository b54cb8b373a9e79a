/*
 * Builds an organisation-tree filter for a tab: a caption, a hidden field marking the tab alias,
 * and an Infragistics UltraWebTree with checkboxes filled from Utils.TabData rows. Nodes are first
 * created and indexed by link in a Hashtable, then a second pass attaches each to its parent, so
 * rows may come in any order. tab.orgLink decides which nodes start checked: either a single link,
 * or a form with '|' whose part after the bar is a comma list of links. ExpandNode then opens the
 * ancestors of each checked node so it is visible.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;
using Infragistics.WebUI.UltraWebNavigator;
using Keysystems.WEBDKS;
using System.Data;

namespace WebDKS
{
    /// <summary>
    /// Класс фильтра типа дерево организаций
    /// </summary>
    [Serializable]
    public class WebTabTree
    {        
        /// <summary>
        /// Создать с деревом 
        /// </summary>
        /// <param name="tab">таб</param>
        /// <param name="container">конт</param>
        public static void Create(WebTab tab, Control container)
        {
            Utils.CreateLabel("Label1",
                              "&nbsp;&nbsp;&nbsp;" + tab.name + "<hr />",
                              Color.Blue,
                              container.Controls);

            // The hidden field is named "tabAlias_<alias>" and carries the value REP_TREE for this
            // tab.
            Utils.CreateHiddenField(string.Format("tabAlias_{0}", tab.alias), "REP_TREE", container.Controls);

            // orgLink is required because it is used unconditionally below for checking and
            // expanding nodes.
            if (Utils.IsStringEmpty(tab.orgLink))
            {
                throw new Exception("Не определен линк организации при построении дерева организаций");
            }

            UltraWebTree Tree = new UltraWebTree();
            Tree.ID = "Tree";            
            Tree.Height = new Unit(90, UnitType.Percentage);
            Tree.Width = new Unit(99, UnitType.Percentage);                        
            Tree.CheckBoxes = true;

            Tree.BackColor = Color.White;
            Tree.BorderColor = Color.Black;
            Tree.BorderWidth = new Unit("1px");
            Tree.BorderStyle = BorderStyle.Solid;

            Tree.ImageDirectory = "ks_images";
            Tree.ExpandImage = "ig_treePlus.gif";
            Tree.CollapseImage = "ig_treeMinus.gif";

            Tree.JavaScriptFilename = "ks_scripts/ig/ig_webtree.js";
            Tree.JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js";
            Tree.WebTreeTarget = WebTreeTarget.HierarchicalTree;
            
            // The using block disposes the DataTable after both passes; the built nodes no longer
            // depend on it.
            using (DataTable orgs = Utils.TabData(tab))
            {
                Hashtable nodesHash = new Hashtable();
                List<Node> selectedNodes = new List<Node>();

                foreach (DataRow dr in orgs.Rows)
                {
                    // Formatting with "{0}" turns DBNull into an empty string and numbers into
                    // text, so all keys are compared as strings.
                    string parent = string.Format("{0}", dr["parent"]);
                    string link = string.Format("{0}", dr["link"]);
                    string name = string.Format("{0}", dr["name"]);
                    // For example, image_id 5 gives "nodes/5", used for both the normal and the
                    // selected image.
                    string image = string.Format("nodes/{0}", dr["image_id"]);

                    Node newNode = new Node();
                    newNode.Text = name;
                    // DataPath and Tag hold the node's own link; DataKey holds the parent link,
                    // which ExpandNode follows upward.
                    newNode.DataPath = link;
                    newNode.Tag = link;
                    newNode.DataKey = parent;
                    newNode.ImageUrl = image;
                    newNode.SelectedImageUrl = image;

                    // With no '|', only the node whose link equals orgLink is checked; it is found
                    // later by direct lookup, not through selectedNodes.
                    if (tab.orgLink.IndexOf('|') == -1)
                    {
                        newNode.Checked = Utils.IsStringsEqual(link, tab.orgLink);
                    }
                    else
                    {
                        // Only the part after the first '|' is used, e.g. "x|12,15" checks links
                        // 12 and 15, and each match is remembered for expansion.
                        string nodes = tab.orgLink.Split('|')[1];
                        string[] arrNodes = nodes.Split(',');
                        foreach (string arr in arrNodes)
                        {
                            if (Utils.IsStringsEqual(link, arr))
                            {
                                newNode.Checked = true;
                                selectedNodes.Add(newNode);
                            }
                        }
                    }
                    
                    // Hashtable.Add throws on a duplicate key, so links must be unique across the
                    // rows.
                    nodesHash.Add(link, newNode);
                }

                // The placeholder under "0" ends ExpandNode's upward walk at the root level; a row
                // whose link is "0" would make this Add throw.
                nodesHash.Add("0", new Node());

                // построение дерева
                foreach (DataRow dr in orgs.Rows)
                {
                    string parent = string.Format("{0}", dr["parent"]);
                    string link = string.Format("{0}", dr["link"]);

                    // Rows whose parent equals 0 become top-level nodes of the tree.
                    if (Utils.IsStringsEqual(parent, 0))
                    {
                        Tree.Nodes.Add(nodesHash[link] as Node);
                    }
                    else
                    {
                        Node currentNode = nodesHash[link] as Node;
                        // The parent link must belong to another row; otherwise parentNode is null
                        // and the Add below fails.
                        Node parentNode = nodesHash[parent] as Node;
                        parentNode.Nodes.Add(currentNode);
                    }
                }

                // If orgLink is not among the links, the lookup yields null and ExpandNode returns
                // at once.
                if (tab.orgLink.IndexOf('|') == -1)
                {
                    // узел выделяется и разворачивается рекурсивно до корня
                    ExpandNode(nodesHash[tab.orgLink] as Node, nodesHash);
                }
                else
                {
                    foreach (Node selectedNode in selectedNodes)
                    {
                        ExpandNode(selectedNode, nodesHash);
                    }
                }
            }
            container.Controls.Add(Tree);
        }


        /// <summary>
        /// Подсвечивает и разворачивает необходимые узлы
        /// </summary>
        /// <param name="_nodeToExpand">Узел к которому необходимо пройти</param>
        /// <param name="nodes">Все узлы</param>
        private static void ExpandNode(Node _nodeToExpand, Hashtable nodes)
        {
            // The walk expands only ancestors, not the starting node. For C with parent B, and B
            // with parent A, and A with parent 0, it expands B and then A. It then reaches the "0"
            // placeholder, which is not expanded; the placeholder has no DataKey, so the loop
            // returns.
            Node nd = _nodeToExpand; // Текущий узел
            while (nd != null)
            {
                // A node without a parent link ends the walk.
                if (Utils.IsStringEmpty(nd.DataKey))
                {
                    return;
                }
                string key = nd.DataKey.ToString();
                nd = nodes[key] as Node; // Получаем родителя узла

                if (nd != null && !Utils.IsStringsEqual(key, 0))
                {
                    nd.Expand(false);
                }
            }
        }
    }
}
