/*
 * Shows a clickable region map with a companion grid of regions. Page_Load reads the map's
 * settings from user object properties, fills the grid from the dictionary query, and reads a
 * server-side copy of the map image into MapPixels, one packed RGB integer per pixel. The region
 * colors, close codes, pixel array, image size and settings are put in WSCache. The AjaxPro
 * methods GetRaionName and ClickMouseButton read them on later requests to turn a hovered or
 * clicked pixel into region info or a link. A region is found by matching a pixel's packed color
 * to the color column of the dictionary rows.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Infragistics.WebUI.UltraWebGrid;
using AjaxPro;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;


namespace WebDKS
{
    /// <summary>
    /// Текущий класс окна "Карта"
    /// </summary>
    public partial class Maps : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
		/// <summary>
		/// Карта на сервере в виде двумерного массива
		/// </summary>
		public int[,] MapPixels = new int[1000, 1000];

		private ObjectProperties MapProperties;
		private string primaryPath, FolderServer;

		/// <summary>
		/// These values are read in Page_Load from the map object's properties. FieldColor and
		/// CloseCode name columns of the dictionary query result.
		/// </summary>
		private string MapDictionaryLink, FieldColor, MapInfoProc, LinkObjCode, MapClientPath, MapServerPath, MapTitle, CloseCode;

		protected System.Web.UI.WebControls.Label lbDate;
		protected System.Web.UI.WebControls.ImageButton btSet;
		protected System.Web.UI.WebControls.ImageButton btHome;
		protected System.Web.UI.WebControls.Label lbDocumentName;
		protected System.Web.UI.WebControls.Image Map;
		protected Infragistics.WebUI.UltraWebGrid.UltraWebGrid UWG;
		protected System.Web.UI.WebControls.HyperLink HyperLink1;
		protected System.Web.UI.WebControls.HyperLink HyperLink2;
		protected System.Web.UI.WebControls.Label KoordXY;
		protected System.Web.UI.WebControls.Button ReportSettings;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		/// <summary>
		/// View state is kept in the session under "MapsState" instead of being sent to the
		/// browser, and SavePageStateToPersistenceMedium writes the same key.
		/// </summary>
		protected override object LoadPageStateFromPersistenceMedium()
		{
			object obj1 = Session["MapsState"];
			return obj1;
		}

		protected override void SavePageStateToPersistenceMedium(object viewState)
		{
			this.Session.Add("MapsState", viewState);
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
			//Настойка page-а на отказ от сохранения в кэше.
			this.Page.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);

			//Ставим инициализацию AjaxPro.
			Utility.RegisterTypeForAjax(typeof(Maps));

			//Ставим задание проваливания по клику на карте.
			this.Map.Attributes["onclick"] = "MapsClick();return false;";
			this.Map.Attributes["onmousemove"] = "MapsMouseMove();return false;";

			//Считываем переменные запроса c клиента, QueryString.
			string redirectServerName = Request.ServerVariables["SERVER_NAME"];
			string redirectServerPort = Request.ServerVariables["SERVER_PORT"];
			string urlPath = Request.ServerVariables["URL"];

			urlPath = urlPath.TrimStart(new char[] { '/' });
			string[] stringParts = urlPath.Split(new char[] { '/' });
			string redirectVirDir = Request.ApplicationPath.Trim('/');

			// Base URL used for the grid links and the client map image.
			primaryPath = string.Format(@"http:\\{0}:{1}\{2}", redirectServerName, redirectServerPort, redirectVirDir);

            FolderServer = System.Web.HttpContext.Current.Server.MapPath("");

			string linkMapProperties = this.Request.QueryString["link"];
			// The link query parameter picks the map object whose properties drive the rest of the
			// page.
			MapProperties = ObjectProperties.GetObjectPropertyByObjectLinkCode(linkMapProperties);
			MapDictionaryLink = SQLCommon.GetUserObjectPropertyValue(MapProperties.Code, "DICTIONARY");
			FieldColor = SQLCommon.GetUserObjectPropertyValue(MapProperties.Code, "FIELD_COLOR");
			MapInfoProc = SQLCommon.GetUserObjectPropertyValue(MapProperties.Code, "GET_MAP_INFO");
			LinkObjCode = SQLCommon.GetUserObjectPropertyValue(MapProperties.Code, "LINKED_OBJECT_CODE");
			MapClientPath = SQLCommon.GetUserObjectPropertyValue(MapProperties.Code, "MAP_CLIENT");
			MapServerPath = SQLCommon.GetUserObjectPropertyValue(MapProperties.Code, "MAP_SERVER");
			MapTitle = SQLCommon.GetUserObjectPropertyValue(MapProperties.Code, "TITLE");
			CloseCode = SQLCommon.GetUserObjectPropertyValue(MapProperties.Code, "CLOSE_CODE");

			// Must be cached before CreateGridWithTargetURL binds the grid, because
			// UWG_InitializeRow reads it for every row.
			WSCache.Set(LinkObjCode, "LinkObjCode");
			CreateGridWithTargetURL();
			FillPixelsColor();

			//Сохранить массив в WSCache
			WSCache.Set(this.MapProperties, "MapProperties");
			WSCache.Set(this.MapInfoProc, "MapInfoProc");
			WSCache.Set(this.FieldColor, "FieldColor");
			// MapPixels is cached as a whole so the Ajax methods can look up pixels without
			// reloading the bitmap.
			WSCache.Set(this.MapPixels, "Map");

            DateTime dt = DateTime.Now;
            System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("ru-RU");
			this.lbDocumentName.Text = MapTitle;
			this.lbDate.Text = dt.ToString("dddd, dd MMMM yyyy", ci);

			string strViewPeriod_Bgn, strViewPeriod_End;
            // The bracketed view period is appended only when Utils.GetViewPeriod reports one.
            if (Utils.GetViewPeriod(out strViewPeriod_Bgn, out strViewPeriod_End)) lbDate.Text += " [" + strViewPeriod_Bgn + " - " + strViewPeriod_End + "]";

			this.btSet.ImageUrl = @"ks_images\tools.png";
			this.btHome.ImageUrl = @"ks_images\lock.png";

			this.btHome.Attributes["onclick"] = "Login(); return false;";
			this.btSet.Attributes["onclick"] = "MakeSettings();return false;";
		}

		/// <summary>
		/// Fills the grid from the SQL stored in the dictionary object's SELECT_RECORDS_METHOD_SQL
		/// property. It also builds three parallel arrays indexed by row: region name, color and
		/// close code.
		/// </summary>
		private void CreateGridWithTargetURL()
		{
			//Создаем грид с Target URL.
			ObjectProperties MapDictionaryPropertie = ObjectProperties.GetObjectPropertyByObjectLinkCode(MapDictionaryLink);
			String SelectSQL = SQLCommon.GetUserObjectPropertyValue(MapDictionaryPropertie.Code, "SELECT_RECORDS_METHOD_SQL").ToString();
            DataTable dtSelect = SQLCommon.ExecuteDataSet(SelectSQL).Tables[0];

			//Поля в гриде.
			DataTable dtGridFields = new DataTable();
			// The arrays hold at least one slot more than the row count, and at least 100 slots,
			// so the last slot is never filled from a row. The lookups in GetRaionName and
			// ClickMouseButton stop at that slot and treat reaching it as "no region".
			string[] NameRaion = new string[Math.Max(100, dtSelect.Rows.Count + 1)];
			int[] ColorRaion = new int[NameRaion.Length];
			int[] CloseCodes = new int[NameRaion.Length];
			int Number_Records = dtSelect.Rows.Count;
			// Columns are found by name; NAME_ORG supplies the region names shown in the grid.
			int num_url = dtSelect.Columns.IndexOf("NAME_ORG");
			int num_color = dtSelect.Columns.IndexOf(FieldColor);
			int num_link = dtSelect.Columns.IndexOf(CloseCode);
			dtGridFields.Columns.Add("URL", typeof(string));
			dtGridFields.Columns.Add("NameRaion", typeof(string));
			dtGridFields.Columns.Add("ColorRaion", typeof(string));
			dtGridFields.Columns.Add("LINK", typeof(string));

			for (int i = 0; i < Number_Records; i++)
			{
				ColorRaion[i] = Convert.ToInt32(dtSelect.Rows[i].ItemArray.GetValue(num_color));
				NameRaion[i] = dtSelect.Rows[i].ItemArray.GetValue(num_url).ToString();
				CloseCodes[i] = Convert.ToInt32(dtSelect.Rows[i].ItemArray.GetValue(num_link));
				// Each grid row carries a ProcessDocumentList.aspx link built from the linked
				// object code and the row's close code, plus hidden color and link columns.
				dtGridFields.Rows.Add(new object[] { primaryPath + "/ProcessDocumentList.aspx?link=" + LinkObjCode + "&nodeLink=" + CloseCodes[i], NameRaion[i], ColorRaion[i], CloseCodes[i] });
			}

			//Привязывается грид.
            this.UWG.DataSource = dtGridFields;
			this.UWG.DataBind();

			//Меняем размеры грида.
			this.UWG.DisplayLayout.RowHeightDefault = 15;
			this.UWG.DisplayLayout.ColWidthDefault = 200;
			// The height fits all rows without scrolling: 10 rows give 15 * 10 + 2 = 152 pixels.
			this.UWG.Height = (int)this.UWG.DisplayLayout.RowHeightDefault.Value * Number_Records + 2;

			//Прячем не нужные столбцы.
			this.UWG.Columns.FromKey("URL").Hidden = true;
			this.UWG.Columns.FromKey("ColorRaion").Hidden = true;
			this.UWG.Columns.FromKey("LINK").Hidden = true;

			//Размеры шрифтов и сам шрифт.
			FontUnit SizeFont = FontUnit.Point(8);
			string TypeFont = "Verdana";
			this.UWG.Font.Size = SizeFont;
			this.UWG.Font.Name = TypeFont;
			this.UWG.DisplayLayout.FrameStyle.Font.Size = SizeFont;
			this.UWG.DisplayLayout.FrameStyle.Font.Name = TypeFont;
			this.UWG.DisplayLayout.HeaderStyleDefault.Font.Size = SizeFont;
			this.UWG.DisplayLayout.HeaderStyleDefault.Font.Name = TypeFont;
			this.UWG.DisplayLayout.RowStyleDefault.Font.Size = SizeFont;
			this.UWG.DisplayLayout.RowStyleDefault.Font.Name = TypeFont;

			//Сотировка в ссылках-цвета и заполнении строк, связанных со ячейками.
			WSCache.Set(CloseCodes, "Links");
			WSCache.Set(ColorRaion, "ColorRaion");
			WSCache.Set(NameRaion, "NameRaion");
		}

		/// <summary>
		/// Points the client image at the map and reads the server copy into MapPixels. Client
		/// click coordinates index these server pixels, so both must show the same picture. The
		/// bitmap must be no larger than 1000 by 1000 pixels to fit the array.
		/// </summary>
		private void FillPixelsColor()
		{
			//Читаем карту.
			this.Map.ImageUrl = primaryPath + MapClientPath;

            //Создаем битмап на сервере.
			Bitmap bmp = (Bitmap)Bitmap.FromFile(FolderServer + MapServerPath);

			//Задаем размеры точек в массиве и клиентской карты.
			int width = bmp.Size.Width;
			int height = bmp.Size.Height;
			// Stored so GetRaionName can reject coordinates outside the image.
			WSCache.Set((object)width, "sizeX");
			WSCache.Set((object)height, "sizeY");
			this.Map.Width = width;
			this.Map.Height = height;

			//Пробегаем по всем пикселям этого битмапа и заполняем ими массив пикселей.
			Color c;
			for (int i = 0; i < width; i++)
			{
				for (int j = 0; j < height; j++)
				{
					c = bmp.GetPixel(i, j);
					// Packs the color into one integer with red highest: R=1, G=2, B=3 gives 65536
					// + 512 + 3 = 66051. Values in the dictionary's color column must use the same
					// packing to match.
					MapPixels[i, j] = c.R * 65536 + c.G * 256 + c.B;
				}
			}
		}

        /// <summary>
        /// Метод по выводу названия и информации о районе. Вызывается для текущей точки.
        /// </summary>
		[AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
		public string GetRaionName(int X, int Y)
		{
			// Everything here comes from WSCache, so Page_Load must have run first in the same
			// cache scope.
			int[,] Map = WSCache.Get("Map") as int[,];
            int[] ColorRaion = WSCache.Get("ColorRaion") as int[];
            int sizeX = (int)WSCache.Get("sizeX");
            int sizeY = (int)WSCache.Get("sizeY");

			//Точка находится за пределами карты по Х.
			if (X >= sizeX) return null;

			//Точка находится за пределами карты по Y.
			if (Y >= sizeY) return null;

			// Linear search for the pixel's color; without a match, IdxRaion stops at the last
			// index.
			int CurColor = Map[X, Y];
			int IdxRaion = 0;
			while (IdxRaion < ColorRaion.Length - 1 && ColorRaion[IdxRaion] != CurColor) IdxRaion++;

            // With the minimal array length of 100, an unmatched color ends at index 99, which
            // this check rejects. Two fixed color values are also excluded and yield null.
            if ((IdxRaion < 99) && (CurColor != 16645886) && (CurColor != 16777215))
            {
                //Запрос информации о районе.
                int GetTime = DateTime.Now.Hour * 3600 + DateTime.Now.Minute * 60 + DateTime.Now.Second;

                //Сбрасываем информацию о районе, если она протухла.
                if (WSCache.Get("TimeIn" + CurColor.ToString()) == null)
                {
                    // Seeds the timestamp with 0 so the cast below never unboxes null, and a first
                    // request always counts as stale.
                    WSCache.Set(0, "TimeIn" + CurColor.ToString());
                }


                // Info is fetched again when it is missing or older than 120 seconds, measured in
                // seconds since midnight. For example, info cached at 36000 and requested at 36150
                // is 150 seconds old, so the procedure runs again.
                if (WSCache.Get("RaionInfo" + CurColor.ToString()) == null || ((GetTime - (int)WSCache.Get("TimeIn" + CurColor.ToString())) > 120))
                {
                    DataSet dsMapInfo = new DataSet();
                    string queryMapInfo = WSCache.Get("MapInfoProc") as string;
                    // The procedure named by the GET_MAP_INFO property is called with the packed
                    // color as @varKSiColor.
                    string queryMapInfoStr = "exec " + queryMapInfo + " @varKSiColor = " + CurColor.ToString();
                    DataTable dtTemp = SQLCommon.ExecuteDataTable(queryMapInfoStr);
                    int recordCount = dtTemp.Rows.Count;

                    //Заполняем инфорамацию о районе.
                    string infoRaion = "";
                    for (int i = 0; i < recordCount; i++)
                    {
                        // Joins the first column of each row, trimmed, with a '|' after each: rows
                        // "A" and "B" give "A|B|". An empty result is cached as the empty string,
                        // which is not null, so it is reused until it expires.
                        infoRaion += dtTemp.Rows[i].ItemArray.GetValue(0).ToString().Trim() + "|";
                    }

                    WSCache.Set(infoRaion, ("RaionInfo" + CurColor.ToString()));
                    WSCache.Set(GetTime, ("TimeIn" + CurColor.ToString()));
                    return infoRaion;
                }
                else
                {
                    string RaionInfo = WSCache.Get("RaionInfo" + CurColor.ToString()) as string;
                    return RaionInfo;
                }
            }

			return null;
		}

		/// <summary>
		/// Метод по клику на карту. Вызываается для текущей точки.
		/// </summary>
		[AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
		public string ClickMouseButton(int X, int Y)
		{
			string linkObjCode = WSCache.Get("LinkObjCode") as string;
			int[] Links = WSCache.Get("Links") as int[];
			int[] ColorRaion = WSCache.Get("ColorRaion") as int[];
			int[,] Map = WSCache.Get("Map") as int[,];

			//Клик по текущей точке карты. Читаем цвет точки.
			int CurColor = Map[X, Y];

			// Links and ColorRaion have the same length, so a search that stops before the last
			// index has found a matching region.
			int CountLinks = Links.Length;
			int Raion = 0;
			while (Raion < CountLinks - 1 && ColorRaion[Raion] != CurColor) Raion++;
			if (Raion < CountLinks - 1) //Если цвет попал в какую-либо область.
			{
				// The target link comes from the navigator entry of the REPORT_SVOD object, not
				// from LinkObjCode; the region's close code is passed as nodeLink.
				string UrlLink = SQLCommon.ExecuteScalar("select link from s_navigator where object=(select dbo.obj_id('REPORT_SVOD'))");
				return ("ProcessDocumentList.aspx?link=" + UrlLink + "&nodeLink=" + Links[Raion].ToString());
			}
			// Clicks outside every region return null.
			return null;
		}

		#region Web Form Designer generated code
		/// <summary>
		/// Hooks the grid row handler during initialization, which runs before Page_Load binds the
		/// grid, so every bound row gets its target URL.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.UWG.InitializeRow += new Infragistics.WebUI.UltraWebGrid.InitializeRowEventHandler(this.UWG_InitializeRow);
		}
		#endregion

		/// <summary>
		/// Turns each region name cell into a client CellClick call with the row's close code and
		/// the cached linked object code.
		/// </summary>
		private void UWG_InitializeRow(object sender, Infragistics.WebUI.UltraWebGrid.RowEventArgs e)
		{
			string linkObjCode = WSCache.Get("LinkObjCode") as string;
			e.Row.Cells.FromKey("NameRaion").TargetURL = "javascript: CellClick('" + e.Row.Cells.FromKey("LINK").Value.ToString() + "', '" + linkObjCode + "')";
		}
    }
}
