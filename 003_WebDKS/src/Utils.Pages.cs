using System.Data;

namespace WebDKS
{
    /// <summary>
    /// Части Utils и DocumentFiles, которым нужны классы страниц (WebTab, Document)
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// Полная таблица вкладки (кеш приложения или файл)
        /// </summary>
        public static DataTable TabData(WebTab tab)
        {
            return TableData(tab.fileName, true);
        }

        /// <summary>
        /// Отфильтрованная (редактируемая) таблица вкладки
        /// </summary>
        public static DataTable TabData_f(WebTab tab)
        {
            return TableData(tab.fileName_f, true);
        }

        /// <summary>
        /// Перенос правок отфильтрованных таблиц в полные (кеш приложения, как EditReport) и скрипты сохранения отчета (Document.Save)
        /// </summary>
        static partial void PrepareAutoSave(string rn)
        {
            Document document = WSCache.Get("ER" + rn) as Document;
            if (document == null)
                return;
            foreach (WebTab tab in document.report.Tabs)
            {
                if (tab.type != WebTab.TYPE.GRID)
                    continue;
                DataTable full = TabData(tab);
                DataTable filtered = TabData_f(tab);
                if (full == null || filtered == null || !full.Columns.Contains("link_close_code"))
                    continue;
                foreach (DataRow row in filtered.Rows)
                {
                    DataRow[] rows = full.Select(string.Format("link_close_code={0}", row["link_close_code"]));
                    if (rows.Length == 0)
                        full.Rows.Add(row.ItemArray);
                    else
                        rows[0].ItemArray = row.ItemArray;
                }
                System.Web.HttpContext.Current.Cache.Insert(tab.fileName, full);
            }
            document.Save();
        }
    }

    public static partial class DocumentFiles
    {
        /// <summary>
        /// Полная таблица вкладки в файл tab.fileName
        /// </summary>
        public static void SaveDTtoFile(DataTable table, WebTab tab)
        {
            SaveDTtoFile(table, tab.fileName);
        }

        public static DataTable LoadDTfromFile(WebTab tab)
        {
            return LoadDTfromFile(tab.fileName);
        }
    }
}
