using System;
using System.Data;
using System.Web.UI.WebControls;
using Infragistics.WebUI.UltraWebGrid;

namespace WebDKS
{
    /// <summary>
    /// Настройка грида по описанию колонок и сохраненным настройкам пользователя
    /// (настройки: "колонка#ширина;..." в пикселях, ширина 0 - колонка скрыта)
    /// </summary>
    public static class UWGwrapper
    {
        public static void SetGridFont(UltraWebGrid uwg, FontUnit size, string name)
        {
            // The same size and face go to the grid, the default row style and the default header
            // style.
            foreach (FontInfo font in new[] { uwg.Font, uwg.DisplayLayout.RowStyleDefault.Font, uwg.DisplayLayout.HeaderStyleDefault.Font })
            {
                font.Size = size;
                font.Name = name;
            }
        }

        /// <summary>
        /// Заголовки, ширины и видимость колонок списка документов, затем настройки пользователя
        /// </summary>
        public static void AdjustGridByDocList(UltraWebGrid uwg, DocumentList docList)
        {
            foreach (UltraGridColumn column in uwg.Columns)
            {
                string caption = docList.ColumnCaption(column.BaseColumnName);
                if (!Utils.IsStringEmpty(caption))
                    column.Header.Caption = caption;
            }
            // This runs after the widths are applied. As a result, the checked column is always
            // shown at 20 px, even if the saved settings hid it or gave it another width.
            SetGridSettings(uwg, docList.GridSettings, docList.Schema);
            SetHiddenColumnsAndCheckbox(uwg, docList);
        }

        /// <summary>
        /// Ширины колонок: из описания полей (FIELD_DATA, WIDTH), затем из настроек пользователя
        /// </summary>
        public static void SetGridSettings(UltraWebGrid uwg, string settings, DataTable schema)
        {
            // Widths from the field description are applied first and the user settings second, so
            // a saved width wins.
            if (schema != null && schema.Columns.Contains("FIELD_DATA") && schema.Columns.Contains("WIDTH"))
            {
                foreach (DataRow row in schema.Rows)
                    SetWidth(uwg, Convert.ToString(row["FIELD_DATA"]), Convert.ToString(row["WIDTH"]));
            }
            // Example: "name#120;code#0;sum#80px" sets name to 120 px, hides code and sets sum to
            // 80 px. Items without exactly one '#' are skipped.
            foreach (string item in (settings ?? string.Empty).Split(';'))
            {
                string[] pair = item.Split('#');
                if (pair.Length == 2)
                    SetWidth(uwg, pair[0], pair[1]);
            }
        }

        private static void SetWidth(UltraWebGrid uwg, string key, string width)
        {
            UltraGridColumn column = uwg.Columns.FromKey(key.Trim());
            int pixels;
            // A key with no matching column, or a width that is not a number, changes nothing.
            if (column == null || !int.TryParse(width.Trim().Replace("px", ""), out pixels))
                return;
            // Zero or a negative width hides the column. A positive width sets the size but never
            // unhides a column.
            if (pixels > 0)
                column.Width = Unit.Pixel(pixels);
            else
                column.Hidden = true;
        }

        /// <summary>
        /// Справочник: скрыты колонки без заголовка и uniqueid; колонка checked - флажок выбора (кроме фиксированного грида)
        /// </summary>
        public static void SetHiddenColumnsAndCheckbox(UltraWebGrid uwg, bool fixedGrid)
        {
            foreach (UltraGridColumn column in uwg.Columns)
            {
                // The key is compared ignoring case and surrounding spaces. In a fixed grid the
                // checkbox column is hidden.
                if (Utils.IsStringsEqual(column.Key, "checked"))
                    SetCheckbox(column, !fixedGrid);
                else if (Utils.IsStringEmpty(column.Header.Caption) || Utils.IsStringsEqual(column.Key, "uniqueid"))
                    column.Hidden = true;
            }
        }

        /// <summary>
        /// Список: скрыты колонки, невидимые по описанию полей (служебные upd, del, link_close_code и т.п.); checked - флажок
        /// </summary>
        public static void SetHiddenColumnsAndCheckbox(UltraWebGrid uwg, DocumentList docList)
        {
            foreach (UltraGridColumn column in uwg.Columns)
            {
                if (Utils.IsStringsEqual(column.BaseColumnName, "checked"))
                    SetCheckbox(column, true);
                else if (docList.ColumnVisible(column.BaseColumnName) == 0)
                    column.Hidden = true;
            }
        }

        private static void SetCheckbox(UltraGridColumn column, bool visible)
        {
            column.Hidden = !visible;
            column.Type = ColumnType.CheckBox;
            column.AllowUpdate = AllowUpdate.Yes;
            column.Width = Unit.Pixel(20);
            column.Header.Caption = string.Empty;
        }
    }
}
