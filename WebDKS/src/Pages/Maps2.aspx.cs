/*
 * Serves a map page and the AjaxPro methods its browser script calls. On the first GET, Page_Load
 * picks a map description file, reads it into the hidden field hfMapDesc and registers the other
 * hidden fields the script reads. The ajax methods then return lists of forms, map series built
 * from the RT_REPORT_ANALITICS pivot, and saved settings. Saved settings are .mst files in a SAVES
 * folder under UserID.TempFolder, and GetFileNum mirrors them into the armReportsFromCP table
 * after each list, save or delete. GetFormsList and GetAnalyticsData results are cached through
 * WSCache, keyed by their arguments, unless forceRecalc is set.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using AjaxPro;
using Microsoft.ApplicationBlocks.Data;
using System.Text;
using System.IO;
using System.Collections.Generic;


namespace WebDKS
{
    /// <summary>
    /// Page state goes to the session instead of the page. Each ajax method runs as a separate call
    /// and only sees UserID.Current, the config and the files on disk.
    /// </summary>
    public class Maps2 : System.Web.UI.Page
    {
        /// <summary>
        /// Pairs a display name with a numeric save id, so the .mst files and the table rows can be
        /// compared.
        /// </summary>
        public class Save
        {
            public string Name;
            public int ID;
        }

        public int[,] MapPixels = new int[1000, 1000];
        /// <summary>
        /// Set in Page_Load from the link code. Its Code selects the user property FILE_NAME.
        /// </summary>
        private ObjectProperties m_mapProperties;

        /// <summary>
        /// Name of the map description file under Maps/. If it stays empty, Page_Load redirects to
        /// Maps.aspx.
        /// </summary>
        private string m_fileName;

        protected System.Web.UI.HtmlControls.HtmlForm Form1;

        /// <summary>
        /// Если true, сохранения каждого пользователя изолированы
        /// Иначе сохранение ищется среди всех пользователей
        /// </summary>
        private bool MapSavesUserIsolate
        {
            // Only the exact, case-sensitive value "true" turns isolation on. A missing key or any
            // other value gives false, and LoadSettings may then fall back to other users' saves.
            get { return string.Equals(ConfigurationManager.AppSettings["mapSavesUserIsolate"], "true"); }
        }

        /// <summary>
        /// Кешировать данные из httpHandler
        /// </summary>
        private static string CachePath
        {
            // One folder shared by GetFormsList and GetAnalyticsData. The call arguments passed to
            // WSCache tell their entries apart.
            get { return string.Format("{0}/SAVES/DATA", UserID.TempFolder); }
        }

        /// <summary>
        /// UID для доступа к методам с ajax вызовами из браузера
        /// т.е. страницы созданные через <code>RegisterTypeForAjax</code>
        /// </summary>
        private UserID UID
        {
            get
            {
                // Uses the signed-in user when there is one. Otherwise it builds a fresh UserID on
                // every access from Settings\ProjectSettings.xml, with Name and Password replaced
                // by the mcubLogin and mcubPassword app settings.
                if (UserID.Current != null)
                {
                    return UserID.Current;
                }
                var uid = Utils.DeserializeUserID(HttpContext.Current.Server.MapPath(@"Settings\ProjectSettings.xml"));
                uid.Name = System.Configuration.ConfigurationManager.AppSettings["mcubLogin"];
                uid.Password = System.Configuration.ConfigurationManager.AppSettings["mcubPassword"];
                return uid;
            }
        }


        protected override object LoadPageStateFromPersistenceMedium()
        {
            // View state is read back from one fixed session key, so every instance of this page
            // in a session shares a single slot.
            object o = Session["MapsState"];
            return o;
        }

        protected override void SavePageStateToPersistenceMedium(object viewState)
        {
            // Replaces any view state stored earlier under the same key in this session.
            Session.Add("MapsState", viewState);
        }

        protected override void OnInit(EventArgs e)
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
        }

        protected void Page_Load(object sender, System.EventArgs e)
        {
            // Postbacks skip all setup, so hidden fields, ajax registration and the file lookup
            // happen only on the first request.
            if (IsPostBack)
            {
                return;
            }

            Page.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);
            // Exposes the AjaxMethod members of this class to the page script. Those calls run
            // without Page_Load, so they cannot read fields set here.
            AjaxPro.Utility.RegisterTypeForAjax(typeof(Maps2));

            if (UserID.Current == null)
            {
                // Gives later code and the ajax methods a user, falling back to the configured
                // account when nobody is signed in.
                UserID.Current = UID;
            }

            var link = Request.QueryString["link"];
            // Добавленоть потому что иначе не работает формирование меню из xml
            link = (Utils.IsStringEmpty(link)) ? "REPORT_SVOD_MAP" : link;
            // An empty link is first replaced with REPORT_SVOD_MAP, so the lookup always gets a
            // code.
            m_mapProperties = ObjectProperties.GetObjectPropertyByObjectLinkCode(link);
            // The default file name comes from the user-level FILE_NAME property of the map
            // object.
            m_fileName = SQLCommon.GetUserObjectPropertyValue(m_mapProperties.Code, "FILE_NAME");

            var fileName = Request.QueryString["fname"];
            // The fname query value wins over the stored name and gets ".json" appended, so
            // fname=region reads Maps/region.json.
            if (!string.IsNullOrEmpty(fileName))
            {
                m_fileName = fileName + ".json";
            }

            // The chosen name is stored under the key "Maps2FileName" even when it is empty.
            WSCache.Set(m_fileName, "Maps2FileName");
            if (string.IsNullOrEmpty(m_fileName))
            {
                // Without a description file the request is handed to Maps.aspx with the same
                // link.
                Response.Redirect(string.Format("Maps.aspx?link={0}", link));
            }
            else
            {
                var hfMapDesc = "";
                /// Читаем описание регионов из файла
                try
                {
                    string path = string.Format("{0}", "Maps/" + m_fileName);
                    // The "\ajaxpro\" segment is cut out of the mapped path so the file resolves
                    // to the site's Maps folder when the mapping runs under the ajaxpro path. The
                    // reader detects the encoding from a byte order mark.
                    using (StreamReader sr = new StreamReader(HttpContext.Current.Server.MapPath(path).Replace("\\ajaxpro\\", "\\"), true))
                    {
                        string s;
                        while ((s = sr.ReadLine()) != null)
                        {
                            // Blank lines and lines starting with '#' are dropped. The rest are
                            // joined with no separator, so any line break inside the text
                            // disappears.
                            if (!string.IsNullOrEmpty(s) && !s.StartsWith("#"))
                            {
                                hfMapDesc += s;
                            }
                        }
                    }
                    // An empty result counts as a failure. The catch below only logs it, and the
                    // page still renders with an empty hfMapDesc.
                    if (string.IsNullOrEmpty(hfMapDesc)) { throw new Exception("Файл с описанием карты не найден, пуст или заблокирован: " + path); }
                }
                catch (Exception ex)
                {
                    Logger.ERROR("Ошибка чтения файла описания региона: " + ex.Message);
                }

                ClientScript.RegisterHiddenField("hfMapDesc", hfMapDesc);
                // Query values can be absent, in which case these hidden fields carry no value.
                ClientScript.RegisterHiddenField("hfSavedFileName", Request.QueryString["name"]);
                ClientScript.RegisterHiddenField("hfForceRecalc", Request.QueryString["fr"]);
                ClientScript.RegisterHiddenField("hfSelectedForms", "");
                ClientScript.RegisterHiddenField("hfSelectedOrgs", "");
                ClientScript.RegisterHiddenField("hfSelectedCol", "");
                ClientScript.RegisterHiddenField("hfSelectedKbks", "");
                ClientScript.RegisterHiddenField("hfHeader", "");
                ClientScript.RegisterHiddenField("hfSubHeader", "");
                ClientScript.RegisterHiddenField("hfLegend", "");

                // Цвета для графиков
                var htmlColorsString = "";
                foreach (var htmlColorNum in DKSConst.HTML_COLORS)
                {
                    // Each color is quoted and followed by a comma, so colors A and B become
                    // 'A','B' once the trailing comma is trimmed.
                    htmlColorsString += string.Format("'{0}',", htmlColorNum);
                }
                ClientScript.RegisterHiddenField("hfHtmlColors", htmlColorsString.TrimEnd(','));

                // Script receives "true" or "false" in lower case. A missing user agent counts as
                // false.
                ClientScript.RegisterHiddenField("iPad", ((Request.UserAgent != null) && Request.UserAgent.Contains("iPad")).ToString().ToLower());

                string debugState = System.Configuration.ConfigurationManager.AppSettings["debugState"];
                // Only a debugState of exactly "1" turns debug on.
                ClientScript.RegisterHiddenField("hfDebug", (string.Equals(debugState, "1")) ? "true" : "false");
            } // else (м_fileName not empty)
        }

        /// <summary>
        /// Получает значение из pivot-таблицы отвечающее за пересечение оссей <code>dtHeader</code> и <code>dtSidewall</code>
        /// </summary>
        /// <param name="dtHeader">Верхний заголовок</param>
        /// <param name="dtSidewall">Боковой заголовок</param>
        /// <param name="dtData">Данные</param>
        /// <param name="serie"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private static string getSerieValue(DataTable dtHeader, DataTable dtSidewall, DataTable dtData, ChartSerie serie, string name)
        {
            //строка боковика s (это тип бюджета в данном случае)
            string s = serie.Kbk.Split('|')[0];

            //столбец заг1 o (это КОСГУ)
            string o = serie.Org.Split('|')[0];

            //столбец заг2 c (это вид потока в данном случае)
            string c = serie.ColName.Split('|')[0];

            // Each of Kbk, Org and ColName is cut to its part before the first '|'. The value "0"
            // is returned whenever no row or no column matches.
            string str = "0";

            //  Получаем индекс строки
            int row = -1;
            // Every sidewall column except the first is compared, and the loops do not stop early,
            // so the last matching row wins.
            for (int i = 0; i < dtSidewall.Rows.Count; i++)
            {
                for (int j = 1; j < dtSidewall.Columns.Count; j++)
                {
                    if (Utils.IsStringsEqual(dtSidewall.Rows[i][j], s))
                    {
                        row = i;
                    }
                }
            }

            // Without a matching sidewall row there is no data row to read, so the default "0" is
            // returned.
            if (row < 0) return str;

            //в dtHeader 0 строка - тип данных(сальдо, оборот, статусы...), строка 1 -  код организации или КДБ(в нашем случае организация)
            //в name любое уникальное значение соответствующее одной из строк dtHeader, которое соотвествует сальдо,оборот..
            //c сравнивается со строкой 4 dtHeader


            for (int j = 0; j < dtHeader.Columns.Count; j++)
            {
                
                // Header row 0 must equal name, row 1 the org code and row 4 the column code. The
                // header therefore needs at least five rows. The first matching column is read
                // from the same row of dtData.
                if ((Utils.IsStringsEqual(name, dtHeader.Rows[0][j]))
                    && (Utils.IsStringsEqual(dtHeader.Rows[1][j], o))
                    && (Utils.IsStringsEqual(dtHeader.Rows[4][j], c)))
                {
                    //dtData это сам pivot
                    str = string.Format("{0}", dtData.Rows[row][j]);
                    break;
                }
            }
            return str;
        }

        /// <summary>
        /// Возвращает последний элемент пути, разделенного символом '|'
        /// </summary>
        /// <param name="colPath"></param>
        /// <returns></returns>
        private static string getLeafFromPath(string colPath)
        {
            // Returns the text after the last '|'. For example, "a|b|c" gives "c", a path without
            // '|' comes back unchanged, and "a|" gives an empty string.
            int i = colPath.Split('|').Length;
            if (i <= 1)
            {
                return colPath;
            }
            return colPath.Split('|')[i - 1];
        }

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public object GetFormsList(string startDate, string endDate, bool forceRecalc)
        {
            // A cache hit returns at once. Cache errors are only logged, and the method goes on to
            // query the database.
            if (!forceRecalc)
            {
                try
                {
                    object cachedOutput = WSCache.LoadFromCache(CachePath, startDate, endDate);
                    if (cachedOutput != null)
                    {
                        return cachedOutput;
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.ERROR("Maps2 GetFormsList cache error: " + ex.Message);
                }
            }

            try
            {
                // Missing dates give an empty list, which is not cached.
                if (string.IsNullOrEmpty(startDate) || string.IsNullOrEmpty(endDate))
                {
                    return "[]";
                }
                // Dates are parsed with the server culture and passed to the procedure as
                // yyyyMMdd.
                DateTime sd = DateTime.Parse(startDate);
                DateTime ed = DateTime.Parse(endDate);
                string str = "exec dbo.[RT_ARMRUK_FORM_LIST]  '{0}', '{1}'";

                string sqlstr = string.Format(str, sd.Date.ToString("yyyyMMdd"), ed.Date.ToString("yyyyMMdd"));


                DataSet ds = SQLCommon.ExecuteDataSet(sqlstr);
                System.Text.StringBuilder sb = new System.Text.StringBuilder("[");
                // Builds a script array of four-item arrays [name, link_form, code, period_type],
                // one per row. No rows gives "[]" because only the last comma is trimmed.
                foreach (DataRow r in ds.Tables[0].Rows)
                {
                    sb.Append("[");
                    sb.Append(ExtGridUtils.SurrondWithQuote(r["name"].ToString()));
                    sb.Append(",");
                    sb.Append(ExtGridUtils.SurrondWithQuote(r["link_form"].ToString()));
                    sb.Append(",");
                    sb.Append(ExtGridUtils.SurrondWithQuote(r["code"].ToString()));
                    sb.Append(",");
                    sb.Append(ExtGridUtils.SurrondWithQuote(r["period_type"].ToString()));
                    sb.Append(" ],");
                }
                string ret = sb.ToString().TrimEnd(',') + "]";
                // Only a successful result is cached. Errors return "ERR" below.
                WSCache.SaveToCache(ret, CachePath, startDate, endDate);
                return ret;
            }
            catch (System.Exception)
            {
                return "ERR";
            }
        }

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string GetSavePoints(string startDate, string endDate)
        {
            // Returns the link column of the view as a comma-separated list. The result is empty
            // when there are no rows, and "ERROR" when the query fails.
            string savePoints = "";
            try
            {
                string str = string.Format("select * from RT_VIEW_WEB_SAVE_POINT_BY_USER");
                DataSet ds = SQLCommon.ExecuteDataSet(str);
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DataRow r = ds.Tables[0].Rows[i];
                    savePoints += r["link"] + ",";
                }
            }
            catch (System.Exception ex)
            {
                Logger.ERROR("Maps2.GetSavePoints error: " + ex.Message);
                savePoints = "ERROR";
            }
            return savePoints.TrimEnd(',');
        }

        /// <summary>
        /// Получить данные для формирования карты
        /// AjaxMethod позволит JS коду вызвать этот метод без postback
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="orgs"></param>
        /// <param name="parameters"></param>
        /// <param name="forceRecalc"></param>
        /// <param name="formPeriod"> 
        ///     Тип периодичности
        ///             0: Определять автоматом
        ///             1: Месячная
        ///             2: Квартальная
        /// </param>
        /// <returns></returns>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public object[] GetAnalyticsData(string startDate, string endDate, string orgs, string parameters, bool forceRecalc, int formPeriod)
        {
            // When forceRecalc is false, a cached array for the same dates, orgs and parameters is
            // returned without touching the database.
            if (!forceRecalc)
            {
                try
                {
                    object cachedOutput = WSCache.LoadFromCache(CachePath, startDate, endDate, orgs, parameters) as object[];
                    if (cachedOutput != null) { return (object[])cachedOutput; }
                }
                catch (Exception ex) { Logger.ERROR("Maps2 getCache error: " + ex.Message); }
            }

            try
            {
                DateTime sd = DateTime.Parse(startDate);
                DateTime ed = DateTime.Parse(endDate);
                string str_sd = sd.ToString("yyyyMMdd");
                string str_ed = ed.ToString("yyyyMMdd");
                // Both lists are '#'-separated with an optional trailing '#'. Each parameter is
                // '@'-separated as column name, column path, kbk name and value path. Each org is
                // '^'-separated as path and display name.
                string[] parms = parameters.TrimEnd('#').Split('#');
                string[] os = orgs.TrimEnd('#').Split('#');

                StringBuilder sb = new StringBuilder("");
                // The whole batch is sent as one command text, so the temp tables created here
                // still exist when RT_REPORT_ANALITICS runs at the end.
                sb.Append(@"exec DropTempTable '#analitics_links'");
                sb.Append(@"create table #analitics_links (link_f int, link_t int, link_c int, col_type tinyint)");

                string cn = "";
                //c - это id колонки боковика (КВД = 2), corg - там лежит код параметра карты - c_org или c_suborg или c_suborg2
                foreach (string p in parms)
                {
                    string corg = p.Split('@')[1];
                    // Takes the part after '_' in the leaf of the column path. For example,
                    // "x|C_12" adds "12," to the list passed to Utils.GetKeyColumns.
                    cn += getLeafFromPath(corg).Split('_')[1] + ",";
                }
                // Each key column is a comma-separated string. Its field 0 is the column, field 2
                // the code and field 3 the visibility, and the whole string is inserted as the
                // four link values.
                List<string> keyCols = Utils.GetKeyColumns(cn);

                int period = formPeriod;
                foreach (string keyCol in keyCols)
                {
                    sb.Append(string.Format(@"insert into #analitics_links(link_f, link_t, link_c, col_type) values ({0})", keyCol));
                    string col = keyCol.Split(',')[0];

                    // With formPeriod 0 the period is taken from the first key column that
                    // resolves it. Once it is nonzero, later columns leave it alone. A periodicity
                    // of 3 is treated as 1.
                    if (period == 0)
                    {
                        period = Utils.GetPeriodic(col);
                        if (period == 3)
                        {
                            period = 1;
                        }
                    }
                }

                int m1 = sd.Month;
                int m2 = ed.Month;
                // Period 1 sets both months to 1. Period 2 turns months into quarters, so February
                // gives ceil(2/3)=1 and November gives ceil(11/3)=4. Any other period keeps the
                // calendar months.
                switch (period)
                {
                    case 1: m1 = m2 = 1; break;
                    case 2: m1 = (int)Math.Ceiling(m1 / 3.0); m2 = (int)Math.Ceiling(m2 / 3.0); break;
                }

                sb.Append(@"exec DropTempTable '#analitics_ap'");
                sb.Append(@"create table #analitics_ap(nn int identity(1,1), code varchar(50), type tinyint, row_col tinyint, orders tinyint, itog tinyint, formula tinyint, visibility tinyint)");
                // TAB takes order 1. Visible key columns follow as C{code} with orders from 2,
                // then the five fixed row items.
                sb.Append(@"insert into #analitics_ap(code, type, row_col, orders, itog, formula, visibility) values ('TAB',0,0,1,0,0,1)");
                int order = 2;
                foreach (string keyCol in keyCols)
                {
                    string visibility = keyCol.Split(',')[3];
                    string code = keyCol.Split(',')[2];
                    if (Utils.IsStringsEqual(visibility, "1")) sb.Append(string.Format("insert into #analitics_ap(code, type, row_col, orders, itog, formula, visibility) values ('C{0}',1,0,{1},0,0,1)", code, order++));
                }
                sb.Append(@"insert into #analitics_ap(code, type, row_col, orders, itog, formula, visibility) values ('PERIOD',0,1,1,0,0,1)");
                sb.Append(@"insert into #analitics_ap(code, type, row_col, orders, itog, formula, visibility) values ('DEP',0,1,2,0,0,1)");
                sb.Append(@"insert into #analitics_ap(code, type, row_col, orders, itog, formula, visibility) values ('NAME_DEP',0,1,3,0,0,1)");
                sb.Append(@"insert into #analitics_ap(code, type, row_col, orders, itog, formula, visibility) values ('ORD_COL',0,1,4,0,0,1)");
                sb.Append(@"insert into #analitics_ap(code, type, row_col, orders, itog, formula, visibility) values ('COL',0,1,5,0,0,1)");
                sb.Append(@"exec DropTempTable '#analitics_filters'");

                sb.Append(@"create table #analitics_filters(code varchar(50), [type] tinyint, [value] varchar(254))");
                foreach (string keyCol in keyCols)
                {
                    string visibility = keyCol.Split(',')[3];
                    string code = keyCol.Split(',')[2];
                    if (Utils.IsStringsEqual(visibility, "1"))
                    {
                        // Every visible key column gets one filter per parameter, using the part
                        // before '_' in the leaf of the value path. Filters therefore form columns
                        // × parameters pairs.
                        foreach (string p in parms)
                        {
                            string corg = p.Split('@')[3];
                            string colName = corg.Split('|')[corg.Split('|').Length - 1].Split('_')[0];
                            sb.Append(string.Format(@"insert into #analitics_filters(code, [type], [value]) values('C{0}',1,'{1}')", code, colName.Replace("'", "''")));
                        }
                    }
                }

                foreach (string org in os)
                {
                    // Only org entries containing "@@" become DEP filters, using the leaf of the
                    // text before their first '_'.
                    if (org.IndexOf("@@") != -1)
                    {
                        string orgName = getLeafFromPath(org.Split('_')[0]);
                        sb.Append(string.Format(@"insert into #analitics_filters(code, [type], [value]) values('DEP',0,'{0}')", orgName.Replace("'", "''")));
                    }
                }

                sb.Append(@"exec DropTempTable '#analitics_periods'");
                sb.Append(@"create table #analitics_periods(period_type tinyint, period_number tinyint, period_date varchar(254))");

                ///Hack: Wait for ID (string parameter in RT_REPORT_ANALITICS SP)
                sb.Append(@"exec DropTempTable '#selectedNAS'");
                sb.Append(@"create table #selectedNAS(str_val varchar(250), int_val int)");

                // A single placeholder row is inserted before the procedure runs.
                sb.Append(@"insert into #selectedNAS(str_val, int_val) values('0',-1)");
                // Arguments are the period, start date, start month or quarter, end date, and end
                // month or quarter. The dates are yyyyMMdd strings.
                sb.Append(string.Format(@"exec RT_REPORT_ANALITICS {4},'{0}',{1},'{2}',{3},255,null,0,70", str_sd, m1, str_ed, m2, period));
                DataSet dsAnalytics = SQLCommon.ExecuteDataSet(sb.ToString());

                DataTable dtHeader = new DataTable();
                List<string> dsNames = new List<string>();
                // The first table holds the row and column list counts. They must give exactly 2 +
                // r + c + r·c tables, or the call fails with "ERROR".
                int rowsCount = (int)dsAnalytics.Tables[0].Rows[0]["row_lists"];
                int colCount = (int)dsAnalytics.Tables[0].Rows[0]["col_lists"];
                DataTable dtSidewall;
                DataTable dtData;
                //если в dsAnalytics таблица есть
                if (dsAnalytics.Tables.Count == 2 + rowsCount + colCount + rowsCount * colCount)
                {
                    for (int i = 0; i < colCount; i++)
                    {
                        dtHeader = dsAnalytics.Tables[1];
                    }
                    //dsNames - заполняется строка 0 в header
                    dtSidewall = dsAnalytics.Tables[2];
                    // Only tables 1 to 3 are read, as the header, the sidewall and the pivot data.
                    dtData = dsAnalytics.Tables[3];
                    // dsNames collects the distinct values of header row 0 in column order. Each
                    // one becomes one data point in the output.
                    for (int i = 0; i < dtHeader.Columns.Count; i++)
                    {
                        string name = (string)dtHeader.Rows[0][i];
                        if (!dsNames.Contains(name))
                        {
                            dsNames.Add(name);
                        }
                    }
                }
                else
                {
                    throw new Exception("Не распознан формат данных");
                }

                //series - наборы данных, где в тегах период (5) и код дз, в orgName - КДБ подраздел, в kbkName - КДБ раздел
                List<ChartSerie> series = new List<ChartSerie>();
                string fieldsList = "";
                // One series is made for every org × parameter pair, org first. For example, 2
                // orgs and 3 parameters give serie0 to serie5. HTML_COLORS needs at least that
                // many entries or the call returns "ERROR".
                foreach (string name in os)
                {
                    foreach (string p in parms)
                    {
                        string colName = p.Split('@')[0];
                        string kbkName = p.Split('@')[2];
                        string htmlValue = p.Split('@')[3];
                        string orgName = name.Split('^')[1];
                        string orgCode = getLeafFromPath(name.Split('^')[0]);

                        ChartSerie cs = new ChartSerie();
                        cs.Color = DKSConst.HTML_COLORS[series.Count];

                        cs.YField = "serie" + series.Count;
                        cs.Type = "line";
                        cs.ColName = colName;
                        // Kbk is the part before '_' in the leaf of the value path. Org is the
                        // part after '_' in the leaf of the org path, so that leaf must contain
                        // '_'.
                        cs.Kbk = getLeafFromPath(htmlValue).Split('_')[0]; 
                        cs.KbkName = kbkName;
                        cs.Org = orgCode.Split('_')[1]; 
                        cs.OrgName = orgName;
                        series.Add(cs);

                        fieldsList += string.Format("'serie{0}',", series.Count - 1);
                    }
                }

                // Lists the store fields for the script, for example ['name','serie0','serie1'].
                fieldsList = string.Format("['name',{0}]", fieldsList.TrimEnd(','));

                string selectedOrgs = "";
                string selectedKbks = "";
                string selectedCol = "";
                StringBuilder dataSb = new StringBuilder("[");
                // Produces objects such as {name:'X',serie0:5,serie1:0}. Values are written
                // unquoted, and an empty value becomes 0.
                for (int j = 0; j < dsNames.Count; j++)
                {
                    dataSb.Append(@"{");
                    dataSb.Append(string.Format(@"name:'{0}',", dsNames[j]));
                    
                    for (int i = 0; i < series.Count; i++)
                    {
                        //Здесь находится вставка значений в series для показа на карте
                        string serVal = getSerieValue(dtHeader, dtSidewall, dtData, series[i], dsNames[j]);
                        serVal = string.IsNullOrEmpty(serVal) ? "0" : serVal;
                        dataSb.Append(string.Format(@"serie{0}:{1}", i, serVal));
                        //Добавляю для заполнения панели отчета выбранные параметры
                        selectedOrgs += series[i].Org.Split('|')[0] + "|";
                        selectedKbks += series[i].KbkName + "|";
                        selectedCol += series[i].ColName + "|";
                        

                        if (i < series.Count - 1)
                            dataSb.Append(",");
                    }
                    dataSb.Append((j == dsNames.Count - 1) ? "}]" : "},");
                }

                // Slot 0 holds the data array, 1 the field list, 2 the series objects, and 3 to 5
                // the '|'-joined orgs, kbk names and column names.
                object[] result = new object[] {
                    dataSb.ToString(),
                    fieldsList,
                    series, 
                    //передаю для дальнейшего формирования тш
                    selectedOrgs.TrimEnd('|'),
                    selectedKbks.TrimEnd('|'),
                    selectedCol.TrimEnd('|')
                };
                WSCache.SaveToCache(result, CachePath, startDate, endDate, orgs, parameters);
                return result;
            }
            catch (Exception ex)
            {
                Logger.ERROR("GetAnalyticsData error: " + ex.Message);
                // Any failure returns a one-item array, and nothing is cached.
                return new object[] { "ERROR" };
            }
        }

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string GetSavedList()
        {
            string ret = "";
            // Brings the table in line with the files first. The returned free number is not used
            // here.
            GetFileNum();
            try
            {
                // Save files are named <user>_<id>.mst. Only files whose first '_' part equals the
                // current user name are listed.
                DirectoryInfo dir = new DirectoryInfo(string.Format("{0}/SAVES/", UserID.TempFolder));
                FileInfo[] files = dir.GetFiles();
                StringBuilder sb = new StringBuilder("[");
                foreach (FileInfo file in files)
                {
                    if (file.Extension.ToLower() != ".mst")
                    {
                        continue;
                    }
                    string fn = file.Name.Replace(".mst", "");
                    if (fn.Split('_').Length < 2)
                    {
                        continue;
                    }
                    if (!string.Equals(UserID.Current.Name, fn.Split('_')[0]))
                    {
                        continue;
                    }
                    
                    string path = string.Format("{0}/SAVES/{1}.mst", UserID.TempFolder, fn);
                    if (!File.Exists(path)) { throw new Exception("Файл не найден или заблокирован"); }
                    sb.Append("[");
                    StreamReader sr = new StreamReader(path);
                    // The first line of each file is its display name. The result looks like
                    // [[name,id],...], and it is an empty string if anything fails.
                    sb.Append(ExtGridUtils.SurrondWithQuote(sr.ReadLine()));
                    sr.Close();
                    sb.Append(",");
                    sb.Append(ExtGridUtils.SurrondWithQuote(fn.Split('_')[1]));
                    sb.Append("],");
                }
                ret = sb.ToString().TrimEnd(',') + "]";
            }
            catch (System.Exception ex)
            {
                Logger.ERROR("GetSavedList error: " + ex.Message);
            }
            return ret;
        }

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public object[] LoadSettings(string name)
        {
            try
            {
                // The name must be a bare file name with no directory part.
                if (Path.GetFileName(name) != name) { throw new Exception("Недопустимое имя сохранения"); }
                // The current user's file <user>_<name>.mst is tried first.
                string path = string.Format("{0}/SAVES/{1}_{2}.mst", UserID.TempFolder, UserID.Current.Name, name);
                if (!File.Exists(path))
                {
                    /// Если указано не изолировать сохранения пользователей, 
                    /// ищем всех пользоватлей
                    if (MapSavesUserIsolate)
                    {
                        throw new Exception("Файл не найден или заблокирован");
                    }

                    var dir = new DirectoryInfo(string.Format("{0}/SAVES", UserID.TempFolder));
                    FileInfo[] files = dir.GetFiles();

                    foreach (FileInfo file in files)
                    {
                        if (file.Extension.ToLower() != ".mst")
                        {
                            continue;
                        }
                        string[] fileArr = file.Name.Replace(".mst", "").Split('_');
                        if (fileArr.Length >= 2 && string.Equals(fileArr[1], name))
                        {
                            path = string.Format("{0}/SAVES/{1}", UserID.TempFolder, file.Name);
                            break;
                        }
                    }
                }
                // If no file matched, path still points at the missing own file, so opening it
                // throws and the caller gets ERR.
                StreamReader sr = new StreamReader(path);
                /// Имя сохранения
                string s1 = sr.ReadLine();
                /// Сохраненные данные
                string s2 = sr.ReadLine();
                sr.Close();
                // Returns the data first and the display name second, the reverse of their order
                // in the file.
                return new object[] { s2, s1 };
            }
            catch (System.Exception ex)
            {
                Logger.ERROR("LoadSettings error: " + ex.Message);
                return new object[] { "ERR", "ERR" };
            }
        }

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string SaveSettings(string name, string data, bool force)
        {
            try
            {
                var dir = new DirectoryInfo(string.Format("{0}/SAVES/", UserID.TempFolder));
                if (!dir.Exists) { dir.Create(); }

                //Первый свободный номер
                string fileNum = GetFileNum();
                // Сформировать полное имя
                string fileName = string.Format("{0}/SAVES/{1}_{2}.mst", UserID.TempFolder, UserID.Current.Name, fileNum);
                // Without force an existing file is reported as EXISTS. With force it is deleted
                // and written again.
                if ((File.Exists(fileName)) && (!force)) { return "EXISTS"; }
                if ((File.Exists(fileName)) && (force))
                {
                    File.Delete(fileName);
                }
                var fs = File.Open(fileName, FileMode.Create);
                var sw = new StreamWriter(fs);
                sw.WriteLine(name);
                sw.WriteLine(data);
                sw.Close();
                fs.Close();

                // Runs again so the new file gets its row in the table.
                GetFileNum();
                return "OK";
            }
            catch (System.Exception ex)
            {
                Logger.ERROR("SaveSettings error: " + ex.Message);
                return "ERR";
            }
        }

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string DeleteSettings(string name)
        {
            try
            {
                var dir = new DirectoryInfo(string.Format("{0}/SAVES/", UserID.TempFolder));
                if (!dir.Exists)
                {
                    throw new Exception("Directory SAVES do not exists.");
                }

                // Only the current user's <user>_<name>.mst can be deleted. The name must be a
                // bare file name.
                if (Path.GetFileName(name) != name) { throw new Exception("Недопустимое имя сохранения"); }
                string fileName = string.Format("{0}/SAVES/{1}_{2}.mst", UserID.TempFolder, UserID.Current.Name, name);
                if (!File.Exists(fileName))
                {
                    throw new Exception(string.Format("File {0} do not exists.", fileName));
                }
                File.Delete(fileName);

                // Runs again so the table row of the deleted file is removed.
                GetFileNum();
                return "OK";
            }
            catch (System.Exception ex)
            {
                Logger.ERROR("SaveSettings error: " + ex.Message);
                return "ERR";
            }
        }

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string GetReportStatus(string orgs, string formCode, int periodType)
        {
            try
            {
                string ans = "";
                // Splitting on '^' and joining the parts again only removes the '^' characters, so
                // "a^b" is sent as "ab".
                string[] seOrgs = orgs.Split('^');
                foreach (var o in seOrgs)
                {
                    ans += o;
                }
                string str = "exec dbo.[RT_ARMRUK_GET_STATUS] '{0}', '{1}', {2}, '{3}'";
                // Quotes in the text arguments are doubled. Today's date is passed as yyyyMMdd.
                string sqlstr = string.Format(str, new object[] { ans.Replace("'", "''"), (formCode ?? "").Replace("'", "''"), periodType, DateTime.Now.Date.ToString("yyyyMMdd") });
                DataSet ds = SQLCommon.ExecuteDataSet(sqlstr);
                string formStatuses = "";
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DataRow r = ds.Tables[0].Rows[i];
                    // Statuses are joined with commas and keep the trailing comma.
                    formStatuses += r["status"] + ",";
                }
                return formStatuses;
            }
            catch (System.Exception ex)
            {
                Logger.ERROR("GetReportStatus error: " + ex.Message);
                return "ERR";
            }
        }

        #region Properties

        /// <summary>
        /// Inserted unquoted into the armReportsFromCP statements, so it must be a number.
        /// </summary>
        private string mcubTopItem
        {
            get { return ConfigurationManager.AppSettings["mcubTopItem"]; }
        }

        /// <summary>
        /// Prefix of each row's Value. The save id follows "?name=".
        /// </summary>
        private string mcubSvodPath
        {
            get { return ConfigurationManager.AppSettings["mcubSvodPath"]; }
        }

        private static string McubConnectionString
        {
            get
            {
                string login = ConfigurationManager.AppSettings["mcubLogin"];
                string password = ConfigurationManager.AppSettings["mcubPassword"];
                string host = ConfigurationManager.AppSettings["mcubDbServer"];
                string dataBase = ConfigurationManager.AppSettings["mcubDbName"];

                // Reads UserID.Current, so a user must already be set when this is evaluated.
                int connectionTimeout = UserID.Current.ConnectionTimeout;
                bool poolingEnabled = UserID.Current.PoolingEnabled;

                // Returns null when the login, host or database is missing, and every table step
                // then skips the database. An empty password is allowed.
                if (string.IsNullOrEmpty(login)
                    || string.IsNullOrEmpty(host)
                    || string.IsNullOrEmpty(dataBase))
                {
                    return null;
                }

                return string.Format("server = {0}; uid = {1}; pwd = {2}; database = {3}; Pooling = {4}; Connect Timeout={5}",
                    host, login, password, dataBase, poolingEnabled, connectionTimeout);
            }
        }
        #endregion
        /// <summary>
        /// Синхронизирует сохранения с таблицей отчетов и возвращает первый свободный номер сохранения
        /// </summary>
        /// <returns></returns>
        private string GetFileNum()
        {
            // Works in three passes: drop rows without a file, add rows for files without a row,
            // then pick the first free id.
            var sqlSaves = GetSqlSaves();
            var iisSaves = GetIisSaves();

            /// remove SQL entries without saved files
            foreach (var sqlSave in sqlSaves)
            {
                bool exists = false;
                foreach (var iisSave in iisSaves)
                {
                    // A row is kept only when a file has both the same name and the same id. The
                    // delete below matches by note alone, so every row with that name goes.
                    if (Utils.IsStringsEqual(iisSave.Name, sqlSave.Name)
                        && Utils.IsStringsEqual(iisSave.ID, sqlSave.ID))
                    {
                        exists = true;
                    }
                }
                if (exists) continue;

                var q = string.Format(@"DELETE FROM [dbo].[armReportsFromCP] WHERE TopItem = {0} AND note = '{1}'",
                        mcubTopItem, (sqlSave.Name ?? "").Replace("'", "''"));

                if (!string.IsNullOrEmpty(McubConnectionString))
                {
                    SQLCommon.ExecuteNonQuery(McubConnectionString, q);
                }
            }

            sqlSaves = GetSqlSaves();
            /// actualize SQL
            foreach (var iisSave in iisSaves)
            {
                bool exists = false;
                foreach (var sqlSave in sqlSaves)
                {
                    // Here only the id is compared, so a file whose id already has a row, under
                    // any name, is not added again.
                    if (Utils.IsStringsEqual(iisSave.ID, sqlSave.ID))
                    {
                        exists = true;
                    }
                }
                if (exists) continue;

                // New rows get Orders 0 and Type 3, and a Value of "<mcubSvodPath>?name=<id>".
                var value = String.Format("{0}?name={1}", mcubSvodPath, iisSave.ID);
                var val = String.Format(@"INSERT INTO [dbo].[armReportsFromCP] ([Orders],[Value],[Note],[TopItem],[Type]) VALUES ({0},'{1}','{2}',{3},{4})",
                        0, value, (iisSave.Name ?? "").Replace("'", "''"), mcubTopItem, 3);

                if (!string.IsNullOrEmpty(McubConnectionString))
                {
                    SQLCommon.ExecuteNonQuery(McubConnectionString, val);
                }
            }

            sqlSaves = GetSqlSaves();

            // Finds the smallest non-negative id not used by a file. For example, ids 0, 1 and 3
            // give 2. The scan restarts after each step up.
            var ind = 0;
            bool founded;
            do
            {
                founded = false;
                foreach (var save in iisSaves)
                {
                    if (save.ID == ind)
                    {
                        founded = true;
                    }
                }
                if (founded) { ind++; }
            } while (founded);

            return string.Format("{0}", ind);
        }

        private List<Save> GetSqlSaves()
        {
            var list = new List<Save>();
            // Without a connection string an empty list is returned and the database is not
            // touched.
            if (string.IsNullOrEmpty(McubConnectionString)) return list;

            var path = String.Format("{0}?name=", mcubSvodPath);
            var q = String.Format(@"SELECT * from [dbo].[armReportsFromCP] where TopItem = {0}",
                    mcubTopItem);
            DataSet ds = SQLCommon.ExecuteDataSet(McubConnectionString, q);
            var newed = false;

            foreach (DataRow r in ds.Tables[0].Rows)
            {
                // The prefix is removed and what is left must parse as an integer id. A row whose
                // Value is just the prefix leaves an empty string.
                var val = ((string) r["Value"]).Replace(path, "");
                int a;
                if (int.TryParse(val, out a))
                {
                    list.Add(new Save { Name = (string)r["Note"], ID = a });
                }
                else if (Utils.IsStringsEqual(r["Note"], "Создать отчет"))
                {
                    // A non-numeric row with the note "Создать отчет" counts as the create entry.
                    newed = true;
                }
            }

            // If that entry is missing it is inserted with the bare prefix as its Value, so every
            // call here makes sure it exists.
            if (!newed)
            {
                var path2 = String.Format("{0}?name=", mcubSvodPath);
                q = string.Format(@"INSERT INTO [dbo].[armReportsFromCP] ([Orders],[Value],[Note],[TopItem],[Type]) VALUES ({0},'{1}','{2}',{3},{4})",
                    0, path2, "Создать отчет", mcubTopItem, 3);
                SQLCommon.ExecuteNonQuery(McubConnectionString, q);
            }

            return list;
        }

        private List<Save> GetIisSaves()
        {
            var list = new List<Save>();
            // Reads every user's files, not only the current user's. Files without a '_' or with a
            // non-numeric second part are skipped.
            var dir = new DirectoryInfo(string.Format("{0}/SAVES/", UserID.TempFolder));
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                if (file.Extension.ToLower() != ".mst")
                {
                    continue;
                }
                string fn = file.Name.Replace(".mst", "");
                if (fn.Split('_').Length < 2)
                {
                    continue;
                }
                string fileID = fn.Split('_')[1];

                string path = string.Format("{0}/SAVES/{1}.mst", UserID.TempFolder, fn);
                if (!File.Exists(path)) { throw new Exception("Файл не найден или заблокирован"); }
                var sr = new StreamReader(path);
                var name = sr.ReadLine();

                int a;
                if (int.TryParse(fileID, out a))
                {
                    list.Add(new Save { Name = name, ID = a });
                }
                sr.Close();
            }
            return list;
        }
    }
}
