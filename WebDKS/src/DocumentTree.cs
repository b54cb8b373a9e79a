using System;
using System.Collections;
using System.Data;

namespace WebDKS
{
    /// <summary>
    /// Дерево документа (навигатора, справочника): узлы уровня выбираются методом SELECT_RECORDS_METHOD_SQL объекта
    /// с параметром @nLink (ссылка родителя, "0" - корень), как список документов, привязанный к узлу
    /// </summary>
    [Serializable]
    public class DocumentTree
    {
        public ObjectProperties properties;
        public ArrayList toolBar;
        public string CloseCode;
        public string LinkSF;
        public int RetTablesCount;
        private string m_selectMethodSql;
        private DataTable m_nodes;

        private DocumentTree(ObjectProperties objectProperties, string link, string linkSF)
        {
            properties = objectProperties;
            properties.NavLink = link;
            LinkSF = linkSF ?? string.Empty;
            m_selectMethodSql = SQLCommon.GetSystemObjectPropertyValue(properties.Code, "SELECT_RECORDS_METHOD_SQL");
            if (Utils.IsStringEmpty(m_selectMethodSql))
                throw new Exception(string.Format("Не определен метод выборки дерева [{0}]", properties.Code));
            // Falls back to the column "link" when the user property is null.
            CloseCode = (SQLCommon.GetUserObjectPropertyValue(properties.Code, "CLOSE_CODE") ?? "link").Trim();
            toolBar = new Toolbar(SQLCommon.GetSystemObjectPropertyValue(properties.Code, "WEB_TOOLBAR")).Buttons;
        }

        /// <summary>
        /// Дерево объекта (код или ссылка s_objects)
        /// </summary>
        public static DocumentTree CreateDocumentTreeFromObjectLink(string link)
        {
            return CreateDocumentTreeFromObjectLink(link, null);
        }

        /// <summary>
        /// Дерево объекта для сохраненной формы linkSF
        /// </summary>
        public static DocumentTree CreateDocumentTreeFromObjectLink(string link, string linkSF)
        {
            return new DocumentTree(ObjectProperties.GetObjectPropertyByObjectLinkCode(link), link, linkSF);
        }

        /// <summary>
        /// Дерево по ссылке навигатора
        /// </summary>
        public static DocumentTree CreateDocumentTreeFromNavLink(string navLink)
        {
            return new DocumentTree(ObjectProperties.GetObjectProperty(navLink), navLink, null);
        }

        public DataTable GetNodeLevel(string parentLink)
        {
            return GetNodeLevel(parentLink, null);
        }

        /// <summary>
        /// Дочерние узлы (колонки: CloseCode, name, image_id, HasChildren, ...), с доп. параметрами справочника
        /// </summary>
        public DataTable GetNodeLevel(string parentLink, string dictionaryAddParameter)
        {
            // When the method text has no "@", it has no parameters yet and @nLink follows a
            // space. Otherwise @nLink follows a comma. For example, "exec p" becomes "exec p
            // @nLink='0'", and "exec p @a=1" becomes "exec p @a=1, @nLink='0'".
            string sql = m_selectMethodSql + (m_selectMethodSql.IndexOf("@") == -1 ? " " : ", ") + "@nLink=" + Literal(parentLink);
            if (!Utils.IsStringEmpty(LinkSF))
                sql += ", @LSF=" + Literal(LinkSF);
            if (!Utils.IsStringEmpty(dictionaryAddParameter))
                sql += ", @cDap=" + Literal(dictionaryAddParameter);
            DataSet ds = SQLCommon.ExecuteDataSet(sql);
            // Holds the table count of the latest call only.
            RetTablesCount = ds.Tables.Count;
            DataTable level = ds.Tables[0];
            // Rows from every loaded level build up here, using the first level's schema, so
            // GetNodeData can find nodes from any level. Loading a level again imports its rows
            // again.
            if (m_nodes == null)
                m_nodes = level.Clone();
            foreach (DataRow row in level.Rows)
                m_nodes.ImportRow(row);
            return level;
        }

        /// <summary>
        /// Строка загруженного узла по значению CloseCode
        /// </summary>
        public DataTable GetNodeData(string nodeLink)
        {
            // Before any level is loaded, returns a table with no columns.
            DataTable result = m_nodes == null ? new DataTable() : m_nodes.Clone();
            if (m_nodes != null)
            {
                // Converting the column to string lets numeric and text CloseCode columns match
                // the trimmed link.
                foreach (DataRow row in m_nodes.Select(string.Format("Convert([{0}], 'System.String') = {1}", CloseCode, Literal((nodeLink ?? "").Trim()))))
                    result.ImportRow(row);
            }
            return result;
        }

        private static string Literal(string value)
        {
            // Doubles quotes and wraps the value, so O'B becomes 'O''B' and null becomes ''.
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }
    }
}
