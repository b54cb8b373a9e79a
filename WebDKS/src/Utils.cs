using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Serialization;

namespace WebDKS
{
    /// <summary>
    /// Общие вспомогательные методы
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// WSCache key for the list of report ids (rn) that have unsaved changes.
        /// </summary>
        private const string AUTO_SAVE_QUEUE = "AutoSaveQueue";
        /// <summary>
        /// Russian culture is used for parsing dates and for day and month names.
        /// </summary>
        private static readonly CultureInfo RU = new CultureInfo("ru-RU");

        #region Строки и числа

        /// <summary>
        /// Пусто: null, DBNull, пустая (из пробелов) строка, пустая коллекция
        /// </summary>
        public static bool IsStringEmpty(object value)
        {
            if (value == null || value is DBNull)
                return true;
            ICollection collection = value as ICollection;
            // A non-empty collection counts as not empty even if all its items are blank.
            if (collection != null)
                return collection.Count == 0;
            return value.ToString().Trim().Length == 0;
        }

        /// <summary>
        /// Сравнение строковых представлений без учета регистра и концевых пробелов
        /// </summary>
        public static bool IsStringsEqual(object a, object b)
        {
            // Convert.ToString turns null into "", so null, "" and "  " are all equal. The
            // comparison ignores case, so "ABC " equals "abc".
            return string.Compare(Convert.ToString(a).Trim(), Convert.ToString(b).Trim(), true) == 0;
        }

        /// <summary>
        /// Целое число (ссылка), а не код
        /// </summary>
        public static bool IsNumber(object value)
        {
            long number;
            // Only whole numbers within the long range pass. A leading sign is allowed; "12.5",
            // "1e3" and "A12" do not pass.
            return value != null && long.TryParse(value.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// Раскодирование строки из адреса (значение, закодированное клиентом повторно)
        /// </summary>
        public static string EncodeUrlString(string value)
        {
            // Despite the name, this decodes: "a%20b" becomes "a b". Null gives "".
            return HttpUtility.UrlDecode(value ?? string.Empty, Encoding.UTF8);
        }

        /// <summary>
        /// Разбивка строки XML (уже с удвоенными ') на части не длиннее 8000 символов, не разрывая пару ''
        /// </summary>
        public static IEnumerable<string> SeparateXmlStringBy8000(string value)
        {
            List<string> parts = new List<string>();
            int pos = 0;
            while (pos < value.Length)
            {
                // A chunk may not end inside an escaped quote. If 8000 characters end with an odd
                // run of quotes, for example three, the chunk is cut to 7999 so the last "''" pair
                // moves whole into the next part. The last part and a chunk made only of quotes
                // are never shortened. Null input throws.
                int len = Math.Min(8000, value.Length - pos);
                if (pos + len < value.Length)
                {
                    int quotes = 0;
                    while (quotes < len && value[pos + len - 1 - quotes] == '\'')
                        quotes++;
                    if (quotes % 2 == 1 && quotes < len)
                        len--;
                }
                parts.Add(value.Substring(pos, len));
                pos += len;
            }
            return parts;
        }

        #endregion

        #region Настройки и журнал

        /// <summary>
        /// Чтение настроек (Settings/ProjectSettings.xml: корень UserID)
        /// </summary>
        public static UserID DeserializeUserID(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The root element must be UserID. XmlIgnore members stay unset.
                return (UserID)new XmlSerializer(typeof(UserID)).Deserialize(fs);
            }
        }

        /// <summary>
        /// Трассировка ошибки и запись в журнал
        /// </summary>
        public static void TraceEx(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, "WebDKS");
            Logger.ERROR(message);
        }

        /// <summary>
        /// Адрес загрузки компонента XCrypt (cab в корне сайта)
        /// </summary>
        public static string GetXcryptCodeBase(HttpServerUtility server, HttpRequest request)
        {
            string root = server.MapPath("~/");
            // Takes the first xcrypt*.cab in the site root found by GetFiles, matched ignoring
            // case. If there is none, "XCrypt.cab" is used.
            string cab = Directory.Exists(root) ? Array.Find(Directory.GetFiles(root), f => f.EndsWith(".cab", StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(f).StartsWith("xcrypt", StringComparison.OrdinalIgnoreCase)) : null;
            return string.Format("{0}{1}/{2}", request.Url.GetLeftPart(UriPartial.Authority), request.ApplicationPath.TrimEnd('/'),
                cab == null ? "XCrypt.cab" : Path.GetFileName(cab));
        }

        /// <summary>
        /// Кодировка файла: по имени (dbo.RA_GET_CODING_BY_FILENAME: 1 - DOS, 2 - Windows), иначе по первой строке
        /// </summary>
        public static int GetCodePageByFileName(string fileName)
        {
            string coding = SQLCommon.ExecuteScalar(string.Format("select dbo.RA_GET_CODING_BY_FILENAME('{0}')", fileName.Replace("'", "''")));
            // IsStringsEqual compares text, so "1" from SQL matches the number 1. 866 is the DOS
            // Cyrillic code page and 1251 the Windows Cyrillic one.
            if (IsStringsEqual(coding, 1))
                return 866;
            if (IsStringsEqual(coding, 2))
                return 1251;
            using (StreamReader sr = new StreamReader(fileName, Encoding.GetEncoding(1251)))
            {
                // A first line of "#%" (trimmed, any case) means 1251. Anything else, including an
                // empty file where ReadLine returns null, means 866.
                return IsStringsEqual(sr.ReadLine(), "#%") ? 1251 : 866;
            }
        }

        /// <summary>
        /// Протокол (колонка html) в файл TEMP/protocols/{сессия}, возвращает его адрес
        /// </summary>
        public static string SaveHtmlProtocol(DataTable table)
        {
            string session = HttpContext.Current.Session.SessionID;
            // There is one folder per session, and CreateDirectory does nothing if it already
            // exists.
            string folder = string.Format("{0}/protocols/{1}", UserID.TempFolder, session);
            Directory.CreateDirectory(folder);
            string fileName = DateTime.Now.Ticks + ".html";
            using (StreamWriter sw = new StreamWriter(folder + "/" + fileName, false, Encoding.GetEncoding(1251)))
            {
                foreach (DataRow row in table.Rows)
                    sw.WriteLine(row["html"]);
            }
            // The result is RealServerAddress plus a relative path, so RealServerAddress must end
            // with '/'. The literal "TEMP" matches TEMP_DIR_NAME.
            return string.Format("{0}TEMP/protocols/{1}/{2}", UserID.Current.RealServerAddress, session, fileName);
        }

        #endregion

        #region Период просмотра

        /// <summary>
        /// Период просмотра пользователя (RN_GET_VIEW_PERIOD): false, если выбраны все периоды.
        /// iPeriod: 0 - год, 1..4 - квартал, 5..16 - месяц
        /// </summary>
        public static bool GetViewPeriod(out string begin, out string end)
        {
            // Both outputs stay empty whenever the result is false.
            begin = end = string.Empty;
            DataSetInfo info = SQLCommon.ExecuteDataSetByDataReader("declare @iYear int, @iPeriod int, @bAllPeriod bit " +
                "exec RN_GET_VIEW_PERIOD @iYear output, @iPeriod output, @bAllPeriod output select @iYear, @iPeriod, @bAllPeriod");
            if (info.Data.Tables.Count == 0 || info.Data.Tables[0].Rows.Count == 0)
                return false;
            DataRow row = info.Data.Tables[0].Rows[0];
            // No year, or the "all periods" flag set, gives false. A NULL flag counts as not set.
            if (row[0] is DBNull || Convert.ToBoolean(row[2] is DBNull ? false : row[2]))
                return false;
            int year = Convert.ToInt32(row[0]);
            // Example for year Y: period 3 covers 01.07.Y to 30.09.Y, period 6 covers February,
            // and period 0 or any value outside 1..16 covers 01.01.Y to 31.12.Y.
            int period = row[1] is DBNull ? 0 : Convert.ToInt32(row[1]);
            DateTime first = new DateTime(year, 1, 1);
            DateTime last = first.AddYears(1);
            if (period >= 1 && period <= 4)
            {
                first = first.AddMonths(3 * (period - 1));
                last = first.AddMonths(3);
            }
            else if (period >= 5 && period <= 16)
            {
                first = first.AddMonths(period - 5);
                last = first.AddMonths(1);
            }
            begin = first.ToString("dd.MM.yyyy");
            // last is the first day after the period, so one day is subtracted to make the end
            // inclusive.
            end = last.AddDays(-1).ToString("dd.MM.yyyy");
            return true;
        }

        /// <summary>
        /// Период просмотра в виде [начало - конец] (пусто, если все периоды)
        /// </summary>
        public static string UserPeriod
        {
            get
            {
                string begin, end;
                return GetViewPeriod(out begin, out end) ? string.Format("[{0} - {1}]", begin, end) : string.Empty;
            }
        }

        /// <summary>
        /// Текущая дата и период просмотра
        /// </summary>
        public static string UserPeriodAndData
        {
            // Trim drops the trailing space when UserPeriod is empty.
            get { return (DateTime.Now.ToString("dddd, dd MMMM yyyy", RU) + " " + UserPeriod).Trim(); }
        }

        #endregion

        #region Элементы страницы

        public static void CreateLabel(string id, string text, ControlCollection controls)
        {
            Label label = new Label();
            if (!IsStringEmpty(id))
                label.ID = id;
            label.Text = text;
            controls.Add(label);
        }

        public static void CreateLabel(string id, string text, Color color, ControlCollection controls)
        {
            // These overloads rely on CreateLabel having just added the label as the last control.
            CreateLabel(id, text, controls);
            ((Label)controls[controls.Count - 1]).ForeColor = color;
        }

        public static void CreateLabel(string id, string text, string fontSize, int width, ControlCollection controls)
        {
            CreateLabel(id, text, controls);
            Label label = (Label)controls[controls.Count - 1];
            label.Font.Size = FontUnit.Parse(fontSize);
            label.Width = Unit.Pixel(width);
        }

        /// <summary>
        /// Надпись с атрибутами (Style и прочие) из описания контрола
        /// </summary>
        public static void CreateLabel(string id, string text, Hashtable attributes, ControlCollection controls)
        {
            CreateLabel(id, text, controls);
            Label label = (Label)controls[controls.Count - 1];
            foreach (DictionaryEntry de in attributes)
                label.Attributes[de.Key.ToString().ToLower()] = Convert.ToString(de.Value);
        }

        public static void CreateHiddenField(string id, string value, ControlCollection controls)
        {
            HtmlInputHidden hidden = new HtmlInputHidden();
            hidden.ID = id;
            hidden.Value = value;
            controls.Add(hidden);
        }

        public static void CreateImgButton(string id, string toolTip, string onClick, string imageUrl, int size, ControlCollection controls)
        {
            ImageButton button = new ImageButton();
            button.ID = id;
            button.ToolTip = toolTip;
            button.AlternateText = toolTip;
            button.ImageUrl = imageUrl;
            button.Width = button.Height = Unit.Pixel(size);
            button.OnClientClick = onClick;
            controls.Add(button);
        }

        public static void CreateTextBox(string id, string text, string style, string onKeyPress, ControlCollection controls)
        {
            TextBox textBox = new TextBox();
            textBox.ID = id;
            textBox.Text = text;
            textBox.Attributes["style"] = style;
            textBox.Attributes["onkeypress"] = onKeyPress;
            controls.Add(textBox);
        }

        #endregion

        #region Таблицы

        /// <summary>
        /// Таблица из кеша приложения (если fromCache) или из файла DocumentFiles; null, если ее нет
        /// </summary>
        public static DataTable TableData(string fileName, bool fromCache)
        {
            // A cache entry that is not a DataTable is treated as missing.
            DataTable table = fromCache ? HttpContext.Current.Cache[fileName] as DataTable : null;
            return table ?? DocumentFiles.LoadDTfromFile(fileName);
        }

        /// <summary>
        /// Запись значения в ячейку с приведением к типу колонки (пусто - NULL)
        /// </summary>
        public static void SaveInCell(DataRow row, string column, object value)
        {
            Type type = row.Table.Columns[column].DataType;
            string s = Convert.ToString(value).Trim();
            // Empty input becomes DBNull for non-string columns. String columns keep the value
            // untrimmed, and only null becomes DBNull.
            if (IsStringEmpty(value) && type != typeof(string))
                row[column] = DBNull.Value;
            else if (type == typeof(bool))
                row[column] = s == "1" || IsStringsEqual(s, "true");
            else if (type == typeof(DateTime))
                row[column] = Convert.ToDateTime(s, RU);
            else if (type == typeof(Guid))
                row[column] = new Guid(s);
            else if (type == typeof(string) || type == typeof(object))
                row[column] = value == null ? (object)DBNull.Value : Convert.ToString(value);
            else
                row[column] = Convert.ChangeType(s.Replace(',', '.'), type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Сортировка строк таблицы на месте ("колонка [ASC|DESC]")
        /// </summary>
        public static void SortDataTable(DataTable table, string sort)
        {
            List<object[]> rows = new List<object[]>();
            // ItemArrays are copied first because Clear removes the very rows that Select
            // returned. Select skips deleted rows.
            foreach (DataRow row in table.Select(string.Empty, sort))
                rows.Add(row.ItemArray);
            table.Rows.Clear();
            foreach (object[] items in rows)
                table.Rows.Add(items);
            // After this, all rows are Unchanged, so pending Added and Modified states are lost.
            table.AcceptChanges();
        }

        /// <summary>
        /// Отбор строк по фильтру вкладки "колонка#значение;..." (строки - по вхождению, _empty_ - пустые)
        /// </summary>
        public static DataTable FilterTables(DataTable table, string filter)
        {
            StringBuilder where = new StringBuilder();
            foreach (string item in (filter ?? string.Empty).Split(';'))
            {
                string[] pair = item.Split('#');
                // Items that are not "column#value", have an empty value, or name an unknown
                // column are skipped.
                if (pair.Length != 2 || IsStringEmpty(pair[1]) || !table.Columns.Contains(pair[0]))
                    continue;
                // Quotes are doubled for the DataTable expression literal.
                string value = pair[1].Trim().Replace("'", "''");
                if (where.Length != 0)
                    where.Append(" AND ");
                if (value == "_empty_")
                    where.AppendFormat("IsNull(Convert([{0}], 'System.String'), '') = ''", pair[0]);
                else if (table.Columns[pair[0]].DataType == typeof(string))
                    where.AppendFormat("[{0}] LIKE '%{1}%'", pair[0], value.Trim('%'));
                else
                    where.AppendFormat("[{0}] = '{1}'", pair[0], value);
            }
            // When no item is usable, the condition is empty and Select returns every row, so the
            // result is a full copy.
            DataTable result = table.Clone();
            foreach (DataRow row in table.Select(where.ToString()))
                result.ImportRow(row);
            return result;
        }

        #endregion

        #region Запросы к базе

        /// <summary>
        /// Записи словаря контрола (web_CallDict, как DictionaryParameters.PrepareSource)
        /// </summary>
        public static DataSet GetDictionary(object objCode)
        {
            // The paging is fixed: page 1, two rows per page, 'get' mode. The control code is sent
            // followed by ';'.
            return SQLCommon.ExecuteDataSet(string.Format("exec web_CallDict @ControlID='{0};',@SessionID='{1}',@PageNo=1,@RowsPerPage=2,@PageMode='get'",
                Convert.ToString(objCode).Replace("'", "''"), HttpContext.Current.Session.SessionID));
        }

        /// <summary>
        /// Таблицы документа и типы их колонок (ключ "колонка_номер таблицы"); параметры печати - во временную таблицу #PRINT_OPTIONS
        /// </summary>
        public static DataSet GetDataTables(string query, Hashtable columnTypes, DataSet printOptions)
        {
            StringCollection pre = new StringCollection();
            // Only the second table of printOptions is used. Every column is created as
            // varchar(254).
            if (printOptions != null && printOptions.Tables.Count > 1)
            {
                DataTable options = printOptions.Tables[1];
                StringBuilder cols = new StringBuilder();
                foreach (DataColumn col in options.Columns)
                    cols.AppendFormat("{0}[{1}]", cols.Length == 0 ? "" : ",", col.ColumnName);
                // "[a],[b]" becomes "[a] varchar(254),[b] varchar(254)".
                pre.Add(string.Format("create table #PRINT_OPTIONS ({0})", cols.ToString().Replace("]", "] varchar(254)")));
                foreach (DataRow row in options.Rows)
                    pre.Add(string.Format("insert into #PRINT_OPTIONS ({0}) values ('{1}')", cols, string.Join("','", Array.ConvertAll(row.ItemArray, v => Convert.ToString(v).Replace("'", "''")))));
            }
            DataSetInfo info = SQLCommon.ExecuteDataSetByDataReader(UserID.ConnString, query, true, pre);
            for (int i = 0; i < info.Data.Tables.Count; i++)
            {
                foreach (DataColumn col in info.Data.Tables[i].Columns)
                    columnTypes[col.ColumnName + "_" + i] = info.FieldTypes[col.ColumnName + i];
            }
            // колонки, которые добавляет Report.CorrectRGBtables: маска измененных ячеек и dop_* (из таблиц типа 21)
            for (int i = 0; i < info.Data.Tables.Count; i++)
            {
                // Every table index gets upd_cells_mask_i. It also gets dop_ entries for the
                // columns of all tables, and existing keys are kept. Example: two tables with
                // columns a and b give dop_a_0, dop_b_0, dop_a_1 and dop_b_1, all "int".
                columnTypes["upd_cells_mask_" + i] = "varchar(8000)";
                foreach (DataTable table in info.Data.Tables)
                    foreach (DataColumn col in table.Columns)
                        if (!columnTypes.ContainsKey("dop_" + col.ColumnName + "_" + i))
                            columnTypes["dop_" + col.ColumnName + "_" + i] = "int";
            }
            return info.Data;
        }

        /// <summary>
        /// Права пользователя на документ (бит 2 - изменение) и текст его статуса
        /// </summary>
        public static int GetObjectAccessRights(object code, object link, out string statusText)
        {
            DataSetInfo info = SQLCommon.ExecuteDataSetByDataReader(string.Format("declare @iRights int, @cStatus varchar(254) " +
                "exec RO_GET_ACCESS_RIGHTS @cObjCode='{0}', @biLink={1}, @iRights=@iRights output, @cStatus=@cStatus output select @iRights, @cStatus",
                Convert.ToString(code).Replace("'", "''"), Convert.ToInt64(link)));
            // Assumes the select returns one row. NULL rights give 0, meaning no bits are set.
            DataRow row = info.Data.Tables[0].Rows[0];
            statusText = Convert.ToString(row[1]).Trim();
            return row[0] is DBNull ? 0 : Convert.ToInt32(row[0]);
        }

        /// <summary>
        /// Значения атрибута динамической выборки: таблица данных и строка colToShow/colHeaderShow/colToReturn
        /// </summary>
        public static DataSet LoadFilterData(string code, string type, string links, string periodType, string startPeriodDate, string startPeriodNumber,
            string endPeriodDate, string endPeriodNumber, string status, string linkPoints)
        {
            StringCollection pre = new StringCollection();
            pre.Add("exec DropTempTable '#analitics_links'");
            pre.Add("create table #analitics_links (link_f int, link_t int, link_c int, col_type tinyint)");
            foreach (string item in (links ?? string.Empty).Split('|'))
            {
                string[] l = item.Split(',');
                // Format is "f,t,c,type|..."; only groups of exactly four integers are inserted.
                // "1,2,3,1|x,2" inserts only the first group.
                if (l.Length == 4 && Array.TrueForAll(l, IsNumber))
                    pre.Add(string.Format("insert into #analitics_links (link_f, link_t, link_c, col_type) values ({0})", item));
            }
            // txt quotes and escapes a value, turning null into ''. num passes integers and sends
            // anything else as SQL null.
            Func<string, string> txt = s => "'" + (s ?? string.Empty).Replace("'", "''") + "'";
            Func<string, string> num = s => IsNumber(s) ? s.Trim() : "null";
            return SQLCommon.ExecuteDataSet(string.Format("exec RT_ANALITICS_FILTER_DATA @cCode={0},@iType={1},@iPeriodType={2},@cBeginDate={3},@iBeginNumber={4}," +
                "@cEndDate={5},@iEndNumber={6},@iStatus={7},@cLinkPoints={8}", txt(code), num(type), num(periodType), txt(startPeriodDate),
                num(startPeriodNumber), txt(endPeriodDate), num(endPeriodNumber), num(status), txt(linkPoints)), pre);
        }

        /// <summary>
        /// Колонки карты: строки "форма,таблица,колонка,1" для #analitics_links
        /// </summary>
        public static List<string> GetKeyColumns(object columns)
        {
            List<string> ids = new List<string>();
            foreach (string id in Convert.ToString(columns).Split(','))
            {
                if (IsNumber(id))
                    ids.Add(id.Trim());
            }
            List<string> result = new List<string>();
            // When no valid ids remain, an empty list is returned without a query.
            if (ids.Count == 0)
                return result;
            DataTable table = SQLCommon.ExecuteDataTable(string.Format("select t.link_form, c.link_table, c.link_col from report_coloumns c " +
                "join report_tables t on t.link_table = c.link_table where c.link_col in ({0})", string.Join(",", ids.ToArray())));
            foreach (DataRow row in table.Rows)
                result.Add(string.Format("{0},{1},{2},1", row[0], row[1], row[2]));
            return result;
        }

        /// <summary>
        /// Периодичность формы (report_forms.period_type)
        /// </summary>
        public static int GetPeriodic(object linkForm)
        {
            string period = SQLCommon.ExecuteScalar(string.Format("select top 1 period_type from report_forms where link_form = {0}", Convert.ToInt64(linkForm)));
            // No row or a non-numeric period gives 0.
            return IsNumber(period) ? Convert.ToInt32(period) : 0;
        }

        #endregion

        #region Сохранение отчета

        /// <summary>
        /// Сохранение отчета rn скриптами Document.Save() (scCreate, scInsert, stSave) и процедурой сохранения, как FormSave.
        /// result: 0 - сохранен, иначе @bExcess (2 - нужен ответ пользователя); message - @cText
        /// </summary>
        public static DataSet SaveTable(string buttonTag, out string message, out bool isYesNoAnswer, out int result, string rn)
        {
            DataSet ds = new DataSet();
            StringCollection scCreate = WSCache.Get("scCreate" + rn) as StringCollection;
            // scCreate is required; scInsert may be missing.
            if (scCreate == null || scCreate.Count == 0)
                throw new Exception("отсутствует запрос создания");
            using (SqlConnection cn = SQLCommon.NewSqlConnection())
            {
                if (cn.State != ConnectionState.Open)
                    cn.Open();
                // Runs on the same connection as the save procedure, so session-scoped objects
                // these scripts create stay visible to it.
                SQLCommon.ExecuteNonQuery(cn, scCreate, WSCache.Get("scInsert" + rn) as StringCollection ?? new StringCollection());
                string stSave = Convert.ToString(WSCache.Get("stSave" + rn)).Trim();
                // stSave looks like "proc @a='x', @b=2". The first word is the procedure name. The
                // rest is split at '@', quotes are removed and values are passed as strings. Pairs
                // that do not split into exactly one name and value are skipped.
                int space = stSave.IndexOf(' ');
                SqlCommand cmd = new SqlCommand(space < 0 ? stSave : stSave.Substring(0, space), cn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = UserID.CmdTimeout;
                if (space >= 0)
                {
                    foreach (string par in stSave.Substring(space + 1).Split('@'))
                    {
                        string[] kv = par.Trim().TrimEnd(',').Replace("'", "").Split('=');
                        if (kv.Length == 2)
                            cmd.Parameters.AddWithValue("@" + kv[0].Trim(), kv[1].Trim());
                    }
                }
                SqlParameter linkSF = cmd.Parameters.Add("@iLinkSF", SqlDbType.Int);
                int kons;
                // A numeric KonsLinkSF is sent in and read back. Otherwise the parameter is output
                // only.
                linkSF.Direction = int.TryParse(WSCache.Get("KonsLinkSF") as string, out kons) ? ParameterDirection.InputOutput : ParameterDirection.Output;
                linkSF.Value = kons;
                SqlParameter text = cmd.Parameters.Add("@cText", SqlDbType.VarChar, 2500);
                text.Direction = ParameterDirection.Output;
                SqlParameter excess = cmd.Parameters.Add("@bExcess", SqlDbType.SmallInt);
                excess.Direction = ParameterDirection.Output;
                if (!IsStringEmpty(buttonTag))
                    cmd.Parameters.Add("@RepeatRequest", SqlDbType.Int).Value = buttonTag;
                new SqlDataAdapter(cmd).Fill(ds);
                message = Convert.ToString(text.Value);
                WSCache.Set(Convert.ToString(linkSF.Value), "iLinkSF" + rn);
                // KonsLinkSF is cleared after use, so it applies to one save only.
                WSCache.Set("", "KonsLinkSF");
                // A NULL or non-numeric @bExcess leaves result at 0, which counts as saved below.
                int.TryParse(Convert.ToString(excess.Value), out result);
                isYesNoAnswer = result == 2;
            }
            // Only a save with result 0 removes rn from the autosave queue.
            if (result == 0)
            {
                ArrayList queue = WSCache.Get(AUTO_SAVE_QUEUE) as ArrayList;
                if (queue != null && queue.Contains(rn))
                {
                    queue.Remove(rn);
                    WSCache.Set(queue, AUTO_SAVE_QUEUE);
                }
            }
            return ds;
        }

        /// <summary>
        /// Отчет rn изменен без сохранения: сохранить при завершении сессии (autoSave)
        /// </summary>
        public static void AddToAutoSaveQueue(string rn)
        {
            ArrayList queue = WSCache.Get(AUTO_SAVE_QUEUE) as ArrayList ?? new ArrayList();
            if (!queue.Contains(rn))
            {
                queue.Add(rn);
                WSCache.Set(queue, AUTO_SAVE_QUEUE);
            }
        }

        /// <summary>
        /// Сохранение всех отчетов из очереди автосохранения (Session_End): вне запроса - в контексте с сессией приложения
        /// </summary>
        public static void SaveAll(object application)
        {
            HttpContext current = HttpContext.Current;
            // In Session_End, HttpContext.Current is null, so the session comes from the
            // application passed in.
            HttpSessionState session = current != null && current.Session != null ? current.Session : ((HttpApplication)application).Session;
            ArrayList queue = session[AUTO_SAVE_QUEUE] as ArrayList;
            if (queue == null || queue.Count == 0)
                return;
            try
            {
                if (current == null || current.Session == null)
                {
                    // Builds a request-less context holding a copy of the session items, so code
                    // reading HttpContext.Current and its Session works during the save. Changes
                    // made to the copy do not go back to the session.
                    SessionStateItemCollection items = new SessionStateItemCollection();
                    foreach (string key in session.Keys)
                        items[key] = session[key];
                    HttpContext context = new HttpContext(new HttpRequest(string.Empty, "http://localhost/", string.Empty), new HttpResponse(TextWriter.Null));
                    SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(session.SessionID, items,
                        session.StaticObjects, session.Timeout, false, session.CookieMode, session.Mode, false));
                    HttpContext.Current = context;
                }
                // Walks a copy because a successful SaveTable may remove rn from the queue.
                foreach (string rn in new ArrayList(queue))
                {
                    try
                    {
                        string message;
                        bool question;
                        int result;
                        PrepareAutoSave(rn);
                        using (SaveTable(string.Empty, out message, out question, out result, rn))
                        {
                            Logger.INFO(string.Format("Автосохранение отчета {0}: результат {1} {2}", rn, result, message));
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one report is logged and the remaining reports are still
                        // saved.
                        Logger.ERROR(string.Format("Ошибка автосохранения отчета {0}", rn), e);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ERROR("Ошибка автосохранения", e);
            }
            finally
            {
                // The original context is always restored, which is null when called from
                // Session_End.
                HttpContext.Current = current;
            }
        }

        #endregion
    }
}
