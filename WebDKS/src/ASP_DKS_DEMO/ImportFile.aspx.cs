using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Infragistics.WebUI.UltraWebNavigator;
using System.Web.SessionState;

namespace WebDKS
{
    public class ImportFile : System.Web.UI.Page
    {
        protected Label lbStatus;
        protected DataGrid uwgImport;
        protected PlaceHolder PlaceHolder1;
        protected Label lbOrgTree;
        protected UltraWebTree uwTree;
        protected HtmlForm Form1;

        /// <summary>
        /// The first load runs the import. Postbacks only recreate the dynamic buttons from the
        /// cache, so that their Command events can fire.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            this.Page.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);

            if (!IsPostBack)
            {
                // The query values are kept as hidden fields. The "exT" value is stored under the
                // name "ext".
                Page.ClientScript.RegisterHiddenField("ext", Request.QueryString["exT"]);
                Page.ClientScript.RegisterHiddenField("et", Request.QueryString["et"]);
                Page.ClientScript.RegisterHiddenField("ec", Request.QueryString["ec"]);
                Page.ClientScript.RegisterHiddenField("cp", Request.QueryString["cp"]);

                // string.Format turns an absent "rr" into "", and ImportDoc then adds no
                // @RepeatRequest parameter.
                string scrFileName = string.Format("{0}", Request["rr"]);
                ImportDoc(scrFileName, false);
            }
            else
            {
                string[] buttons = WSCache.Get("Buttons") as string[];
                if (buttons != null) CreateAdditionalButtons(buttons);
            }
        }

        private void ImportDoc(string stButtonTag, bool forceExisting)
        {
            int nTreeLink;
            // A missing or non-numeric treeLink leaves 0, which selects the file import branch
            // below.
            int.TryParse(Request.QueryString["treeLink"], out nTreeLink);
            // проверка необходимости создания временной таблицы
            
            string fileForImport = WSCache.Get("ImportFileFullName") as string;
            string originalFileName = WSCache.Get("ImportFileName") as string;
            ObjectProperties properties = WSCache.Get("Properties") as ObjectProperties;
            
            // With no cached properties, nothing is imported and the page is left unchanged.
            if (properties != null)
            {
                string procName = SQLCommon.GetUserObjectPropertyValue(properties.Link, "WEB_IMPORT_PROC").Trim();
                if (procName.TrimEnd() == "")
                {
                    this.lbStatus.Text = "Не задана процедура импорта!!!";
                    this.lbStatus.Font.Bold = true;
                    this.lbStatus.ForeColor = Color.Red;
                    return;
                }



                StringBuilder sbImportScript = new StringBuilder();

                if (nTreeLink <= 0 && !string.IsNullOrEmpty(fileForImport))
                {
                    sbImportScript.Append("create table #import_table (orders int, txt varchar(8000), filename varchar(128)) ");

                    int cp;
                    int.TryParse(Request["cp"], out cp);
                    // An absent or zero "cp" means the code page is guessed from the file name.
                    if (cp == 0)
                    {
                        cp = Utils.GetCodePageByFileName(fileForImport);
                    }

                    // Quotes are doubled so the name fits inside a T-SQL string literal.
                    string safeFileName = (originalFileName ?? string.Empty).Replace("'", "''");

                    using (StreamReader sr = new StreamReader(fileForImport, Encoding.GetEncoding(cp)))
                    {
                        int nCount = 1;

                        bool isXmlFile = false;

                        string stLine;
                        while ((stLine = sr.ReadLine()) != null)
                        {
                            // Once any line starts with "<?xml", the flag stays set. Every later
                            // line is then cut by SeparateXmlStringBy8000 to suit the
                            // varchar(8000) txt column.
                            stLine = stLine.Replace("'", "''");
                            if (stLine.Trim().StartsWith("<?xml")) isXmlFile = true;
                            if (isXmlFile)
                            {
                                var items = Utils.SeparateXmlStringBy8000(stLine);
                                foreach (var item in items)
                                {
                                    // orders counts rows from 1 in file order across all pieces. A
                                    // line cut into 3 pieces takes 3 consecutive numbers.
                                    sbImportScript.AppendFormat("insert {0} (orders, txt, filename) select {1}, '{2}', '{3}' \r\n", "#import_table", nCount, item, safeFileName);
                                    nCount++;
                                }
                            }
                            else
                            {
                                sbImportScript.AppendFormat("insert {0} (orders, txt, filename) select {1}, '{2}', '{3}' \r\n", "#import_table", nCount, stLine, safeFileName);
                                nCount++;
                            }
                        }

                        sr.Close();
                    }
                }
                else
                {
                    sbImportScript.Append("exec DropTempTable '#tmpImportWithReport'");
                    sbImportScript.Append("create table #tmpImportWithReport (link int)");
                    sbImportScript.Append(string.Format("insert into #tmpImportWithReport(link) values({0})", nTreeLink));
                }



                string stSqlCommand = sbImportScript.ToString();
                DataSet ds = new DataSet();
                string rs;
                int nExcess;

                // Temp tables belong to one connection's session. The script, the buffer pushes
                // and the import procedure must therefore all use this conn.
                using (SqlConnection conn = SQLCommon.NewSqlConnection())
                {
                    string et = Request.QueryString["et"];
                    // The buffer is cleared, then each numeric id is pushed. Non-numeric entries
                    // are skipped, so "3,x,7" pushes 3 and 7.
                    if (!string.IsNullOrEmpty(et))
                    {
                        SQLCommon.ExecuteNonQuery(conn, "exec BufferClear 'RA_IMPORT_EXCLUDE_TABLE'");
                        string[] arrET = et.Split(',');
                        foreach (string es in arrET)
                        {
                            int excludeTable;
                            if (!string.IsNullOrEmpty(es) && int.TryParse(es, out excludeTable))
                            {
                                SQLCommon.ExecuteNonQuery(conn, string.Format("exec BufferPush {0},'RA_IMPORT_EXCLUDE_TABLE'", excludeTable));
                            }
                        }
                    }

                    string ec = Request.QueryString["ec"];
                    if (!string.IsNullOrEmpty(ec))
                    {
                        SQLCommon.ExecuteNonQuery(conn, "exec BufferClear 'RA_IMPORT_EXCLUDE_COL'");
                        string[] arrEC = ec.Split(',');
                        foreach (string ecs in arrEC)
                        {
                            int excludeColumn;
                            if (!string.IsNullOrEmpty(ecs) && int.TryParse(ecs, out excludeColumn))
                            {
                                SQLCommon.ExecuteNonQuery(conn, string.Format("exec BufferPush {0},'RA_IMPORT_EXCLUDE_COL'", excludeColumn));
                            }
                        }
                    }

                    SqlCommand myCommand = new SqlCommand(stSqlCommand, conn);
                    myCommand.CommandTimeout = UserID.CmdTimeout;
                    try
                    {
                        myCommand.ExecuteNonQuery();
                    }
                    catch (SqlException sqlEx)
                    {
                        string sError = "";
                        foreach (SqlError sqlerr in sqlEx.Errors)
                        {
                            sError += string.Format("Message: {0} LineNumber: {1}  Source: {2} Procedure: {3} <br>", sqlerr.Message, sqlerr.LineNumber, sqlerr.Source, sqlerr.Procedure);
                        }

                        // The script text and the per-error details are appended to HelpLink as
                        // HTML for whoever displays the error.
                        sqlEx.HelpLink +=
                                    string.Format("<br>Ошибка создания таблицы импорта. {0}.<br>{1}<br>Текст скрипта{2}",
                                        myCommand.CommandText, sError, stSqlCommand);

                        throw sqlEx;
                    }
                    catch (Exception exc)
                    {
                        exc.HelpLink += string.Format("<br>Ошибка создания таблицы импорта. {0}", exc.Message);

                        throw exc;
                    }

                    myCommand = new SqlCommand(procName, conn);
                    myCommand.CommandType = CommandType.StoredProcedure;
                    myCommand.CommandTimeout = UserID.CmdTimeout;

                    // The procedure receives the temp table name, not its rows.
                    myCommand.Parameters.Add(new SqlParameter("@varKStableName", SqlDbType.VarChar, 100)).Value = "#import_table";
                    // Only exT exactly "1" gives 1; anything else, including absent, gives 0.
                    myCommand.Parameters.Add(new SqlParameter("@ltCalcItog", SqlDbType.TinyInt)).Value = Request.QueryString["exT"] == "1" ? 1 : 0;
                    myCommand.Parameters.Add(new SqlParameter("@res", SqlDbType.VarChar, 2500));
                    myCommand.Parameters["@res"].Direction = ParameterDirection.Output;
                    myCommand.Parameters.Add("@bExcess", SqlDbType.SmallInt);
                    myCommand.Parameters["@bExcess"].Direction = ParameterDirection.Output;
                    // The tag is sent as an Int parameter, so it must be numeric text or execution
                    // fails.
                    if (stButtonTag != string.Empty)
                    {
                        myCommand.Parameters.Add("@RepeatRequest", SqlDbType.Int);
                        myCommand.Parameters["@RepeatRequest"].Value = stButtonTag;
                    }
                    // Only button clicks pass forceExisting = true.
                    if (forceExisting)
                    {
                        myCommand.Parameters.Add("@tADEMode", SqlDbType.Int);
                        myCommand.Parameters["@tADEMode"].Value = 1;
                    }

                    myCommand.CommandTimeout = UserID.CmdTimeout;

                    SqlDataAdapter myDataAdapter = new SqlDataAdapter(myCommand);
                    try
                    {
                        myDataAdapter.Fill(ds);

                        // Получение значения полей по которым сравнивать
                        rs = myCommand.Parameters["@res"].Value.ToString();
                        if (ds.Tables.Count == 0) throw new Exception("Сервер не вернул данные");

                        // A NULL @bExcess is read as 0.
                        nExcess = myCommand.Parameters["@bExcess"].Value == System.DBNull.Value ? 0 : Convert.ToInt32(myCommand.Parameters["@bExcess"].Value);
                    }
                    catch (SqlException sqlEx)
                    {
                        string sError = "";
                        foreach (SqlError sqlerr in sqlEx.Errors)
                        {
                            sError += string.Format("Message: {0} LineNumber: {1}  Source: {2} Procedure: {3} <br>", sqlerr.Message, sqlerr.LineNumber, sqlerr.Source, sqlerr.Procedure);
                        }

                        sqlEx.HelpLink +=
                                    string.Format("<br>Ошибка получения посылки. {0} - ({1}).",
                                        myCommand.CommandText, sError);

                        throw sqlEx;
                    }
                    catch (Exception exc)
                    {
                        exc.HelpLink += string.Format("<br>Ошибка получения посылки. {0}. {1}", myCommand.CommandText, exc.Message);

                        throw exc;
                    }
                }

                this.PlaceHolder1.Controls.Clear();

                if ((ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                {
                    // @res has the form "col1&col2@tag#caption@...". For example,
                    // "code&name@5#Again" renames two columns to code and name and gives one
                    // button with tag 5 and caption "Again". The names go to columns by position,
                    // so a name with no matching column makes the indexer throw.
                    string[] buttons = rs.Split("@".ToCharArray());
                    rs = buttons[0];

                    string[] fields = rs.Split("&".ToCharArray());
                    for (int i = 0; i < fields.Length; i++)
                    {
                        ds.Tables[0].Columns[i].ColumnName = fields[i];
                    }

                    // The button list is cached so that Page_Load can rebuild the same buttons on
                    // postback.
                    if (nExcess == 2) //создать дополнительные кнопки
                    {
                        WSCache.Set(buttons, "Buttons");
                        CreateAdditionalButtons(buttons);
                    }
                    else if (nExcess == 3)
                    {
                        this.lbOrgTree.Text = "Выберите организацию/бюджет для импорта:";
                        TreeLoad(null);

                        // Mode 3 needs at least one button entry after the column list. Its tag
                        // goes into the hidden field "rr".
                        string[] indButton = buttons[1].Split("#".ToCharArray()); // скрытая кнопка на экспорт - первый элемент может быть
                        string scrFileName = indButton[0];
                        Page.ClientScript.RegisterHiddenField("rr", scrFileName);
                    }

                    this.uwgImport.DataSource = ds;
                    this.uwgImport.DataBind();
                }
                else
                    this.uwgImport.Visible = false;
            }
        }

        /// <summary>
        /// Index 0 holds the column list, so buttons start at 1. IDs Button_1, Button_2, … stay the
        /// same on each rebuild, which lets postback events reach them.
        /// </summary>
        private void CreateAdditionalButtons(string[] buttons)
        {
            for (int i = 1; i < buttons.Length; i++)
            {
                Button button1 = new Button();
                button1.Command += new CommandEventHandler(this.Btn_Command);
                button1.ID = "Button_" + i.ToString();

                string[] indButton = buttons[i].Split("#".ToCharArray());
                string s = indButton[0];

                // The caption is the text after '#'; with no '#', the whole entry is used.
                button1.Text = (indButton.Length > 1 ? indButton[1] : buttons[i]);
                button1.CommandName = s;
                this.PlaceHolder1.Controls.Add(button1);

                // The label puts a space between buttons.
                Label label = new Label
                {
                    Text = "  "
                };
                Label label1 = label;
                this.PlaceHolder1.Controls.Add(label1);
            }
        }

        void Btn_Command(Object sender, CommandEventArgs e)
        {
            string stButtonTag = e.CommandName;
            ImportDoc(stButtonTag, true);
        }

        private void uwTree_DemandLoad(object sender, WebTreeNodeEventArgs e)
        {
            TreeLoad(e.Node);
        }

        private void TreeLoad(Node node)
        {
            try
            {
                // The root level is requested with link 0. Child nodes pass the DataPath set from
                // LINK_Saved_Form below.
                string nLink = node == null ? "0" : ((Leaf) node).DataPath;
                string sqlSelectTree = string.Format("RO_WEB_SELECT_TREE_SVOD @nLink={0}, @tree=1, @AllReports=0", nLink);
                DataTable dtTree = SQLCommon.ExecuteDataSet(sqlSelectTree).Tables[0];
                // An expanded node with no children gets a disabled explanatory node instead.
                if (node != null && dtTree.Rows.Count == 0)
                {
                    var newnode = new Node
                        {
                            Text = "<i>Скрытый список. Нет прав для просмотра подведомственных организаций (бюджетов)</i>",
                            Enabled = false
                        };
                    node.Nodes.Add(newnode);
                }

                foreach (DataRow row in dtTree.Rows)
                {
                    string key = row["LINK_Saved_Form"].ToString().Trim();
                    string text = ValidateName(row["name"].ToString().Trim());
                    string image_id = row["image_id"].ToString().Trim();
                    // Root rows go straight into uwTree with text and key. Child rows become new
                    // nodes under the expanded node.
                    var nd = node == null ? uwTree.Nodes.Add(text, key) : new Node();
                    if (text.IndexOf("<b>") != -1 || text.IndexOf("<B>") != -1) nd.Style.Font.Bold = true;
                    if (node != null)
                    {
                        nd.Text = text;
                        node.Nodes.Add(nd);
                    }
                    // ShowExpand lets the user expand the node, which triggers DemandLoad for its
                    // children.
                    nd.ShowExpand = Convert.ToInt32(row["HasChildren"]) > 0;
                    nd.DataPath = key;
                    nd.Tag = key;
                    if (image_id != "0")
                    {
                        nd.ImageUrl = "nodes/" + image_id;
                        nd.SelectedImageUrl = "nodes/" + image_id;
                    }
                }
                Logger.DEBUG("Конец EditTree.TreeLoad(Node node)");
            }
            catch (Exception e)
            {
                string s = string.Format("Ошибка EditTree.TreeLoad() [{0}]", e.Message);
                Logger.ERROR(s);
                throw new Exception(s);
            }

        }

        /// <summary>
        /// Pairs of quotes are collapsed repeatedly until the length stops changing, so a"""" b
        /// becomes a" b.
        /// </summary>
        private string ValidateName(string stName)
        {
            int uLength = 0;
            while (stName.Length != uLength)
            {
                uLength = stName.Length;
                stName = stName.Replace("\"\"", "\"");
            }

            return stName;
        }


        protected override void OnInit(EventArgs e)
        {
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            uwTree.JavaScriptFilename = "ks_scripts/ig/ig_webtree.js";
            uwTree.JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js";
            uwTree.ImageDirectory = "ks_images";
            uwTree.Font.Size = FontUnit.Point(8);
            uwTree.Font.Name = "Verdana";

            uwTree.DemandLoad += new Infragistics.WebUI.UltraWebNavigator.DemandLoadEventHandler(this.uwTree_DemandLoad);
        }
    }
}
