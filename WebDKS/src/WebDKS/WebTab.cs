/*
 * Builds the server-side markup for one tab of a document page and keeps that tab's settings.
 * Create adds an absolutely positioned hidden panel and a clickable header label to a container,
 * then fills the panel according to the tab type. After all tabs are created, SetActiveTab writes
 * hidden fields, reveals one panel and records its index, finding controls by the "panel_N" and
 * "header_N" IDs that Create gave them. GridSettings and FilterValue cache text read lazily from
 * per-user temp files and write it back on set. ControlsCollection loads field metadata once
 * through a stored procedure and builds templates for the fields present in a value table.
 */
using System;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using Allabex.DKS;
using WebDKS.Common;

namespace WebDKS
{
	[Serializable()]
	public class WebTab
	{
		public enum TYPE
		{
			CONTROLS,
			GRID,
			TREE, HTML
		}

		public TYPE type;
		public string codeDocument;
		public string linkSFDocument;

		public string fileName;
		public string fileNameNastr;
		public string fileName_f; // Создается для filter.xml, т.к. КПДСУ редактирует этот файл без использования WebDKS и блокировки

		public string name;
		public string alias; // псевдоним
		public string link;
		public string rn;
		public string orgLink;
		public string dap;
		public string oldIndex;
		public int number;
		public int index;
		public int tip;
		public bool isBlocked;

		public bool IsTableOfFormTables; // true - если открыта "Таблица таблиц"

		public bool IsCanEdit;


		string m_filterValue = null;
		bool m_filterON = false;
		string m_gridSettings = null;

		public bool ExtGridEnabled { get { return true; } }

		public ControlsCollection ctrlCollection;
		public DocumentList documentList;
		public ExtGridSettings ExtGridSettings;

		public WebTab()
		{
		}

		/// <summary>
		/// SetActiveTab depends on the IDs set here, so Create must run for every tab first.
		/// </summary>
		public void Create(Control container)
		{
			Panel panel = new Panel();

			panel.ID = String.Format("panel_{0}", index);
			panel.Style.Add(HtmlTextWriterStyle.Position, "ABSOLUTE");
			panel.Style.Add(HtmlTextWriterStyle.Left, "10px");
			panel.Style.Add(HtmlTextWriterStyle.Top, "70px");
			panel.Style.Add(HtmlTextWriterStyle.Width, "100%");
			panel.Style.Add(HtmlTextWriterStyle.Height, "95%");
			panel.Style.Add(HtmlTextWriterStyle.BackgroundColor, "#EEEEEE");
			panel.Style.Add(HtmlTextWriterStyle.BorderStyle, "SOLID");
			panel.Style.Add(HtmlTextWriterStyle.BorderColor, "#000000");
			panel.Style.Add(HtmlTextWriterStyle.BorderWidth, "1px");
			panel.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
			panel.Style.Add(HtmlTextWriterStyle.Padding, "10px 10px 10px 10px");

			Label label = new Label();

			label.ID = String.Format("header_{0}", index);
			panel.Style.Add(HtmlTextWriterStyle.Position, "ABSOLUTE");
			label.Style.Add(HtmlTextWriterStyle.Position, "ABSOLUTE");
			// Headers sit side by side by number, 150px apart: number 1 is at 10px and number 3 at
			// 10 + 150 * 2 = 310px.
			label.Style.Add(HtmlTextWriterStyle.Left, (10 + 150 * (number - 1)).ToString() + "px");
			label.Style.Add(HtmlTextWriterStyle.Top, "50px");
			label.Style.Add(HtmlTextWriterStyle.Width, "150px");
			label.Style.Add(HtmlTextWriterStyle.Height, "21px");
			label.Style.Add(HtmlTextWriterStyle.BackgroundColor, "#BBBBBB");
			label.Style.Add(HtmlTextWriterStyle.Cursor, "pointer");
			label.Style.Add(HtmlTextWriterStyle.TextAlign, "center");
			label.Style.Add(HtmlTextWriterStyle.FontFamily, "verdana");
			label.Style.Add(HtmlTextWriterStyle.FontSize, "8pt");
			label.Style["BORDER-BOTTOM"] = "black 1px solid";
			label.Style["BORDER-TOP"] = "black 1px solid";
			label.Style["BORDER-LEFT"] = "black 1px solid";
			label.Style["BORDER-RIGHT"] = "black 1px solid";
			label.Attributes["onclick"] = "ActivateTab(); return false;";
			label.Text = EllipsisTabName;
			label.Visible = true;

			// HTML tabs match no case, so their panel is added empty.
			switch (type)
			{
				case TYPE.CONTROLS: WebTabControls.DrawAndFill(this, panel, out ctrlCollection); break;
				case TYPE.GRID:
					// The document list is assigned before WebGridTab.Draw runs, and Draw receives
					// this tab.
					documentList = new DocumentList(codeDocument, link, linkSFDocument);
							WebGridTab.Draw(this, panel);
					break;
				case TYPE.TREE: WebTabTree.Create(this, panel); break;
			}

			container.Controls.Add(panel);
			container.Controls.Add(label);
		}

		/// <summary>
		/// Expects a non-empty list of tabs whose panels and headers are already on the page.
		/// </summary>
		public static void SetActiveTab(ArrayList tabs, System.Web.UI.Control page)
		{
			foreach(WebTab tab in tabs)
			{
				// IsBlocked is "1" only for tabs named "rep_head" or "rep_atr" (any case) in
				// table-of-tables mode, otherwise "0".
				string valueToInput = "0";
				if(tab.IsTableOfFormTables)
				{
					if(tab.name.ToLower() == "rep_head" || tab.name.ToLower() == "rep_atr")
					{
						valueToInput = "1";
					}
				}
				Utils.CreateHiddenField("IsBlocked_" + tab.index.ToString(), valueToInput, page.Controls);
			}


			// Index 0 is the default; in table-of-tables mode it becomes 1, or the index after a
			// tab whose alias is "rep_atr" when there is more than one tab. If that tab has index
			// 2, tab 3 is shown, and if several match, the last one wins.
			int currentIndex = 0;
			
			if (((WebTab)tabs[0]).IsTableOfFormTables)
			{
				currentIndex = 1;
				bool haveAttributesNote = false;
				int ATR_INDEX = 0;
				foreach(WebTab tab in tabs)
				{
					if(tab.alias.ToLower()=="rep_atr"){haveAttributesNote = true; ATR_INDEX = tab.index;}
				}
				if(tabs.Count > 1)
				{
					if(haveAttributesNote)
					{
						currentIndex = ATR_INDEX + 1;
					}
				}
				
			}

			// currentIndex must match a created panel and header, because the cast result is used
			// directly.
			WebControl panel = (WebControl)page.FindControl(String.Format("panel_{0}", currentIndex));
			panel.Style.Add(HtmlTextWriterStyle.Visibility, "visible");
			WebControl label = (WebControl)page.FindControl(String.Format("header_{0}", currentIndex));
			label.Style.Add(HtmlTextWriterStyle.BackgroundColor, "#EEEEEE");
			label.Style["BORDER-BOTTOM"] = "#EEEEEE 1px solid";
			Utils.CreateHiddenField("CurrentTab", currentIndex.ToString(), page.Controls);
		}

		/// <summary>
		/// Builds a list with a trailing comma: indexes 0, 1, 2 give "0,1,2,", and an empty list
		/// gives "".
		/// </summary>
		public static string TabIDXs(ArrayList tabs)
		{
			string idxs = "";
			foreach (WebTab tab in tabs)
			{
				idxs += String.Format("{0},", tab.index);
			}
			return idxs;
		}

		/// <summary>
		/// Same format as TabIDXs, but only GRID tabs are included.
		/// </summary>
		public static string GridTabIDXs(ArrayList tabs)
		{
			string idxs = "";
			foreach (WebTab tab in tabs)
			{
				if (tab.type == TYPE.GRID)
				{
					idxs += String.Format("{0},", tab.index);
				}
			}
			return idxs;
		}

		/// <summary>
		/// Trims name in place, then cuts at the last space within the first 17 characters. For
		/// example, "Quarterly revenue summary" has a space at position 9 in "Quarterly revenue",
		/// giving "Quarterly...". With no space there, the whole name gets "..." appended.
		/// </summary>
		private string EllipsisTabName
		{
			get
			{
				name = name.Trim();
				if (name.Length <= 17)
				{
					return name;
				}
				int lastSpaceIndex = name.Substring(0, 17).LastIndexOf(' ');
				if (lastSpaceIndex != -1)
				{
					return name.Substring(0, lastSpaceIndex) + "...";
				}
				return name + "...";
			}
		}

		/// <summary>
		/// The first get reads {TempFolder}/LAYOUTS/EDITREPORT/{fileNameNastr} and caches it. The
		/// setter updates the cache and saves that same file.
		/// </summary>
		public string GridSettings
		{
			get
			{
				if (m_gridSettings == null)
				{
					m_gridSettings = DocumentFiles.GetTextFromFile(String.Format("{0}/LAYOUTS/EDITREPORT/{1}", UserID.TempFolder, fileNameNastr));
				}
				return m_gridSettings;
			}
			set
			{
				m_gridSettings = value;
				DocumentFiles.SaveTextToFile(fileNameNastr, String.Format("{0}/LAYOUTS/EDITREPORT", UserID.TempFolder), value);
			}
		}

		public string FilterValue
		{
			get
			{
				// A '-' in linkSFDocument forces an empty filter, so the file is never read for
				// such documents.
				m_filterValue = linkSFDocument.IndexOf("-") != -1 ? "" : m_filterValue;

				if (m_filterValue == null)
				{
					m_filterValue = DocumentFiles.GetTextFromFile(String.Format("{0}/FILTERS/EDITREPORT/{1}", UserID.TempFolder, fileNameNastr));
				}
				return m_filterValue;
			}
			set
			{
				m_filterValue = value;
				DocumentFiles.SaveTextToFile(fileNameNastr, String.Format("{0}/FILTERS/EDITREPORT", UserID.TempFolder), value);
			}
		}

		/// <summary>
		/// True when any ';'-separated entry splits on '#' into exactly two parts with a non-empty
		/// second part. For example, "A#;B#5" is on because of "B#5", while "A#1#2" has three parts
		/// and is ignored.
		/// </summary>
		public bool isFilterON
		{
			get
			{
				m_filterON = false;
				string[] filterVars = FilterValue.Split(';');
				foreach (string var in filterVars)
				{
					if (var.Split('#').Length == 2)
					{
						if (!Utils.IsStringEmpty(var.Split('#')[1]))
						{
							m_filterON = true;
							break;
						}
					}
				}
				return m_filterON;
			}
		}
	}

	[Serializable()]
	public class ControlsCollection
	{
		string		documentCode;
		DataTable	dtControls;
		public 	DataTable	m_dtValues;

		public	ArrayList	ControlTemplatesList;

		/// <summary>
		/// A numeric nCode is replaced by the Code from the cached "Properties_" entry.
		/// documentCode must be set before DtControls is read, because the query uses it. Only rows
		/// whose FIELD_DATA names a column of dtValues get a template.
		/// </summary>
		public ControlsCollection(string nCode, DataTable dtValues)
		{
			m_dtValues			= dtValues;
			ControlTemplatesList	= new ArrayList();

			ObjectProperties properties = WSCache.Get("Properties_" + nCode) as ObjectProperties;

			documentCode = Utils.IsNumber(nCode) ? properties.Code : nCode;

			foreach (DataRow row in DtControls.Rows)
			{
				if (dtValues.Columns.Contains(row["FIELD_DATA"].ToString()))
				{
					ControlTemplatesList.Add(new ControlTemplate(row, dtValues));
				}
			}
		}

		/// <summary>
		/// Runs the procedure once and caches the first table. Quotes in the code are doubled so
		/// that it stays inside its SQL literal. The where clause keeps rows with VISIBLE bit 2 or
		/// bit 32 set. A null dataset or one with no tables throws.
		/// </summary>
		DataTable DtControls
		{
			get
			{
				if (dtControls == null)
				{
					string list = "ATTRIBUTES,ASPTYPE,LABEL_ATTRIBUTES,TITLE,DICTIONARY,DICTIONARY_FIELDS_LIST,FIELD_ALIAS,FIELD_KEY," +
						"FIELD_DATA,VISIBLE, FIELD_TYPE, GRAF_NUMBER, AUTO_FILL_CONTEXT, AUTO_FILL_VALUE, ENABLE_CONTROL_LIST, DICTIONARY_ADD_PARAMETERS";
					string where = "VISIBLE & 2 > 0 OR VISIBLE & 32 > 0";

					string pattern = "exec WEB_GET_DOC_FIELD_COLUMNS @obj_code = '{0}', @prop_list = '{1}', @cClass = '{2}', @cWhere = '{3}'";

					string safeCode = documentCode == null ? null : documentCode.Replace("'", "''");

					string h = string.Format(pattern, safeCode, list, "", where);

					DataSet ds = SQLCommon.ExecuteDataSet(h);

					if (ds == null)
					{
						throw new Exception("Ошибка при получении списка контролов");
					}

					if (ds.Tables.Count == 0)
					{
						throw new Exception("Ошибка при получении списка контролов");
					}

					dtControls = ds.Tables[0];
				}
				return dtControls;
			}
		}

		/// <summary>
		/// Returns the first template whose _objCode matches according to Utils.IsStringsEqual.
		/// When none matches, it logs the error and throws.
		/// </summary>
		public ControlTemplate GetContol(string objCode)
		{
			foreach(ControlTemplate ct in ControlTemplatesList)
			{
				if (Utils.IsStringsEqual(ct._objCode, objCode))
				{
					return ct;
				}
			}
			string error = string.Format("Не обнаружен контрол в коллекции [{0}]", objCode);
			Logger.ERROR(error);
			throw new Exception(error);
		}
	}
}
