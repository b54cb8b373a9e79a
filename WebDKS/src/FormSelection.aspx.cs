/*
 * Page for editing a selection: a checkbox tree of forms, tables and columns, plus period and
 * status filters. Page state is stored in the session rather than in the page. The Selection
 * object lives in WSCache under "Selection". Page_Load creates it on the first request from the
 * "link" parameter, and every later handler reads it back, changes it and stores it again. The
 * tree is filled level by level through TreeFill, either on demand or by SetChecks, which opens
 * only the branches that hold saved items. The client calls SaveSelection and PrintSelection
 * through AjaxPro; PrintSelection writes the result as a semicolon-separated CSV file and returns
 * its address.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Infragistics.WebUI.UltraWebNavigator;
using Infragistics.WebUI.WebDataInput;
using System.Data;

namespace WebDKS
{
	/// <summary>
	/// Форма выбора выборки.
	/// </summary>
	public class FormSelection : System.Web.UI.Page
        , System.Web.SessionState.IRequiresSessionState
	{
        //
        // Элементы формы.
        protected System.Web.UI.WebControls.ImageButton btSave;
        protected System.Web.UI.WebControls.ImageButton btPrint;
        protected System.Web.UI.WebControls.ImageButton btMark;
        protected System.Web.UI.WebControls.ImageButton btUnMark;
        protected System.Web.UI.WebControls.ImageButton btRefresh;
        protected System.Web.UI.WebControls.ImageButton btExit;
        protected Infragistics.WebUI.UltraWebNavigator.UltraWebTree uwTree;
        protected System.Web.UI.WebControls.Label l1;
        protected System.Web.UI.WebControls.TextBox tbName;
        protected System.Web.UI.WebControls.Label l2;
        protected Infragistics.WebUI.WebDataInput.WebNumericEdit wneYear;
        protected System.Web.UI.WebControls.DropDownList ddlPeriod;
        protected System.Web.UI.WebControls.CheckBox chb0;
        protected System.Web.UI.WebControls.CheckBox chb1;
        protected System.Web.UI.WebControls.CheckBox chb2;
        protected System.Web.UI.WebControls.CheckBox chb3;
        protected System.Web.UI.WebControls.CheckBox chb4;
        protected System.Web.UI.WebControls.CheckBox chb5;
        protected System.Web.UI.HtmlControls.HtmlForm Form1;

		/// <summary>
		/// Set from WSCache in Page_Load and in each handler before use. It is not kept between
		/// requests by the page itself.
		/// </summary>
		private Selection sel;


		//--- 2010-01-16: SelectionState сохраняем в сессии, а не в профайле:
        protected override object LoadPageStateFromPersistenceMedium()
        {
            // View state is read from the session key "SelectionState". It is shared by all
            // FormSelection pages open in the same session.
            object viewState = (object)Session["SelectionState"];
			return viewState;
        }

        protected override void SavePageStateToPersistenceMedium(Object viewState)
        {
			// Session.Add overwrites the previous value, so only the latest page state is kept per
			// session.
			Session.Add("SelectionState", viewState);
        }


		protected void Page_Load(object sender, EventArgs e)
		{
			//--- 2010-01-15: У кнопки назад раньше был признак CacheControl "Public", что позволяло кэшировать данные на клиенте и не выполнять запросы на сервер.
			this.Page.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);

			// Registered on every request, postback or not, so that the AjaxPro methods below can
			// be called from the client.
			AjaxPro.Utility.RegisterTypeForAjax(typeof(FormSelection));

			// Postbacks stop here. Everything below runs only on the first request, where the
			// IsPostBack checks are always false.
			if (IsPostBack) return;
			

			//--- Построим дерево выборки. 
			string sel_str = Request["link"];

			if (!Page.IsPostBack)
			{
				//--- Создадим новую коллекцию выборки.
				sel = new Selection(sel_str);
				// Every later handler and Ajax method depends on this cached instance. If it is
				// missing from the cache, they fail on a null Selection.
				WSCache.Set(sel, "Selection");
			}

			// Must come before TreeFill, because TreeFill relies on the tree's load-on-demand
			// setup.
			this.InitializeTreeAndSpinButtons();
			if (!Page.IsPostBack)
			{
				this.InitializeWebForm();
				// A null node loads the root level, meaning parent id "0".
				TreeFill(null, uwTree);
				this.SetChecks(sel);
			}
			uwTree.ExpandAll();
		}


		#region --- Вспомогательные функции
		//--- Загружает очередной уровень в дереве.
		private void TreeFill(Node node, UltraWebTree uwTree)
		{
			// Reads the cached Selection rather than the field, so it also works when called from
			// the demand-load event.
			Selection sel = WSCache.Get("Selection") as Selection;
			// DataPath is "link,link_f,link_t,link_c", and its first element is this node's own
			// id, used as the parent id for the children. For example, a node with DataPath
			// "12,3,0,0" loads the rows whose parent is 12.
			string parentID = node == null ? "0" : ((Leaf)node).DataPath.Split(',')[0];
			System.Data.DataSet ds = sel.GetSelectionNodes(parentID);

			// A null DataSet or null first table leaves the level empty and raises no error.
			if (ds == null) return;
			if (ds.Tables[0] == null) return;
				System.Data.DataTable dt = ds.Tables[0];

			foreach (System.Data.DataRow r in dt.Rows)
			{
				// значение ссылки
				string link = r["link"].ToString().Trim();
				// название ссылки
				string name = r["name"].ToString().Trim();
				// тип картинки
				string imageindex = r["imageindex"].ToString().Trim();
				// добавляем ветку в дерево
				Node n;
				if (node == null)
				{
					// Root nodes are added with their link as the second argument. Child nodes are
					// added below with text only, and their DataKey is set afterwards.
					n = uwTree.Nodes.Add(name, link);
				}
				else
				{
					n = new Node();
					n.Text = name;
					node.Nodes.Add(n);
				}

				n.ShowExpand = (Convert.ToInt32(r["childrens"]) == 0);

				// SetChecks reads positions 1, 2 and 3 of this string to match forms, tables and
				// columns, so their order must stay fixed.
				n.DataPath = link + "," + r["link_f"].ToString() + "," + r["link_t"].ToString() + "," + r["link_c"].ToString();
				n.Tag = link + "@21";
				n.DataKey = link;

				// An image index of "0" keeps the tree's default icon. Any other value is used as
				// a GIF file name in the nodeSelection folder, for both normal and selected
				// states.
				if (imageindex != "0")
				{
					n.ImageUrl = "nodeSelection/" + imageindex + ".gif";
					n.SelectedImageUrl = "nodeSelection/" + imageindex + ".gif";
				}
			}
		}

		//--- Подгружает дочерние узлы дерева по требованию.
		public void uwTree_DemandLoad(object sender, WebTreeNodeEventArgs e)
		{
			TreeFill(e.Node, (UltraWebTree)sender);
		}

		// инициализация дерева и выпдающих списков
		private void InitializeTreeAndSpinButtons()
		{
			// UltraWebTree
			this.uwTree.Height = new System.Web.UI.WebControls.Unit(100, System.Web.UI.WebControls.UnitType.Percentage);
			this.uwTree.Width = new System.Web.UI.WebControls.Unit(100, System.Web.UI.WebControls.UnitType.Percentage);
			// Checkboxes on every node are what SetChecks and the client-side NodeChecked handler
			// work with.
			this.uwTree.CheckBoxes = true;
			this.uwTree.BackColor = System.Drawing.Color.White;
			this.uwTree.ImageDirectory = "ks_images";
			this.uwTree.ExpandImage = "ig_treePlus.gif";
			this.uwTree.CollapseImage = "ig_treeMinus.gif";
			this.uwTree.JavaScriptFilename = "ks_scripts/ig/ig_webtree.js";
			this.uwTree.JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js";
			this.uwTree.WebTreeTarget = Infragistics.WebUI.UltraWebNavigator.WebTreeTarget.HierarchicalTree;
			this.uwTree.ClientSideEvents.NodeChecked = "NodeChecked";
			// Child levels are fetched from the server through callbacks, which raise DemandLoad
			// and so call TreeFill for the expanded node.
			this.uwTree.LoadOnDemand = Infragistics.WebUI.UltraWebNavigator.LoadOnDemand.ManualSmartCallbacks;
			this.uwTree.LoadOnDemandPrompt = "<b>Идет загрузка...</b>";
			this.uwTree.DemandLoad += new DemandLoadEventHandler(uwTree_DemandLoad);
			this.uwTree.ClientSideEvents.InitializeTreeHandler = "SelectionTreeInit";
			this.uwTree.ClientSideEvents.NodeDataBound = "SelectionTreeNodeDataBound";



			// WebNumericEdit
			this.wneYear.ImageDirectory = "ks_images/ig/";
			this.wneYear.JavaScriptFileName = "ks_scripts/ig/ig_edit.js";
			this.wneYear.JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js";
			this.wneYear.SpinButtons.LowerButtonImageUrl = "ig_edit_2b.gif";
			this.wneYear.SpinButtons.UpperButtonImageUrl = "ig_edit_1b.gif";
			this.wneYear.SpinButtons.Display = ButtonDisplay.OnRight;
			// The year can be changed only through the spin buttons, not by typing.
			this.wneYear.ReadOnly = true;
		}

		// инициализация дроп-даунов
		private void InitializeWebForm()
		{
			// The list positions encode the period: 0 is the year, 1..4 are the quarters, and
			// 5..16 are January to December. InitializeWebForm and btRefresh_Click both convert
			// between these indexes and period type/number.
			this.ddlPeriod.Items.Add("год"); //0
			this.ddlPeriod.Items.Add("1 квартал"); //1
			this.ddlPeriod.Items.Add("2 квартал"); //2
			this.ddlPeriod.Items.Add("3 квартал"); //3
			this.ddlPeriod.Items.Add("4 квартал"); //4
			this.ddlPeriod.Items.Add("январь"); //5
			this.ddlPeriod.Items.Add("февраль"); //6
			this.ddlPeriod.Items.Add("март"); //7
			this.ddlPeriod.Items.Add("апрель"); //8
			this.ddlPeriod.Items.Add("май"); //9
			this.ddlPeriod.Items.Add("июнь"); //10
			this.ddlPeriod.Items.Add("июль"); //11
			this.ddlPeriod.Items.Add("август"); //12
			this.ddlPeriod.Items.Add("сентябрь"); //13
			this.ddlPeriod.Items.Add("октябрь"); //14
			this.ddlPeriod.Items.Add("ноябрь"); //15
			this.ddlPeriod.Items.Add("декабрь"); //16

			//--- Назначим обработчики
			this.btMark.Attributes["onclick"] = "SetChecksNodes(true); return false;";
			// Each button runs its client-side function and returns false, so clicking it causes
			// no postback. Saving and printing go through the Ajax methods instead.
			this.btUnMark.Attributes["onclick"] = "SetChecksNodes(false); return false;";
			this.btExit.Attributes["onclick"] = "self.close(); return false;";
			this.btPrint.Attributes["onclick"] = "DoPrint(); return false;";
			this.btSave.Attributes["onclick"] = "DoSave(); return false;";


			// свойства вкладки
			if (sel != null)
			{
				// The form is filled only when Page_Load has created sel; otherwise it keeps its
				// empty defaults.
				this.tbName.Text = sel.name;
				this.wneYear.Text = sel.period_year;
				this.wneYear.Value = sel.period_year;

				// The status is a bit mask spread over six checkboxes: bits 1, 2, 4 and 8 go to
				// chb2..chb5, and bits 16 and 32 go to chb0 and chb1. For example, a status of 17
				// checks chb2 and chb0. btRefresh_Click rebuilds the same mask.
				int status = Convert.ToInt32(sel.status);
				if ((status & 1) == 1) chb2.Checked = true;
				if ((status & 2) == 2) chb3.Checked = true;
				if ((status & 4) == 4) chb4.Checked = true;
				if ((status & 8) == 8) chb5.Checked = true;
				if ((status & 16) == 16) chb0.Checked = true;
				if ((status & 32) == 32) chb1.Checked = true;

				// Empty period values are written back to sel as "0" before conversion, so
				// Convert.ToInt32 always gets a number string.
				sel.period_type = Utils.IsStringEmpty(sel.period_type) ? "0" : sel.period_type;
				sel.period_number = Utils.IsStringEmpty(sel.period_number) ? "0" : sel.period_number;
				
				int period_type = Convert.ToInt32(sel.period_type);
				int period_number = Convert.ToInt32(sel.period_number);

				// Type 0 and any type other than 1, 2 or 4 leave the list at its default first
				// item.
				switch (period_type)
				{
					case 1: //год
						this.ddlPeriod.SelectedIndex = 0;
						break;
					case 2: //квартал
						// For quarters, the number is used directly as the index, so quarter 3
						// selects "3 квартал".
						this.ddlPeriod.SelectedIndex = period_number;
						break;
					case 4: //месяц
						// Months are offset by the four quarter entries. Month 3 gives index 7,
						// "март".
						this.ddlPeriod.SelectedIndex = 4 + period_number;
						break;
				}
			}
		}
		#endregion

		#region --- Функции обработки событий клиента
		/// <summary>
		/// InitializeComponent wires the refresh button before base.OnInit runs the rest of the
		/// page initialisation.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}
		
		private void InitializeComponent()
		{
			this.btRefresh.Click += new System.Web.UI.ImageClickEventHandler(this.btRefresh_Click);

		}

		private void btRefresh_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			// Reads the cached Selection, because the field is not kept between postbacks.
			sel = WSCache.Get("Selection") as Selection;

			// Builds the same bit mask that InitializeWebForm reads. For example, chb0 and chb3
			// checked gives 16 + 2 = 18.
			int status = 0;
			if (chb0.Checked) status += 16;
			if (chb1.Checked) status += 32;
			if (chb2.Checked) status += 1;
			if (chb3.Checked) status += 2;
			if (chb4.Checked) status += 4;
			if (chb5.Checked) status += 8;

			sel.status = status.ToString();
			
			int pIndex = this.ddlPeriod.SelectedIndex;
			// This is the reverse of the period list layout. Index 7 gives type "4", number "3".
			// Index 2 gives type "2", number "2". Index 0 gives type "1", number "1".
			if (pIndex > 4)
			{
				sel.period_type = "4";
				sel.period_number = (pIndex - 4).ToString();
			}
			else if (pIndex > 0)
			{
				sel.period_type = "2";
				sel.period_number = pIndex.ToString();
			}
			else
			{
				sel.period_type = "1";
				sel.period_number = "1";
			}
			// The year is taken from the numeric editor's value, not from its text.
			sel.period_year = this.wneYear.Value.ToString();

			// The updated Selection is stored again before the tree is rebuilt, so SetChecks and
			// later Ajax calls see the new filters.
			WSCache.Set(sel, "Selection");

			// The whole tree is cleared and refilled from the root, then the saved items are
			// re-checked against the updated Selection.
			uwTree.ClearAll();
			TreeFill(null, uwTree);
			SetChecks(sel);
			uwTree.ExpandAll();
		}


		/// <summary>
		/// Walks three levels: forms, then tables, then columns. Each level is loaded only under a
		/// node whose id appears in the Selection's list for that level, so unrelated branches stay
		/// unloaded.
		/// </summary>
		private void SetChecks(Selection sel)
		{
			foreach (Node n in uwTree.Nodes)
			{
				string[] rowparams = ((Leaf)n).DataPath.Split(',');

				// The form id sits at position 1 of the root node's DataPath.
				if (sel.forms.Contains(rowparams[1]))
				{
					// Loads this form's table level so its groups can be checked below.
					TreeFill(n, uwTree);
					foreach (Node group in n.Nodes)
					{
						rowparams = ((Leaf)group).DataPath.Split(',');
						// Tables are matched on position 2 of DataPath, and columns below on
						// position 3.
						if (sel.tables.Contains(rowparams[2]))
						{
							TreeFill(group, uwTree);
							foreach (Node column in group.Nodes)
							{
								rowparams = ((Leaf)column).DataPath.Split(',');
								// Only column-level nodes are checked; form and table nodes are
								// never ticked here.
								if (sel.columns.Contains(rowparams[3]))
								{
									((Leaf)column).Checked = true;
								}
							}
						}
					 }
				}              
			}
		}
		#endregion


		#region --- 2010-01-29 АЯКС(функции вызываются с клиента)
		//--- 2009-11-03 Сохраняет параметры выборки.
		//--- 2009-12-08: Добавили period_number.
		[AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.ReadWrite)]
		public string SaveSelection(string name, int period_type, int year, int period_number, int svod, int mask, string links)
		{
			try
			{
				// A missing cached Selection throws here. The catch below then returns the
				// exception text instead of "OK".
				sel = WSCache.Get("Selection") as Selection;
				sel.Save(name, period_type, year,  period_number, svod, mask, links);
				
				// The changed instance is put back so the next Ajax call or postback reads the
				// saved state.
				WSCache.Set(sel, "Selection");

				return "OK";
			}
			catch (Exception ex)
			{
				// Apostrophes are removed from the message before it is returned to the client.
				return ex.Message.Replace("'", "");
			}
		}


        //--- Печатает выборку!
		[AjaxPro.AjaxMethod(AjaxPro.HttpSessionStateRequirement.ReadWrite)]
		public string PrintSelection(
			string name, 
			int period_type, 
			int year, 
			int period_number, 
			int svod, 
			int mask, 
			string links
			)
        {            
            // All failures are logged and reported to the client as "ERR". The one exception is a
            // null result from Print, which is reported as "ERR1".
            try
            {
				sel = WSCache.Get("Selection") as Selection;
				DataSet ds = sel.Print(
								name,
								period_type,
								year,
								period_number,
								svod,
								mask,
								links
							);

				// Print returning null means there is nothing to write, and no file or folder is
				// created.
				if (ds == null) return "ERR1";

                // Each session gets its own folder under the temp directory. The folder name is
                // the same SessionID that appears in the returned address.
                DirectoryInfo dir = new DirectoryInfo(UserID.TempFolder + "\\selection\\" + this.Session.SessionID);

                try
                {
                    if (!dir.Exists) dir.Create();
                }
                catch (Exception e1)
                {
                    Logger.Write(UserID.GetUID().Name, e1.Message, System.Diagnostics.EventLogEntryType.Error);
                    return "ERR";
                }

			   //--- Подготовка имени файла (по текущему времени).
			   DateTime dt_now = DateTime.Now;
			   // The file name is the current tick count plus ".csv", which keeps repeated prints
			   // in the same session from reusing a name.
			   string short_file_name = dt_now.Ticks + ".csv";// временное имя файла в папке пользователя
			   //--- Полное имя файла.
			   string cur_file = dir.FullName + "\\" + short_file_name;

                // A one-row "Title" table with the current date is added to the DataSet, but only
                // Tables[0] is written to the file below.
                ds.Tables.Add("Title");
                ds.Tables["Title"].Columns.Add("Text");
                ds.Tables["Title"].Rows.Add(new object[] { "Выборка за " + DateTime.Now.ToShortDateString() });

                //пишем построчно в файл:
                //      сначала заголовки - код, затем расшифровка;
                //      затем данные
                try
                {
					
					//--- Создание структуры файла.
					Stream fs = new FileStream(cur_file, FileMode.Create);
					// The file is written in the windows-1251 encoding, so the Cyrillic captions
					// come out in that code page.
					StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.GetEncoding("windows-1251"));
					string sr;

					//--- Строка заголовков столбцов.
					sr = "";
					// The header row has one caption per column of the first table, joined with
					// ";".
					foreach (System.Data.DataColumn dc in ds.Tables[0].Columns)
					{
						// The "summa" column is matched ignoring case and gets the fixed caption
						// "Сумма" with no database lookup.
						if (dc.ColumnName.ToLower() != "summa")
						{
							string sCommandText;
							object oName = "";
							// Column names starting with "_" are looked up in report_coloumns by
							// the rest of the name. All other names are looked up in
							// report_selection_an by code. Apostrophes are doubled before the name
							// is inserted into the query.
							if (dc.ColumnName.StartsWith("_") == true)
								sCommandText = string.Format("select Name from report_coloumns where link_col = '{0}'", dc.ColumnName.Substring(1).Replace("'", "''"));
							else
								sCommandText = string.Format("select title from report_selection_an where code='{0}'", dc.ColumnName.Replace("'", "''"));

							try
							{
								// If the lookup fails, the error is logged, the writer is closed
								// and "ERR" is returned, leaving a partly written file.
								oName = SQLCommon.ExecuteScalar(sCommandText);
							}
							catch (Exception e)
							{
								Logger.Write(UserID.Current.Name, string.Format("Ошибка при получении русского имени поля выборки. При выполнении запроса {0} произошло исключение:{1}", sCommandText, e.Message), System.Diagnostics.EventLogEntryType.Error);
								sw.Close();
								return "ERR";
							}

							string colName;
							try
							{
								// A lookup that finds no row gives null, so ToString throws here
								// and the print ends with "ERR".
								colName = oName.ToString();
							}
							catch (Exception e)
							{
								Logger.Write(UserID.GetUID().Name, string.Format("Ошибка при преобразовании русского имени поля выборки в строку. Произошло исключение:{0}", e.Message), System.Diagnostics.EventLogEntryType.Error);
								sw.Close();
								return "ERR";
							}

							sr = sr + colName + ";";
						}
						else
						{
							sr += "Сумма;";
						}
					}
					// Removes the trailing ";" after the last caption. An empty header stays as an
					// empty line.
					if (sr.Length > 0) sr = sr.Substring(0, sr.Length - 1);
					sw.WriteLine(sr);

					//--- Сами данные в виде строк.
					foreach (System.Data.DataRow dr in ds.Tables[0].Rows)
					{
						sr = "";
						foreach (System.Data.DataColumn dc in ds.Tables[0].Columns)
						{
							// Data rows include every column, "summa" included, in the same order
							// as the header. Cell values are written as-is, without quoting.
							sr = sr + dr[dc.ColumnName] + ";";
						}
						sr = sr.Substring(0, sr.Length - 1);
						sw.WriteLine(sr);
					}

					// Closing the writer flushes the text to the file before the address is
					// returned.
					sw.Close();

                }
                catch (Exception e1)
                {
					Logger.Write(UserID.GetUID().Name, e1.Message, System.Diagnostics.EventLogEntryType.Error);
					return "ERR";
                }

				// Builds the download address from the server address, the TEMP/selection path,
				// the session id and the file name. It matches the folder created above.
				string result = UserID.GetUID().RealServerAddress + "TEMP/selection/" + this.Session.SessionID + "/" + short_file_name;
				return result;
            }
            catch (Exception e2)
            {
				// Any other failure, including one raised before the folder is created, is logged
				// under the current user and returned as "ERR".
				Logger.Write(UserID.GetUID().Name, e2.Message, System.Diagnostics.EventLogEntryType.Error);
				return "ERR";
            }
        }

		#endregion

    }
}
