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
            // Passing true means the application cache is tried first and the file second.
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
        /// Перенос правок отфильтрованных таблиц в полные (EditReport.refreshNoFilteredTable) и скрипты сохранения отчета (Document.Save)
        /// </summary>
        static void PrepareAutoSave(string rn)
        {
            Document document = WSCache.Get("ER" + rn) as Document;
            // Nothing is saved when no document for rn is in WSCache.
            if (document == null)
                return;
            foreach (WebTab tab in document.report.Tabs)
            {
                DataTable full = TabData(tab);
                // Filtered edits are copied back only for grid tabs that have both tables and a
                // link_close_code column. Other tabs are saved as they are.
                if (tab.type == WebTab.TYPE.GRID && full != null && TabData_f(tab) != null && full.Columns.Contains("link_close_code"))
                    EditReport.refreshNoFilteredTable(tab);
            }
            // This must run before SaveTable, which reads the save scripts for rn from WSCache.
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
