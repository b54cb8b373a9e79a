/*
 * Holds a document's code, navigator link and node tag, and builds its ObjectProperties and Report
 * at construction. The four constructors differ only in the last argument they pass to the Report
 * constructor. Save then writes two SQL script sets from the Report, plus two SQL strings found
 * through Properties.Code, into WSCache under keys that end with rn. Properties must be set before
 * Save is called, because both SQL lookups read its Code.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace WebDKS
{
    [Serializable]
    public class Document
    {
        #region private

        private string sDocCode;
        private string sDocLink;
        private string sNodeTag;

        private Report _report;
        private ObjectProperties _props;
        /// <summary>
        /// Appended to each cache key in Save. Documents with different values keep separate
        /// entries; documents with equal values share the keys, so the later Save overwrites the
        /// earlier one.
        /// </summary>
        private string rn;

        #endregion

        #region public
        public string dictionaryAddParametr;
        public string LinkSF
        {
            get { return this.sDocLink; }
        }

        public string LinkNode
        {
            get { return this.sNodeTag; }
        }

        /// <summary>
        /// The fields are assigned before the Report is created because the Report receives
        /// LinkNode, which reads sNodeTag. Moving the assignment below the Report line would pass
        /// null.
        /// </summary>
        public Document(string sDocLink, string sDocCode, string sNodeLink, Report.TIP tip, string  rn, string isHeader, string formCode)
        {
            this.rn = rn;
            this.sDocCode = sDocCode;
            this.sDocLink = sDocLink;
            this.sNodeTag = sNodeLink;
           
            // The properties are looked up by the document code, not by the link.
            Properties = ObjectProperties.ObjectPropertyByNavigatorLink(sDocCode);
            report = new Report(sDocCode, this.sDocLink, this.LinkNode, tip, this.rn, isHeader, formCode);
        }

        /// <summary>
        /// Same steps as the first constructor; delEmptyRow is forwarded to the matching Report
        /// overload.
        /// </summary>
        public Document(string sDocLink, string sDocCode, string sNodeLink, Report.TIP tip, string  rn, string isHeader, int delEmptyRow)
        {
            this.rn = rn;
            this.sDocCode = sDocCode;
            this.sDocLink = sDocLink;
            this.sNodeTag = sNodeLink;

            Properties = ObjectProperties.ObjectPropertyByNavigatorLink(sDocCode);
            report = new Report(sDocCode, this.sDocLink, this.LinkNode, tip, this.rn, isHeader, delEmptyRow);
        }

        /// <summary>
        /// Same steps; printOptions is forwarded to the Report overload that takes a DataSet.
        /// </summary>
        public Document(string sDocLink, string sDocCode, string sNodeLink, Report.TIP tip, string rn, string isHeader, DataSet printOptions)
        {
            this.rn = rn;
            this.sDocCode = sDocCode;
            this.sDocLink = sDocLink;
            this.sNodeTag = sNodeLink;

            Properties = ObjectProperties.ObjectPropertyByNavigatorLink(sDocCode);
            report = new Report(sDocCode, this.sDocLink, this.LinkNode, tip, this.rn, isHeader, printOptions);
        }

        /// <summary>
        /// Same steps as the first constructor; linksMDKS is passed to Report as an extra argument.
        /// </summary>
        public Document(string sDocLink, string sDocCode, string sNodeLink, Report.TIP tip, string rn, string isHeader, string formCode, string linksMDKS)
        {
            this.rn = rn;
            this.sDocCode = sDocCode;
            this.sDocLink = sDocLink;
            this.sNodeTag = sNodeLink;

            Properties = ObjectProperties.ObjectPropertyByNavigatorLink(sDocCode);
            report = new Report(sDocCode, this.sDocLink, this.LinkNode, tip, this.rn, isHeader, formCode, linksMDKS);
        }

        public ObjectProperties Properties
        {
            get { return this._props; }
            set { this._props = value; }
        }

        public Report report
        {
            get { return this._report; }
            set { this._report = value; }
        }
        #endregion

        /// <summary>
        /// Reads the SAVE_OBJECT_METHOD_SQL system property for Properties.Code. When the trimmed
        /// code equals the literal 9435, the REPORT_CONTROL_OUT_PARIT object is queried instead.
        /// Properties and its Code must be non-null, or Trim throws.
        /// </summary>
        private string SaveObjectMethodSQL
        {
            get
            {
                if (Properties.Code.Trim() == "9435")
                    return SQLCommon.GetSystemObjectPropertyValue("REPORT_CONTROL_OUT_PARIT", "SAVE_OBJECT_METHOD_SQL");
                return SQLCommon.GetSystemObjectPropertyValue(Properties.Code, "SAVE_OBJECT_METHOD_SQL");
            }
        }

        /// <summary>
        /// Follows the same rule as SaveObjectMethodSQL, including the 9435 substitution, but reads
        /// CHECK_PROC_SQL.
        /// </summary>
        private string CheckProcSQL
        {
            get
            {
                if(Properties.Code.Trim() == "9435")
                    return SQLCommon.GetSystemObjectPropertyValue("REPORT_CONTROL_OUT_PARIT", "CHECK_PROC_SQL");
                return SQLCommon.GetSystemObjectPropertyValue(Properties.Code, "CHECK_PROC_SQL");
            }
        }

        /// <summary>
        /// Сохранение массовых скриптов и скриптов для сервиса
        /// </summary>
        public void Save()
        {
            // With rn "7" the keys are scCreate7, scInsert7, stSave7 and stCheckProc7. Any
            // failure, including one in the two property lookups, is logged and rethrown as a
            // plain Exception that carries only the original message.
            try
            {
                Logger.DEBUG("Начало Document.Save(). Сохранение в сессии");
                    
                WSCache.Set(this.report.SQLScriptsCreate, String.Format("scCreate{0}", rn));
                WSCache.Set(this.report.SQLScriptsInsert, String.Format("scInsert{0}", rn));
                WSCache.Set(this.SaveObjectMethodSQL, String.Format("stSave{0}", rn));
                WSCache.Set(this.CheckProcSQL, String.Format("stCheckProc{0}", rn));


                Logger.DEBUG("Конец Document.Save()");
            }
            catch (Exception ex)
            {
                string message = string.Format("Ошибка сохранения данных (и скриптов) в сессии \r\n Document.Save()\r\n{0}", ex.Message);
                Logger.ERROR(message);
                throw new Exception(message);
            }
        }
    }
}
