/*
 * Pop-up page where the user ticks values of one filter attribute, and the ticked rows are stored
 * in the cached dynamic selection. On the first request it reads the attribute code, type and
 * period bounds from posted form fields. It keeps code and type in a hidden field as "code|type",
 * then binds the candidate values to a grid with a check-box column. When OK posts back, the click
 * handler recovers code and type from that hidden field. UpdateSelection then replaces that code's
 * cached filter rows with the grid's ticked rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Infragistics.WebUI.UltraWebGrid;
using Infragistics.WebUI.Shared;
using AjaxPro;


namespace WebDKS
{
    public class FilterList : System.Web.UI.Page
	{
		protected Infragistics.WebUI.UltraWebToolbar.UltraWebToolbar UltraWebToolbar1;
		protected Infragistics.WebUI.UltraWebGrid.UltraWebGrid uwg;
		protected Infragistics.WebUI.Misc.WebAsyncRefreshPanel WebAsyncRefreshPanel1;
		protected Infragistics.WebUI.WebDataInput.WebImageButton btOk;
		protected Infragistics.WebUI.WebDataInput.WebImageButton btCancel;
		protected System.Web.UI.WebControls.HiddenField hifi;
		protected System.Web.UI.HtmlControls.HtmlForm form1;

		public Page CurrentPage
		{
			get{return HttpContext.Current.Handler as Page;}
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            AjaxPro.Utility.RegisterTypeForAjax(typeof(FilterList));
			// Both buttons run client script and return false, so a click does not post the form
			// back by itself.
			btCancel.Attributes["onclick"]="CancelCondition(); return false;";
			btOk.Attributes["onclick"]="SaveCondition(); return false;";

			// Form fields are read only on the first request; postbacks take code and type from
			// the hidden field instead.
			if (!IsPostBack) // when user has changed data url-link would not be valid
			{
				string code=Request.Form["code"];
				string type=Request.Form["type"];
				string links=Request.Form["links"];
				string period_type=Request.Form["period_type"];
				string start_period_date=Request.Form["start_period_date"];
				string start_period_number=Request.Form["start_period_number"];
				string end_period_date=Request.Form["end_period_date"];
				string end_period_number=Request.Form["end_period_number"];
				string status=Request.Form["status"];

				// btOk_Click splits this value on '|', so a code that contains '|' would shift the
				// type into the wrong part.
				hifi.Value=code+'|'+type;


				// Для проверки - заполнения грида
				DataTable dt = Utils.LoadFilterData(code,type,links,period_type,start_period_date,start_period_number,end_period_date,end_period_number,status,String.Empty).Tables[0];

				InitUltraWebGrid(dt, code);
            }
		}

		private void InitUltraWebGrid(System.Data.DataTable dt, string code)
		{
			//Loading
			uwg.DisplayLayout.LoadOnDemand=LoadOnDemand.Manual;
			//Selection
			uwg.DisplayLayout.SelectTypeColDefault=SelectType.NotSet;
			uwg.DisplayLayout.SelectTypeRowDefault=SelectType.Single;
			//Display
			uwg.DisplayLayout.AllowColumnMovingDefault=AllowColumnMoving.None;
			uwg.DisplayLayout.CellClickActionDefault=CellClickAction.RowSelect;
			//Allow Update
			uwg.DisplayLayout.AllowUpdateDefault=AllowUpdate.No;
			//Allow Sorting
			uwg.DisplayLayout.AllowSortingDefault=AllowSorting.OnClient;
			//Header
			uwg.DisplayLayout.HeaderClickActionDefault=HeaderClickAction.Select;
			//Style
			uwg.DisplayLayout.ColWidthDefault=Unit.Pixel (200);
			uwg.DisplayLayout.RowSelectorStyleDefault.HorizontalAlign=HorizontalAlign.Center;
			uwg.DisplayLayout.RowSelectorStyleDefault.Padding.Left=Unit.Pixel (0);
			uwg.DisplayLayout.JavaScriptFileName = "ks_scripts/ig/ig_WebGrid.js";
			uwg.DisplayLayout.JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js";
			// This replaces the 200-pixel default set above, so columns start at 100 pixels.
			uwg.DisplayLayout.ColWidthDefault=Unit.Parse("100");
			uwg.DisplayLayout.TableLayout=TableLayout.Auto;
			uwg.DisplayLayout.AllowColSizingDefault=AllowSizing.Free;
			uwg.DisplayLayout.SelectedRowStyleDefault.Font.Bold=true;

			uwg.DisplayLayout.ClientSideEvents.AfterXmlHttpResponseProcessed="DocList_AfterXmlHttpResponseProcessed";
			uwg.DisplayLayout.ClientSideEvents.XmlHTTPResponseHandler="Grid_XmlHTTPResponseHandler";

			FontUnit serfont = FontUnit.Point (8);
			uwg.Font.Size = serfont;
			uwg.Font.Name = "Verdana";

			uwg.DisplayLayout.FrameStyle.Font.Size = serfont;
			uwg.DisplayLayout.FrameStyle.Font.Name = "Verdana";

			uwg.DisplayLayout.HeaderStyleDefault.Font.Size = serfont;
			uwg.DisplayLayout.HeaderStyleDefault.Font.Name = "Verdana";

			uwg.DisplayLayout.RowStyleDefault.Font.Size = serfont;
			uwg.DisplayLayout.RowStyleDefault.Font.Name = "Verdana";


			// Bound data must contain columns keyed "link" and "checked", plus the three period
			// columns when code is "PERIOD". The period columns are only hidden, because
			// UpdateSelection still reads their cells.
			if (dt.Rows.Count != 0)
			{
				uwg.DataSource = dt;
				uwg.DataBind();

				uwg.Columns.FromKey("link").Hidden=true;
				// "checked" is the only column opened for editing, and a cell value of "1" marks
				// its row for UpdateSelection.
				uwg.Columns.FromKey("checked").Type=ColumnType.CheckBox;
				uwg.Columns.FromKey("checked").AllowUpdate=AllowUpdate.Yes;
				uwg.Columns.FromKey("checked").Width=Unit.Pixel (50);
				uwg.Columns.FromKey("checked").HeaderText="";
				uwg.Columns.FromKey("checked").CellStyle.HorizontalAlign=HorizontalAlign.Center;

				if (code == "PERIOD")
				{
					uwg.Columns.FromKey("period_type").Hidden=true;
					uwg.Columns.FromKey("period_number").Hidden=true;
					uwg.Columns.FromKey("period_date").Hidden=true;
				}
			}
			else
			{
				// With no candidate values, the grid gets one text column and one row showing a
				// message. OK is disabled on the server and in its client handler.
				uwg.Columns.Add("text");
				uwg.Rows.Add("asd");
				uwg.Rows[0].Cells.FromKey("text").Value="Для данного признака фильтр недоступен";
				btOk.Enabled=false;
				btOk.Attributes["onclick"]="return false;";
			}
		}

		/// <summary>
		/// Each added row follows the Filters column order: code, type, null, name, added code,
		/// period type, period number, period date. For "PERIOD", the period values come from
		/// hidden cells and the added code is empty. For other codes, the period values are "0",
		/// "0" and "", and the added code comes from the "code" cell.
		/// </summary>
		public string UpdateSelection(string code, string type, string filters)
		{
			DynSelection dc = WSCache.Get("DynamicSelection") as DynSelection;
			
			// Удаление данных из постоянного фильтра
			for(int i=dc.Filters.Rows.Count-1; i>=0; i--)
			{
				// Walking backwards keeps indices valid when Delete removes a row that was added
				// since the last AcceptChanges.
				DataRow drTemp = (DataRow)dc.Filters.Rows[i];
				if((string)drTemp["code_ap"] == code) {
					drTemp.Delete();
				}
			}
			// AcceptChanges drops the rows marked deleted, so only other codes' filters remain
			// before the new rows are added.
			dc.Filters.AcceptChanges();
			

			// Заполнение постоянного фильтра
			foreach(UltraGridRow obRow in uwg.Rows)
			{
				// Only rows whose check-box value reads "1" are stored; any other value is
				// skipped.
				if (obRow.Cells.FromKey("checked").Value.ToString() == "1")
				{
					string repname = obRow.Cells.FromKey("name").Value.ToString();
					string period_type=code == "PERIOD" ? obRow.Cells.FromKey("period_type").Value.ToString() : "0";
					string period_number=code == "PERIOD" ? obRow.Cells.FromKey("period_number").Value.ToString() : "0";
					string period_date=code == "PERIOD" ? obRow.Cells.FromKey("period_date").Value.ToString() : "";
					string code_add=code != "PERIOD" ? obRow.Cells.FromKey("code").Value.ToString() : "";
                    dc.Filters.Rows.Add(new object[] { code, type, null, repname, code_add, period_type, period_number, period_date });
				}
			}
			WSCache.Set(dc, "DynamicSelection");

            return "OK";
		}

    	protected void btOk_Click(object sender, Infragistics.WebUI.WebDataInput.ButtonEventArgs e)
        {
            string code = hifi.Value.Split('|')[0];
            string type = hifi.Value.Split('|')[1];
            UpdateSelection(code, type, "");
        }
    }
}
