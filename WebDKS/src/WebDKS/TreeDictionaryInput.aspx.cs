/*
 * Shows a checkbox tree dialog for picking dictionary entries and returns the picked rows' column
 * values to the client. On first load, Page_Load fills TreeDictionaryInputParameters from the
 * query string and fixes or fetches its return column lists. It then builds the DocumentTree,
 * draws the root level in InitTree and caches the parameters under "TreeDictInputParam" plus the
 * rn value. Postbacks take that cached object back, and uwTree_DemandLoad uses it to add children
 * when a node is expanded. GetRetArgs later reads the same cache entry, using the rn the client
 * sends.
 */
using System;

using System.Data;
using System.Data.SqlClient;

using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Globalization;
using Infragistics.WebUI.UltraWebNavigator;

namespace WebDKS
{
    public class TreeDictionaryInput : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Built fresh from the query string on every request, then replaced by the cached copy on
        /// postback, because only the cached copy carries the built DocTree.
        /// </summary>
        private TreeDictionaryInputParameters m_tdip;
        /// <summary>
        /// Key suffix for the WSCache entry, also sent to the client in the hrn hidden field so
        /// that GetRetArgs can find the same entry.
        /// </summary>
        private string m_rn;

        protected UltraWebTree uwTree;
        protected Button btnSelect;
        protected CheckBox cbCalcTotals;
        protected HtmlForm Form1;

        /// <summary>
        /// View state is kept in Session under a key built from objLink instead of in the page, so
        /// two dialogs open with the same objLink share one slot.
        /// </summary>
        protected override object LoadPageStateFromPersistenceMedium()
        {
            return Session["DicTreeState" + Request.QueryString["objLink"]];
        }

        protected override void SavePageStateToPersistenceMedium(Object viewState)
        {
            // Session.Add replaces any value already stored under this key, so each save
            // overwrites the previous state.
            Session.Add("DicTreeState" + Request.QueryString["objLink"], viewState);
        }

        protected void Page_Load(object sender, System.EventArgs e)
        {
            this.Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            AjaxPro.Utility.RegisterTypeForAjax(typeof(TreeDictionaryInput));
            m_rn = Request.QueryString["rn"];
            // Регистрируем скрытые элементы
            RegisterHiddenField("hihWhatCreate", "");
            // Registered empty; client script fills it, and the checked node keys it holds are the
            // kind of comma list GetRetArgs expects.
            RegisterHiddenField("hihCheckedTags", "");
            RegisterHiddenField("hrn", m_rn);

            btnSelect.Attributes["onclick"] = "ChooseCreateAction(); return false";

            // Any query parameter that is absent arrives as null here.
            m_tdip = new TreeDictionaryInputParameters
            {
                ObjCode = Request.QueryString["objCode"],
                ObjLink = Request.QueryString["objLink"],
                WindTitle = Request.QueryString["windTitle"],
                ColToReturn = Request.QueryString["colToReturn"],
                ElementsInto = Request.QueryString["elementsInto"],
                DictionaryAddParameter = Request.QueryString["DictionaryAddParameter"]
            };

            if (IsPostBack)
            {
                // The cached object is the one saved on first load or after the last DemandLoad.
                m_tdip = WSCache.Get("TreeDictInputParam" + m_rn) as TreeDictionaryInputParameters;
            }
            else
            {
                // Пришли получить данные для отображения в дереве 
                // добавляем их в кеш
                if (m_tdip.ObjCode == "REPORT_SVOD")
                {
                    // формы сводных форм
                    m_tdip.ColToReturn = "link,obj_code";
                    m_tdip.ElementsInto = "REPORT_SVOD,LINKED_OBJECT_CODE";
                    m_tdip.WindTitle = "Выбор формы";
                }
                else
                {
                    // Overwrites WindTitle, ColToReturn and ElementsInto with the dictionary's
                    // settings from the database.
                    GetCallDictInfo();
                }

                // The tree must exist before InitTree, which reads its root level.
                m_tdip.DocTree = DocumentTree.CreateDocumentTreeFromObjectLink(m_tdip.ObjLink);

                InitTree();
                // Cached after InitTree so postbacks and GetRetArgs see the finished parameters.
                WSCache.Set(m_tdip, "TreeDictInputParam" + m_rn);
            }
        }

        /// <summary>
        /// Инициализирует UltraTriView
        /// </summary>
        private void InitTree()
        {
            // Устанавливаем клиентские события            
            uwTree.ClientSideEvents.AfterNodeSelectionChange =
                      "ClickNodeTreeDictionary";
            uwTree.ClientSideEvents.NodeChecked =
                      "TreeDictionary_AnalizingTreeCheckBoxes";
            uwTree.JavaScriptFilename = "ks_scripts/ig/ig_webtree.js";
            uwTree.JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js";
            uwTree.ImageDirectory = "ks_images";
            uwTree.Font.Size = FontUnit.Point(8);
            uwTree.Font.Name = "Verdana";
            uwTree.CheckBoxes = true;
            uwTree.ClearAll();

            // Level "0" is the root. Any DictionaryAddParameter other than an empty string,
            // including null when the query lacks it, selects the two-argument overload.
            DataTable nodeLevelData = m_tdip.DictionaryAddParameter != "" ? m_tdip.DocTree.GetNodeLevel("0", m_tdip.DictionaryAddParameter) : m_tdip.DocTree.GetNodeLevel("0");
            bool hasTotals = false;

            foreach (DataRow dr in nodeLevelData.Rows)
            {
                // определяем наличие итоговых строк
                int iVal = 0;
                // A link value that does not parse leaves iVal at 0; only the value 2 marks rows
                // that allow totals.
                int.TryParse(dr["link"].ToString(), out iVal);
                if (iVal == 2)
                {
                    hasTotals = true;
                }
                string caption = dr["name"].ToString();

                // Если у отображаемого узла есть дочерние, загружаем следующий слой
                Node newNode = uwTree.Nodes.Add(caption, dr[m_tdip.DocTree.CloseCode].ToString());
                // DataPath joins the close code and OBJ_CODE with a colon, e.g. "15:FORM_A";
                // DemandLoad later splits on ':' and uses "15" as the parent key.
                newNode.DataPath = dr[m_tdip.DocTree.CloseCode] + ":" + dr["OBJ_CODE"];
                // Only nodes with children get an expand sign; their children are loaded later by
                // uwTree_DemandLoad, not here.
                newNode.ShowExpand = Convert.ToInt32(dr["HasChildren"]) > 0;

                string imgClosedUrl = !newNode.ShowExpand ? "document.gif" : "folder.gif";
                string imgOpenedUrl = !newNode.ShowExpand ? "document.gif" : "folder_open.gif";
                newNode.ImageUrl = "nodes/" + imgClosedUrl;
                newNode.SelectedImageUrl = "nodes/" + imgOpenedUrl;
            }


            // по умолчанию не отображаем расчет итогов по сводным
            cbCalcTotals.Visible = cbCalcTotals.Checked = false;

            // The totals checkbox is shown only if at least one root row had link 2; it starts
            // unchecked.
            if (hasTotals)
            {
                // если могут быть итоговые строки, проверим
                // делался ли этот расчет ранее

                cbCalcTotals.Visible = true;
                using (SqlConnection conn = SQLCommon.NewSqlConnection())
                {
                    // Reads the ITOG_AFTER_SVOD option through RN_GET_R_OPTION; any value above
                    // zero also checks the box, while a non-numeric result leaves it unchecked.
                    string itog = SQLCommon.ExecuteScalar(
                        conn,
                        "DECLARE @iVal INT EXEC RN_GET_R_OPTION 'ITOG_AFTER_SVOD', 0, @iVal OUTPUT SELECT @iVal"
                    ).ToString(CultureInfo.InvariantCulture);

                    int iItog;
                    if (int.TryParse(itog, out iItog) && iItog > 0)
                    {
                        cbCalcTotals.Visible = cbCalcTotals.Checked = true;
                    }
                }
            }
        }

        /// <summary>
        /// The DemandLoad handler is attached before base.OnInit so that it is in place when the
        /// control raises its events.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            uwTree.DemandLoad += new Infragistics.WebUI.UltraWebNavigator.DemandLoadEventHandler(this.uwTree_DemandLoad);
        }

        #region UltraTree Events
        // Событие запроса данных DataBase - скрыто от пользователя
        private void uwTree_DemandLoad(object sender, Infragistics.WebUI.UltraWebNavigator.WebTreeNodeEventArgs e)
        {
            // The parent's key is the part of its DataPath before the colon, the same rule used in
            // InitTree.
            DataTable nodeLevelData = m_tdip.DictionaryAddParameter != "" ? m_tdip.DocTree.GetNodeLevel(e.Node.DataPath.Split(':')[0], m_tdip.DictionaryAddParameter) : m_tdip.DocTree.GetNodeLevel(e.Node.DataPath.Split(':')[0]);
            foreach (DataRow dr in nodeLevelData.Rows)
            {
                // Если у отображаемого узла есть дочерние, загружаем следующий слой
                Node newNode = e.Node.Nodes.Add(dr["name"].ToString(), dr[m_tdip.DocTree.CloseCode].ToString());
                newNode.DataPath = dr[m_tdip.DocTree.CloseCode] + ":" + dr["OBJ_CODE"];
                newNode.ShowExpand = Convert.ToInt32(dr["HasChildren"]) > 0;

                string imgClosedUrl = !newNode.ShowExpand ? "document.gif" : "folder.gif";
                string imgOpenedUrl = !newNode.ShowExpand ? "document.gif" : "folder_open.gif";
                newNode.ImageUrl = "nodes/" + imgClosedUrl;
                newNode.SelectedImageUrl = "nodes/" + imgOpenedUrl;
            }

            // Сортируем только 1-й уровень по номеру строки из справочника
            if (e.Node.Parent == null)
            {
                // Only children of a root node are sorted; deeper levels keep the database order.
                SortNodesByFirstNumber(e.Node.Nodes);
            }
            // Writes m_tdip back under the same key after every expansion, so the next postback
            // and GetRetArgs read the latest object.
            WSCache.Set(m_tdip, "TreeDictInputParam" + m_rn);
        }
        #endregion

        #region   Sort Nodes
        // На 1-м уровне сортируем по номеру строки
        private static void SortNodesByFirstNumber(Nodes nodes)
        {
            // Bubble sort on the node collection: an out-of-order pair is swapped by removing the
            // right node and reinserting it one place left. With numbers 3,1,2, the pass with i=2
            // gives 1,3,2 and then 1,2,3. Equal numbers are never swapped, so their order is kept.
            for (int i = nodes.Count - 1; i > 0; i--)
            {
                for (int j = 0; j < i; j++)
                {
                    if (GetNumber(nodes[j]) > GetNumber(nodes[j + 1]))
                    {
                        Node nw = nodes[j + 1];
                        nodes.RemoveAt(j + 1);
                        nodes.Insert(j, nw);
                    }
                }
            }
        }

        // Вытавливает первое число из текста
        private static int GetNumber(Node node)
        {
            // Stays 0 for text without a leading number, so such nodes sort ahead of numbered
            // ones.
            int iRes = 0;
            // убираем наложение цветов в БД для цветовой классификации
            string strNum = node.Text.Replace("<B>", "");

            // The text must start with a digit and contain a space: "<B>12 Revenue" gives 12,
            // while "12" alone or "Revenue" gives 0.
            if (!string.IsNullOrEmpty(node.Text)
                && char.IsDigit(strNum[0])
                && strNum.IndexOf(' ') != -1)
            {
                int.TryParse(strNum.Split(' ')[0], out iRes);
            }

            return iRes;
        }

        #endregion

        #region Ajax Functions
        /// <summary>
        /// Заполняет массив перед выходом из диалога
        /// </summary>
        /// <param name="strtags">Выбранные теги</param>
        /// <param name="rn">РН задачи</param>
        /// <returns></returns>
        [AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.ReadWrite)]
        public string[][] GetRetArgs(string strtags, string rn)
        {
            // Uses the rn sent by the client, not m_rn, because this method runs on a fresh page
            // object without Page_Load.
            TreeDictionaryInputParameters tdip = WSCache.Get("TreeDictInputParam" + rn) as TreeDictionaryInputParameters;
            DocumentTree tree = tdip.DocTree;
            string[] colToReturn = tdip.ColToReturn.Split(',');
            string[] elementsInto = tdip.ElementsInto.Split(',');
            // Each returned column is paired by position with the client element it fills, so the
            // two lists must have the same length.
            if (colToReturn.Length != elementsInto.Length)
            {
                throw new Exception("Разное количество элементов в DICTIONARY_COLUMNS_LIST и DICTIONARY_FIELDS_LIST !!!");
            }

            // One doubled comma is collapsed and edge commas are trimmed: "12,,15," becomes
            // "12,15" and yields keys "12" and "15".
            string strfinaltags = strtags.Replace(",,", ",").Trim(',');
            string[] items = strfinaltags.Split(',');
            // An empty key leaves its slot in res as null rather than shortening the array.
            string[][] res = new string[items.Length][];

            for (int i = 0; i < items.Length; i++)
            {
                if (!Utils.IsStringEmpty(items[i]))
                {
                    DataTable rowData = tree.GetNodeData(items[i]);
                    res[i] = new string[colToReturn.Length];
                    for (int j = 0; j < colToReturn.Length; j++)
                    {
                        // Each entry is "column@value@element" from the node's first data row,
                        // e.g. "link@15@report_svod".
                        res[i][j] = string.Format("{0}@{1}@{2}", colToReturn[j], rowData.Rows[0][colToReturn[j]], elementsInto[j]);
                    }
                }
            }

            return res;
        }
        #endregion

        #region Get 

        /// <summary>
        /// Получает из БД необходимые данные о справочнике
        /// </summary>
        private void GetCallDictInfo()
        {
            using (SqlConnection conn = SQLCommon.NewSqlConnection())
            {
                SqlCommand sqlc = new SqlCommand("get_CallDictInfo", conn);
                sqlc.Parameters.Add("@cObjCode", SqlDbType.VarChar); sqlc.Parameters["@cObjCode"].Value = m_tdip.ObjCode;
                sqlc.Parameters.Add("@cMode", SqlDbType.VarChar); sqlc.Parameters["@cMode"].Value = "getClientInfo";
                sqlc.Parameters.Add("@Title", SqlDbType.VarChar, 254); sqlc.Parameters["@Title"].Direction = ParameterDirection.Output;
                sqlc.Parameters.Add("@ColToShow", SqlDbType.VarChar, 8000); sqlc.Parameters["@ColToShow"].Direction = ParameterDirection.Output;
                sqlc.Parameters.Add("@ColHeadersToShow", SqlDbType.VarChar, 8000); sqlc.Parameters["@ColHeadersToShow"].Direction = ParameterDirection.Output;
                sqlc.Parameters.Add("@ColToReturn", SqlDbType.VarChar, 8000); sqlc.Parameters["@ColToReturn"].Direction = ParameterDirection.Output;
                sqlc.Parameters.Add("@ElementsInto", SqlDbType.VarChar, 8000); sqlc.Parameters["@ElementsInto"].Direction = ParameterDirection.Output;
                sqlc.CommandType = CommandType.StoredProcedure;
                sqlc.CommandTimeout = UserID.CmdTimeout;
                sqlc.ExecuteNonQuery();
                // A DBNull output becomes null through the as cast; the lines below turn null into
                // an empty string.
                m_tdip.WindTitle = (sqlc.Parameters["@Title"].Value) as string;
                m_tdip.ColToReturn = (sqlc.Parameters["@ColToReturn"].Value) as string;
                m_tdip.ElementsInto = (sqlc.Parameters["@ElementsInto"].Value) as string;
                // Lowercased here, unlike the fixed REPORT_SVOD values set in Page_Load.
                m_tdip.ColToReturn = m_tdip.ColToReturn != null ? m_tdip.ColToReturn.ToLower() : string.Empty;
                m_tdip.ElementsInto = m_tdip.ElementsInto != null ? m_tdip.ElementsInto.ToLower() : string.Empty;
            }
        }
        #endregion
    }

    /// <summary>
    /// Класс параметров диалога дерева справочника
    /// </summary>
    [Serializable]
    public class TreeDictionaryInputParameters
    {
        public string ObjCode;
        public string ObjLink;
        public string WindTitle;
        public string ColToReturn;
        public string ElementsInto;
        public string DictionaryAddParameter;
        /// <summary>
        /// Filled once on first load and kept inside the cached parameter object for the rest of
        /// the dialog.
        /// </summary>
        public DocumentTree DocTree; // Содержнание дерева
    }
}
