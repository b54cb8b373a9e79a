using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.ApplicationBlocks.Data;


namespace WebDKS
{
	/// <summary>
	/// Summary description for DictionaryChoooser.
	/// </summary>
	public partial class DictionaryChooser : System.Web.UI.Page
	{
		private string m_objCode;
		private string m_filterValue;
		private string m_whatPress;
		private string m_objCodeDictionary;
        private string m_allDictionaryAddParameter;
		private string m_currObj;

        /// <summary>
        /// Resolves the class code of the current object. Without a dot, the dictionary is looked
        /// up through dbo.get_val. With a dot, the part after the first dot is used as the object
        /// code ("A.B" uses 'B'). Single quotes are doubled before the value goes into the literal.
        /// </summary>
        private string StObjectCalss
        {
            get
            {
                //если есть таблица, то определяем класс с помощью функции, иначе - по коду объекта
                string cmdText =
                    m_currObj.IndexOf(".") == -1
                    ? String.Format("select code from s_objects where link = (select link_class from s_objects where code=dbo.get_val('{0}', 'DICTIONARY', null))", m_currObj.Replace("'", "''"))
                    : String.Format("select code from s_objects where link = (select link_class from s_objects where code='{0}')", m_currObj.Split('.')[1].Replace("'", "''"));
                try
                {
                    string objectclass = SQLCommon.ExecuteScalar(UserID.ConnString, cmdText);
                    return Utils.IsStringEmpty(objectclass) ? string.Empty : objectclass;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// "dap" is a ';'-separated list of "key,value" entries. The value of the first entry whose
        /// text contains m_currObj is returned: "A,1;B,2;" with m_currObj "B" gives "2". The match
        /// is by substring, so entry order matters.
        /// </summary>
        private string DictionaryAddParameter
        {
            get
            {
                if (Utils.IsStringEmpty(m_allDictionaryAddParameter))
                {
                    return string.Empty;
                }
                string allDictionaryAddParameter = m_allDictionaryAddParameter.TrimEnd(';');
                string[] dicParam = allDictionaryAddParameter.Split(';');
                foreach (string param in dicParam)
                {
                    if (param.IndexOf(m_currObj) != -1)
                    {
                        return param.Split(',')[1];
                    }
                }
                return string.Empty;
            }
        }

		protected void Page_Load(object sender, System.EventArgs e)
		{
			m_objCode				= Request.QueryString["objcode"];
			m_filterValue			= Request.QueryString["value"];
			m_whatPress				= Request.QueryString["whatpress"];
			m_objCodeDictionary		= Request.QueryString["dict"];
            m_allDictionaryAddParameter = Request.QueryString["dap"];
			// objcode can carry several ';'-separated codes; only the first is treated as the
			// current object.
			m_currObj				= m_objCode.Split(';')[0];
            string m_dicAddParameter = DictionaryAddParameter;

			string caseValue = StObjectCalss;

			// REPORT_SVOD is matched against the whole objcode and forces the tree chooser,
			// whatever class was looked up.
			caseValue = (m_objCode == "REPORT_SVOD") ? "CLASS_SQLTREE_GROUP" : caseValue;
        
			// An empty class and any class other than CLASS_SQLTREE_GROUP both open
			// DictionaryInput.aspx with values passed through WSCache. The tree chooser gets them
			// in its query string instead.
			switch(caseValue)
			{
				case "":
                    WSCache.Set(m_currObj, "objCode");
                    WSCache.Set(m_filterValue, "FilterValue");
                    WSCache.Set(m_objCodeDictionary, "objCodeDictionary");
                    WSCache.Set(m_whatPress, "WhatPress");
                    WSCache.Set(m_dicAddParameter, "DictionaryAddParameter");
					this.Response.Redirect("DictionaryInput.aspx");
					break;
				case "CLASS_SQLTREE_GROUP":

                    string objLink = "";

                    // REPORT_SVOD takes its link from REPORT_NEW_FORM; any other object takes it
                    // from its dictionary. objLink stays "" when the query returns nothing.
                    string getLinkClass = (m_objCode == "REPORT_SVOD") ?
                        "select dbo.obj_id('REPORT_NEW_FORM')" :
                        String.Format("select dbo.obj_id(dbo.get_val('{0}', 'DICTIONARY', null))", m_currObj.Replace("'", "''"));
                    try
                    {
                        string retVal = SQLCommon.ExecuteScalar(UserID.ConnString, getLinkClass);
                        objLink = Utils.IsStringEmpty(retVal) ? objLink : retVal;
                    }
                    catch (Exception ex) 
                    {
                        throw ex;
                    }

                    string param = String.Format(
                        "objCode={0}&FilterValue={1}&objCodeDictionary={2}&WhatPress={3}&objLink={4}&DictionaryAddParameter={5}",
                        m_currObj, m_filterValue, m_objCodeDictionary, m_whatPress, objLink, m_dicAddParameter);
					this.Response.Redirect("TreeDictionaryInput.aspx?" + param);
					break;
				default:
                    WSCache.Set(m_currObj, "objCode");
                    WSCache.Set(m_filterValue, "FilterValue");
                    WSCache.Set(m_objCodeDictionary, "objCodeDictionary");
                    WSCache.Set(m_whatPress, "WhatPress");
                    WSCache.Set(m_dicAddParameter, "DictionaryAddParameter");
					this.Response.Redirect("DictionaryInput.aspx");
					break;
			}
		}

		#region Web Form Designer generated code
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
