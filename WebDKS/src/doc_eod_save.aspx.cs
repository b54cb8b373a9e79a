/*
 * Builds export packages for the documents listed in the stLink query value and, depending on
 * nMode, offers them for download or drives signing in the browser through an XCrypt OBJECT
 * element. On the first request Page_Load reads the signing algorithm, then either calls
 * signDocList (mode 3) or formTextFile (mode 4), or runs Initialize and RequestData and then
 * builds FoxPro tables through VFPOLEDB, archives them with arj32 and emits a download link (mode
 * 1) or a signing script (mode 2). The generated script posts the page back; on postback the
 * cached algorithm and password are read again, and mode 3 stores the collected signatures through
 * a stored procedure. Fields such as docCode, xmlDoc, _hedTables, DS and the file names are shared
 * state filled by earlier steps and read by later ones, so Initialize must run before RequestData
 * and both before table building.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Text;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;


namespace WebDKS
{
	/// <summary>
	/// Page whose behaviour is chosen by the nMode query value (1 to 4) and by whether the request
	/// is a postback; it needs session state because folders, URLs and cache entries are keyed by
	/// the session.
	/// </summary>
	public class doc_eod_save : System.Web.UI.Page, IRequiresSessionState
	{
		protected System.Web.UI.WebControls.Label lbInfo;
		protected System.Web.UI.WebControls.HyperLink hlDownLoad;
		protected System.Web.UI.WebControls.Label lbObj;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		/// <summary>
		/// Typed accessor for the request's profile, cast to DefaultProfile.
		/// </summary>
		new protected System.Web.Profile.DefaultProfile Profile { get { return (System.Web.Profile.DefaultProfile)Context.Profile; } }
        /// <summary>
        /// Typed accessor for the running application object, cast to the generated global class.
        /// </summary>
        protected new ASP.global_asax ApplicationInstance { get { return (ASP.global_asax)Context.ApplicationInstance; } }

		/// <summary>
		/// One column description read from a Column node of the configuration; type and length are
		/// kept as strings because they are pasted straight into the create table statement.
		/// </summary>
		[Serializable] protected struct HColumns
		{
			public int order;
			public string type;
			public string length;
			public string desc;
			public string name;
		}

		/// <summary>
		/// One table description read from a Tables/Table node; columns keep document order, which
		/// is the order used when the table is created and when rows are copied by position.
		/// </summary>
		[Serializable] protected struct HTables
		{
			public string name;
			public string desc;
			public HColumns[] columns;
		}
		/// <summary>
		/// Result sets returned by the SQL stored procedures; in modes 1 and 2 table 0 lists the
		/// names of the tables that follow.
		/// </summary>
		protected DataSet DS = new DataSet();
		/// <summary>
		/// FoxPro tables created under the session folder and filled from DS before being written
		/// back through the OLE DB adapter.
		/// </summary>
		protected DataSet DSF = new DataSet();
		protected XmlDocument xmlConfig = new XmlDocument();

		protected string docCode;
		protected string docName;
        /// <summary>
        /// Signing algorithm code: 1 by default, 3 when the options table reports TypeECP 2; cached
        /// under "algoCrypt" so the postback can read it.
        /// </summary>
        private int m_algoCrypt = 1;
        protected string outputType;
		protected string siteURL;
		protected string sitePATH;
		protected string virtualPath;
		protected string phisicalPath;
		protected string fileNameDown;
		protected string fileNameServer;
		protected string pathtosave;
		protected string emailserver;

		protected string fileNameDBF;
		protected XmlNode xmlDoc;
		protected HTables[] _hedTables;

		/// <summary>
		/// Select statements of the FoxPro tables, stored by the same index as _hedTables so the
		/// update loop can rebuild each adapter select.
		/// </summary>
		private string[] m_foxSelTables;
		private UserID m_uid;
		private int m_mode;
        /// <summary>
        /// Rows of dbo.I_REPORT_OPTIONS_ECP; only row 0 is read, for TypeECP and optionally OID.
        /// </summary>
        private DataTable m_ecpOptions;

		

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Responses are built per request and per session, so caching is turned off.
			Page.Response.Cache.SetCacheability(HttpCacheability.NoCache); 

			m_uid = UserID.Current;
			// A missing nMode value throws here before any work is done; Convert.ToInt16 also
			// throws on a non-numeric value.
			m_mode = Convert.ToInt16(Request.QueryString["nMode"].ToString());

			if(!IsPostBack)
			{
				// Per-session folder under the user area; signDocList writes its .dat files to the
				// physical form and the script reads them through the virtual form.
				virtualPath  = PathProvider.Current.MapUserVirtual(string.Format("eod/{0}", Session.SessionID));
				phisicalPath = PathProvider.Current.MapUserPhisical(string.Format(@"eod\{0}", Session.SessionID));

				string host = Request.ServerVariables["SERVER_NAME"];
				string port = Request.ServerVariables["SERVER_PORT"];
				string urlsite = Request.ServerVariables["URL"];
				// First segment of the requested URL, e.g. "/WebDKS/doc_eod_save.aspx" gives
				// "WebDKS"; it is only used when the application is not at the site root.
				string appName = urlsite.TrimStart('/').Split('/')[0];
                
				bool bSubWeb = Request.ApplicationPath == "/" || Request.ServerVariables["APPL_MD_PATH"].ToLower().EndsWith("/root");
				siteURL = (bSubWeb) ? 
					string.Format("http://{0}:{1}", host, port) :
					string.Format("http://{0}:{1}/{2}", host, port, appName);
				
				// Output folder for DBF files, archives and text packages, below the page folder
				// and named by session ID.
				sitePATH = string.Format("{0}/eod/{1}", Server.MapPath(""), Session.SessionID);
                m_ecpOptions = SQLCommon.ExecuteDataTable("select * from dbo.I_REPORT_OPTIONS_ECP");
                if (m_mode == 2 || m_mode == 3)
                {
                    int algoCrypt;
                    try
                    {
                        // TryParse leaves 0 on a non-numeric value, and an empty options table
                        // makes Rows[0] throw; both cases end with algorithm 1 below.
                        int.TryParse(m_ecpOptions.Rows[0]["TypeECP"].ToString(), out algoCrypt);
                    }
                    catch (Exception)
                    {
                        algoCrypt = 1;
                    }
                    // Only TypeECP 2 maps to code 3; every other value, including 0 from a failed
                    // parse, maps to 1.
                    m_algoCrypt = algoCrypt == 2 ? 3 : 1;
                    // The postback branch unboxes this cache entry, so modes 2 and 3 must pass
                    // through here before posting back.
                    WSCache.Set(m_algoCrypt, "algoCrypt");
                }
				if(m_mode == 3)
				{
					// Mode 3 signs each document separately and skips the table and archive
					// building below.
					Directory.CreateDirectory(sitePATH);
					signDocList();	
					return;
				}
				if(m_mode == 4)
				{
					// Mode 4 builds a single text package through formTextFile instead of DBF
					// tables.
					Directory.CreateDirectory(sitePATH);
					formTextFile();	
					return;
				}
					
				try
				{
					this.Initialize();
				}
				catch (Exception ee)
				{
					// The step name is appended to HelpLink before rethrowing, so the error page
					// can show where the failure happened.
					ee.HelpLink += "<br>ERROR: Initialize: " + ee.Message;
					throw;
				}
				try
				{
					// Needs docCode and xmlDoc set by Initialize; fills DS and the output file
					// names used below.
					this.RequestData();
				}
				catch (Exception e1)
				{
					e1.HelpLink += "<br>ERROR: SQL: " + e1.Message;
					throw;
				}

				// создаем папку в корне сессии
				Directory.CreateDirectory(sitePATH + "/" + fileNameDown);
				
				// создаем все таблицы
				OleDbConnection MyConnection =
					new OleDbConnection("Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + sitePATH + "/" + fileNameDown + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False");
				// The connection is first opened and closed with MACHINE collation, then reopened
				// below with RUSSIAN collation for creating and filling the tables.
				MyConnection.Open();
				MyConnection.Close();
				MyConnection.ConnectionString =
					"Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + sitePATH + "/" + fileNameDown + ";Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False";
				OleDbCommand MyCommand = new OleDbCommand();
				OleDbCommand MyCommandSel = new OleDbCommand();
				OleDbDataAdapter MyDataAdapter = new OleDbDataAdapter();
				
				MyConnection.Open();
				MyCommand.Connection = MyConnection;
				MyCommandSel.Connection = MyConnection;
				// AddWithKey makes Fill bring the key and schema of the new empty tables into DSF,
				// which the command builder needs later.
				MyDataAdapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
				// Tables are added to DSF in the same order as _hedTables, so index i in DSF,
				// m_foxSelTables and _hedTables refers to the same table.
				m_foxSelTables = new string[_hedTables.Length];
				for (int i = 0; i < _hedTables.Length; i++)
				{
					// Builds the DDL from the configuration, e.g. a table "[PLAT]" with columns
					// NAME C 20 and SUM N 10 gives "create table [PLAT] (NAME C(20), SUM N(10))".
					string strSQL = string.Format("create table {0} (", _hedTables[i].name);
					for (int j = 0; j < _hedTables[i].columns.Length; j++)
					{
						if (j != 0) strSQL += ", ";
						strSQL += string.Format("{0} {1}({2})", _hedTables[i].columns[j].name, _hedTables[i].columns[j].type, _hedTables[i].columns[j].length);
					}
					strSQL += ")";
					MyCommand.CommandText = strSQL;
					MyCommand.CommandTimeout = UserID.CmdTimeout;
					MyCommand.ExecuteNonQuery();

					string strSql = string.Format("select * from {0}", _hedTables[i].name);
					MyCommandSel.CommandText = strSql;
					MyCommandSel.CommandTimeout = UserID.CmdTimeout;
					MyDataAdapter.SelectCommand = MyCommandSel;
					m_foxSelTables[i] = strSql;
					// Fill on the just-created table adds an empty DataTable to DSF carrying its
					// schema.
					MyDataAdapter.Fill(DSF, _hedTables[i].name);
				}
				MyConnection.Close();

				// Table 0 of DS names the result sets that follow: row k names table k+1, e.g.
				// rows "A","B" rename Tables[1] to A and Tables[2] to B.
				int ts=1;
				foreach(DataRow dr in DS.Tables[0].Rows)
				{
					try
					{
						// Renaming errors, such as more rows than tables or a repeated name, are
						// swallowed and that table keeps its default name.
						DS.Tables[ts++].TableName = dr[0].ToString(); 
					}
					catch(Exception){}
				}

				// заполняем пустые таблицы данными
				for (int j = 0; j < DSF.Tables.Count; j++)
				{
					string str = DSF.Tables[j].TableName.ToString();
					// Only FoxPro tables whose name matches a renamed SQL result set receive rows;
					// the others stay empty.
					if (DS.Tables[str] != null)
					{
						foreach(DataRow dr in DS.Tables[str].Rows)
						{
							DataRow dr_in = DSF.Tables[j].NewRow();
							// Values are copied by column position, so the SQL result set must
							// list its columns in the same order as the configuration, and the
							// FoxPro table must have at least as many columns.
							for(int k=0;k<DS.Tables[str].Columns.Count;k++)
							{
								// The SQL column length is carried over to the FoxPro column, so a
								// value longer than the FoxPro column definition fails on the row.
								DSF.Tables[j].Columns[k].MaxLength = DS.Tables[str].Columns[k].MaxLength;
								dr_in[k] = dr[k];
							}
							DSF.Tables[j].Rows.Add(dr_in);
						}
					}
				}

				// сохраняем таблицы конечные таблицы
				OleDbCommandBuilder myOleB = new OleDbCommandBuilder(MyDataAdapter);

				for (int j = 0; j < DSF.Tables.Count; j++)
				{
					MyCommandSel.CommandText = m_foxSelTables[j];
					MyDataAdapter.SelectCommand = MyCommandSel;
					MyCommandSel.CommandTimeout = UserID.CmdTimeout;
					myOleB.RefreshSchema();
					// Every copied row is in the Added state, so Update issues one insert per row
					// into the DBF file.
					MyDataAdapter.Update(DSF, DSF.Tables[j].TableName.ToString());
				}
				DSF.AcceptChanges();
				MyConnection.Close();
				for(int i=0; i < _hedTables.Length; i ++)
				{
					// The file name drops the first and last character of the table name, e.g.
					// "[PLAT]" gives "PLAT.dbf"; table names therefore need one wrapping character
					// on each side.
					fileNameDBF = sitePATH + "/" + fileNameDown + "/" + _hedTables[i].name.ToString().Substring(1,_hedTables[i].name.ToString().Length-2) + ".dbf";
					// Разблокируем и перезаписываем таблицу
					if (System.IO.File.Exists(fileNameDBF))
					{
						// Both streams allow shared read and write; FileMode.CreateNew throws if a
						// "tmp" copy is already there.
						FileStream fso = System.IO.File.Open(fileNameDBF, FileMode.Open, FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
						FileStream fs = System.IO.File.Open(fileNameDBF + "tmp", FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);

						byte[] b = new byte[1001];
						int NewByteCount = 0;
						bool firsttime = true;

						// Copies the file in 1000-byte chunks; in the first chunk only, byte 29 is
						// set to 201 before it is written.
						while ((NewByteCount = fso.Read(b,0,1000)) > 0) 
						{
							if (firsttime)
							{
								b[29]= 201;
								firsttime = false;
							}
							fs.Write(b,0,NewByteCount);
						}
						fs.Close();
						fso.Close();
					}
				}

				for(int i=0; i < _hedTables.Length; i ++)
				{
					fileNameDBF = sitePATH + "/" + fileNameDown + "/" + _hedTables[i].name.ToString().Substring(1,_hedTables[i].name.ToString().Length-2) + ".dbf";
					// File.Move throws when the tmp copy is missing, so each table's DBF must have
					// been found by the previous loop.
					System.IO.File.Delete(fileNameDBF);
					System.IO.File.Move(fileNameDBF + "tmp", fileNameDBF);
					System.IO.File.Delete(fileNameDBF + "tmp");
				}

                // Packs every file in the package folder into one ARJ archive; mode 1 names it
                // after fileNameDown, the signing mode after fileNameServer.
                Process myProcess = new Process();
                try
				{
					myProcess.StartInfo.FileName = "arj32";
					if (m_mode == 1)
						myProcess.StartInfo.Arguments = "a -e " + sitePATH + "/" + fileNameDown + "/" + fileNameDown + ".arj " + sitePATH + "/" + fileNameDown + "/*.*";
					else
						myProcess.StartInfo.Arguments = "a -e " + sitePATH + "/" + fileNameDown + "/" + fileNameServer + ".arj " + sitePATH + "/" + fileNameDown + "/*.*";

					myProcess.StartInfo.RedirectStandardOutput = true;
					myProcess.StartInfo.UseShellExecute = false;
					myProcess.StartInfo.CreateNoWindow = true;

					myProcess.Start();
					// Standard output is redirected, so it is read to the end before waiting,
					// otherwise a full pipe could keep the process from exiting.
					myProcess.StandardOutput.ReadToEnd();
					myProcess.WaitForExit();
					myProcess.Close();
				}
				catch (Exception ex)
				{
					// An archiving failure is only shown to the user; the page still goes on to
					// build the link or signing script.
					lbInfo.Text = "cmd line error: " + ex.Message;
				}				
				
				StringBuilder sb = new StringBuilder();

				// Mode 1 shows a download link to the archive; an empty Execute function is still
				// registered so the page script finds one.
				if (m_mode == 1)
				{
					lbInfo.Text += "Файл с документами \"" + docName + "\" сформирован.<br>";
					hlDownLoad.Text = "Скачать файл.";
					hlDownLoad.NavigateUrl = siteURL + "/eod/" + Session.SessionID + "/" + fileNameDown + "/" + fileNameDown + ".arj";
				    
					sb.Append("<script>");
					sb.Append("function Execute(){");
					sb.Append("};");
					sb.Append("</script>");
				}
				else
				{
					lbInfo.Text += "Документы подготовлены к подписыванию.<br>";
					// Places the hidden XCrypt object, with its code base and the CLSID taken from
					// the CLSID application setting.
					lbObj.Text += string.Format("<OBJECT id=\"XCrypt\" style='DISPLAY: none' height='32' width='32' codeBase='{0}' classid='CLSID:{1}'></OBJECT>", Utils.GetXcryptCodeBase(Server, Request), System.Configuration.ConfigurationManager.AppSettings["CLSID"]);

					sb.Append("<script>");
					sb.Append("function Execute(){ /*debugger*/ ");
					sb.Append("document.title.innerHTML=\"Подписывание выделенных документов\";\n");
					// URL of the registry page for the package, opened in a new window so the user
					// can see what is being signed.
					string strRegistry = string.Format("{0}/eod/{1}/{2}/{3}.htm", siteURL, Session.SessionID, fileNameDown, fileNameServer);
					sb.Append("var paramObj=new Object(); paramObj.registry='"+strRegistry+"';");
					sb.Append(string.Format("window.open('{0}', '_blank', '');", strRegistry));
					string keyid = null;

                    // Picks the key identifier: the certificate name from the database, or the
                    // cached password for code 2.
                    switch (m_algoCrypt)
					{
						case 1:
							keyid = get_keyid();
							break;
						case 2:
							keyid = WSCache.Get("signPassword") as string;
							break;
						default:
							keyid = get_keyid();
							break;
					}
							
					// The password box is prefilled with the key identifier; when it is non-empty
					// Sign runs straight away without user input.
					sb.Append(string.Format("document.all['lbInfo'].innerHTML = \"Пароль: <input type='password' name='passw' id='passw' onkeypress='checkKey()' value='{0}'><br><input type='button' name='bSign' id='bSign' value='Подписать' onclick='Sign()'><input type='button' name='bCancel' id='bCancel' value='Отменить' onclick='window.close()'><br>\"\n", keyid));
					sb.Append("document.all['passw'].focus();");
					sb.Append("document.all['passw'].select();");
					if (keyid != "" && keyid != null)
					{
						sb.Append("Sign(); ");
					}
					sb.Append("}; ");
					sb.Append("function Sign(){ ");
					sb.Append("var ret = 'gg';\n");

				    // Value passed as the last ExecuteURL argument: 0 for algorithm code 2, 1 for
				    // every other code.
				    int secondet = m_algoCrypt == 1 ? 1 : (m_algoCrypt == 2 ? 0 : 1);
				    // ExecuteURL receives the archive URL, the target path built from pathtosave
				    // plus fileNameServer with backslashes doubled for the JavaScript literal, the
				    // mail server, the key (fixed or read from the password box) and the flag
				    // above; a return of 0 submits the form.
				    sb.Append(string.Format("if (ret != '') var ret = document.all['XCrypt'].ExecuteURL('{0}/eod/{1}/{2}/{3}.arj', '{4}.arj', '{5}',{6}, {7}); ", siteURL, Session.SessionID, fileNameDown, fileNameServer, pathtosave.Replace(@"\", @"\\")+fileNameServer, emailserver, (keyid == "" || keyid==null) ? "document.all['passw'].value" : "'" + keyid + "'",secondet));	
					sb.Append("if (ret == 0) document.Form1.submit();");
					sb.Append("}; ");
					sb.Append("function checkKey(){ ");
					sb.Append("if (window.event.keyCode == 13){");
					sb.Append("event.returnValue=false;");
					sb.Append("document.all['bSign'].click();");
					sb.Append("}");
					sb.Append("};");
					sb.Append("</script>");
				}
				
				RegisterStartupScript("ss", sb.ToString());

				return;
			}
			else // ------------------ передача документов на транспортное кодирование ----------------
			{
				// The first posted password is stored in the session cache and reused by later
				// requests.
				string password = WSCache.Get("signPassword") as string;
				if (Utils.IsStringEmpty(password))
					WSCache.Set(Request.Form["passw"].ToString(), "signPassword");

                // Unboxing throws if the algorithm was not cached during the first request of
                // modes 2 or 3.
                m_algoCrypt = (int)WSCache.Get("algoCrypt");
				// In mode 2 signing and sending were done by the control, so the postback only
				// closes the window.
				if (m_mode == 2)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append("<script>");
					sb.Append("function Execute(){ /*debugger;*/");
					sb.Append("window.close();");
					sb.Append("}");
					sb.Append("</script>");
					RegisterStartupScript("ss", sb.ToString());
					return;
				}
				if (m_mode == 3)
				{
					docCode = Convert.ToString(Request.QueryString["stDocument"]);
					string[] stLinks = new string[Request.QueryString["stLink"].Split(',').Length];
					// Ids in stLink must match the hidden fields link{id} written by signDocList,
					// because each signature is read from Request.Form by that name.
					stLinks = Request.QueryString["stLink"].Split(',');

					XmlDocument xmlLinks = new XmlDocument();
					XmlElement root = xmlLinks.CreateElement("Links");
					XmlAttribute xmlatr;
					foreach (string stLink in stLinks)
					{
						// Each entry becomes a Link element with Link and Signature attributes,
						// e.g. "12,15" gives two Link elements with ids 12 and 15 and their posted
						// signatures.
						XmlElement linkNode = xmlLinks.CreateElement("Link"); 
						xmlatr = xmlLinks.CreateAttribute("Link");
						xmlatr.Value = stLink;
						linkNode.Attributes.Append(xmlatr); 
						xmlatr = xmlLinks.CreateAttribute("Signature");
						xmlatr.Value = Request.Form["link" + stLink];
						linkNode.Attributes.Append(xmlatr); 
						root.AppendChild(linkNode); 
					}
					xmlLinks.AppendChild(root);

					string sMessage;
					using(var con = SQLCommon.NewSqlConnection())
					{
                        // Code 3 stores the signatures through dbo.web_sign_add_stamp_time, code 1
                        // through web_sign_DocsSign; any other code raises an error.
                        switch (m_algoCrypt)
						{
                            case 3:
                                var procParams = new SqlCommand("dbo.web_sign_add_stamp_time", con);
                                procParams.CommandType = CommandType.StoredProcedure;
                                procParams.CommandTimeout = UserID.CmdTimeout;

                                procParams.Parameters.Add(new SqlParameter("@cDocCode", SqlDbType.VarChar, 100));
                                procParams.Parameters["@cDocCode"].Direction = ParameterDirection.Input;
                                procParams.Parameters["@cDocCode"].Value = docCode;
                                procParams.Parameters.Add(new SqlParameter("@xmlLinks", SqlDbType.Text));
                                procParams.Parameters["@xmlLinks"].Direction = ParameterDirection.Input;
                                // The XML text is prefixed with a windows-1251 declaration before
                                // being passed as the @xmlLinks text parameter.
                                procParams.Parameters["@xmlLinks"].Value = xmlLinks.OuterXml.Insert(0, "<?xml version=\"1.0\" encoding=\"windows-1251\" ?>");
                                procParams.Parameters.Add(new SqlParameter("@out", SqlDbType.VarChar, 100));
                                procParams.Parameters["@out"].Direction = ParameterDirection.Output;
                                procParams.ExecuteNonQuery();
                                // The @out text from the procedure becomes the message shown to
                                // the user above an OK button.
                                sMessage = procParams.Parameters["@out"].Value + "<br>";
                                break;
                            case 1:
                                var cmd = new SqlCommand("web_sign_DocsSign", con);
                                cmd.CommandType = CommandType.StoredProcedure;
                                cmd.CommandTimeout = UserID.CmdTimeout;

                                cmd.Parameters.Add(new SqlParameter("@cDocCode", SqlDbType.VarChar, 100));
                                cmd.Parameters["@cDocCode"].Direction = ParameterDirection.Input;
                                cmd.Parameters["@cDocCode"].Value = docCode;
                                cmd.Parameters.Add(new SqlParameter("@xmlLinks", SqlDbType.Text));
                                cmd.Parameters["@xmlLinks"].Direction = ParameterDirection.Input;
                                cmd.Parameters["@xmlLinks"].Value = xmlLinks.OuterXml.Insert(0, "<?xml version=\"1.0\" encoding=\"windows-1251\" ?>");
                                cmd.Parameters.Add(new SqlParameter("@out", SqlDbType.VarChar, 100));
                                cmd.Parameters["@out"].Direction = ParameterDirection.Output;
                                cmd.ExecuteNonQuery();
                                sMessage = cmd.Parameters["@out"].Value + "<br>";
                                break;
                            
							case 2:
                            default:
								throw new Exception("Неизвестный алгоритм шифрования: " + m_algoCrypt);
						}
					}
					
					StringBuilder sb = new StringBuilder();
					sb.Append("<script>");
					sb.Append("function Execute(){ /*debugger*/ \n");
                    sb.Append(string.Format("document.all['lbInfo'].innerHTML = \"{0}<br><input type='button' name='bOK' value='ОК' onclick='window.close()'><br>\"\n", sMessage));
					sb.Append("document.all['bOK'].focus();");
					sb.Append("}");
					sb.Append("</script>");
					RegisterStartupScript("ss", sb.ToString());
					return;
				}

			}
		}

		/// <summary>
		/// Loads the document description for docCode from xml/Config.xml, attaches the requested
		/// links to it and fills _hedTables; RequestData and the table building rely on the
		/// results.
		/// </summary>
		protected void Initialize()
		{
			try
			{
				docCode = Convert.ToString(Request.QueryString["stDocument"]);
                // With no resolver, loading the configuration does not fetch external resources.
                xmlConfig.XmlResolver = null;
                xmlConfig.Load(Server.MapPath("xml/Config.xml"));
				// Selects the Doc element having a protocol whose Koddok code equals docCode; a
				// missing entry raises a message naming the code.
				xmlDoc = xmlConfig.SelectSingleNode(
					string.Format("Documents/Doc[Protocols/Protocol/Koddok/@Code='{0}']", docCode));
				if (xmlDoc == null)
					throw new Exception(string.Format("Не найден документ: <b>{0}</b> в файле конфигурации Config.xml", docCode));
					
				// Reads the Desc attribute of the matching Koddok as the document name; throws if
				// that attribute is absent.
				docName	= xmlDoc.SelectSingleNode(string.Format("Protocols/Protocol/Koddok[@Code='{0}']/@Desc", docCode)).Value.ToString();
                // создание элемента линковки

				XmlElement linkNode =xmlConfig.CreateElement("Links");

				if (Request.QueryString["stLink"] == null)
					throw new Exception("не заданы линки документов");
				
				string[] stLinks = new string[Request.QueryString["stLink"].Split(',').Length];
				stLinks = Request.QueryString["stLink"].Split(',');
				
				try
				{
					foreach(string stLink in stLinks)
					{
						XmlElement childLinkNode = xmlConfig.CreateElement("Link"); 
						XmlAttribute xmlatr = xmlConfig.CreateAttribute("Link");
						xmlatr.Value = stLink;
						childLinkNode.Attributes.Append(xmlatr); 
						linkNode.AppendChild(childLinkNode); 
					}
                }
                catch(Exception eE)
				{
					throw new Exception("Ошибка при получении линка <b>" + Request.QueryString["stLink"] + "</b> Message: "  + eE.Message);
				}
				// The Links element is added to the in-memory Doc node, so the XML sent to
				// web_eod_save carries the selected document links.
				xmlDoc.AppendChild(linkNode);

				XmlNodeList TablesList = xmlDoc.SelectNodes("Tables/Table");
				if(TablesList == null)
					throw new Exception("Не найден раздел с описанием таблиц");
				
				_hedTables = new HTables[TablesList.Count];
				
				for (int i = 0; i  < TablesList.Count; i++)
				{
					// A missing Name or Desc attribute on a Table, or a missing attribute on a
					// Column, makes .Value throw on null.
					_hedTables[i].name = TablesList[i].SelectSingleNode("@Name").Value;
					_hedTables[i].desc = TablesList[i].SelectSingleNode("@Desc").Value;

					XmlNodeList recList = TablesList[i].SelectNodes("Column");
					_hedTables[i].columns  = new HColumns[recList.Count];
					for (int j = 0; j < recList.Count; j++)
					{
						// Convert.ToInt16 throws on a non-numeric Order value.
						_hedTables[i].columns[j].order  = Convert.ToInt16(recList[j].SelectSingleNode("@Order").Value);
						_hedTables[i].columns[j].type   = recList[j].SelectSingleNode("@Type").Value;
						_hedTables[i].columns[j].length = recList[j].SelectSingleNode("@Length").Value;
						_hedTables[i].columns[j].desc   = recList[j].SelectSingleNode("@Desc").Value;
						_hedTables[i].columns[j].name   = recList[j].SelectSingleNode("@Name").Value;
					}
				}
						
			}
			catch(Exception e1)
			{
				throw e1;
			}
		}

		/// <summary>
		/// Runs web_eod_save for docCode and the extended Doc XML, filling DS with its result sets
		/// and reading four output values.
		/// </summary>
		protected void RequestData()
		{
			using(var con = SQLCommon.NewSqlConnection())
			{
                var cmd = new SqlCommand("web_eod_save", con);
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandTimeout = UserID.CmdTimeout;

				cmd.Parameters.Add(new SqlParameter("@cTable", SqlDbType.VarChar, 100));
				cmd.Parameters["@cTable"].Direction = ParameterDirection.Input;
				cmd.Parameters["@cTable"].Value = "test";

				cmd.Parameters.Add(new SqlParameter("@cDocCode", SqlDbType.VarChar, 100));
				cmd.Parameters["@cDocCode"].Direction = ParameterDirection.Input;
				cmd.Parameters["@cDocCode"].Value = docCode;

				cmd.Parameters.Add(new SqlParameter("@xmlconfig", SqlDbType.NText));
				cmd.Parameters["@xmlconfig"].Direction = ParameterDirection.Input;
				// The Doc XML with its Links element is sent as NText, prefixed with a
				// windows-1251 declaration.
				cmd.Parameters["@xmlconfig"].Value = xmlDoc.OuterXml.Insert(0, "<?xml version=\"1.0\" encoding=\"windows-1251\" ?>");

				cmd.Parameters.Add(new SqlParameter("@filenameload", SqlDbType.VarChar, 100));
				cmd.Parameters["@filenameload"].Direction = ParameterDirection.Output;

				cmd.Parameters.Add(new SqlParameter("@filenameserver", SqlDbType.VarChar, 100));
				cmd.Parameters["@filenameserver"].Direction = ParameterDirection.Output;

				cmd.Parameters.Add(new SqlParameter("@pathtosave", SqlDbType.VarChar, 500));
				cmd.Parameters["@pathtosave"].Direction = ParameterDirection.Output;
				
				cmd.Parameters.Add(new SqlParameter("@emailserver", SqlDbType.VarChar, 100));
				cmd.Parameters["@emailserver"].Direction = ParameterDirection.Output;
				
                SqlDataAdapter MyDataAdapter = new SqlDataAdapter(cmd);
				try
				{
					// Fill reads every result set into DS; SQL errors are collected into HelpLink
					// with line, source and procedure before rethrowing.
					MyDataAdapter.Fill(DS);
				}
				catch (SqlException sE)
				{
					string SQLErr = "";
					foreach (SqlError err in sE.Errors)
					{
						SQLErr += string.Format("Message: {0} LineNumber: {1}  Source: {2} Procedure: {3} <br>", err.Message, err.LineNumber, err.Source, err.Procedure);	
                    }
					sE.HelpLink += "<br>" + SQLErr;
					throw sE;

				}
				// A NULL output value becomes an empty string through ToString, which the checks
				// below treat as missing.
				fileNameDown   = cmd.Parameters["@filenameload"].Value.ToString();
				fileNameServer = cmd.Parameters["@filenameserver"].Value.ToString();
				pathtosave	   = cmd.Parameters["@pathtosave"].Value.ToString();
				emailserver	   = cmd.Parameters["@emailserver"].Value.ToString();
				// Only the signing modes need the server file name, receive path and mail address;
				// every mode needs the download name.
				if( m_mode != 1 )
				{
					if (fileNameServer == null || fileNameServer == "") throw new Exception("Процедура вернула некорректное имя файла для отправки на сервер связи");
					if (pathtosave == null || pathtosave == "")  throw new Exception("Не задана настройка \"Путь к файлам приема\"");
					if (emailserver == null || emailserver == "")  throw new Exception("Не задана настройка \"E-Mail почтового робота\"");
				}
				if (fileNameDown   == null || fileNameDown   == "") throw new Exception("Процедура вернула некорректное имя файла для сохранения");
			}

		}
		
		/// <summary>
		/// Prepares per-document signing: gets each document's text from web_sign_DocsList, writes
		/// it to a .dat file and emits a script that signs every file in turn and posts the
		/// signatures back.
		/// </summary>
		private void signDocList()
		{
			docCode = Convert.ToString(Request.QueryString["stDocument"]);

			if (Request.QueryString["stLink"] == null)
				throw new Exception("не заданы линки документов");

			string[] stLinks = new string[Request.QueryString["stLink"].Split(',').Length];
			stLinks = Request.QueryString["stLink"].Split(',');

			XmlDocument xmlLinks = new XmlDocument();
			XmlElement root = xmlLinks.CreateElement("Links");
			XmlAttribute xmlatr;
			foreach (string stLink in stLinks)
			{
				XmlElement linkNode = xmlLinks.CreateElement("Link"); 
				xmlatr = xmlLinks.CreateAttribute("Link");
				xmlatr.Value = stLink;
				linkNode.Attributes.Append(xmlatr); 
				root.AppendChild(linkNode); 
			}
			xmlLinks.AppendChild(root);

			using(var con = SQLCommon.NewSqlConnection())
			{
                string kid;
                int algo;
                string ssp;
				// Chooses the key identifier and the algorithm number passed to the control: code
				// 1 gives 1, code 2 gives 0 with the cached password, code 3 gives 5, any other
				// code 1.
				switch (m_algoCrypt)
				{
					case 1:
						kid = get_keyid();
						algo=1;
						ssp="web_sign_DocsList";
						break;
					case 2:
						kid = WSCache.Get("signPassword") as string;
						algo=0;
						ssp="web_sign_DocsList";
						break;
					case 3:
						kid = get_keyid();
						algo=5;
						ssp="web_sign_DocsList";
						break;
					default:
						kid = get_keyid();
						algo=1;
						ssp="web_sign_DocsList";
						break;
				}
                var cmd = new SqlCommand(ssp, con);
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandTimeout = UserID.CmdTimeout;

				cmd.Parameters.Add(new SqlParameter("@cDocCode", SqlDbType.VarChar, 100));
				cmd.Parameters["@cDocCode"].Direction = ParameterDirection.Input;
				cmd.Parameters["@cDocCode"].Value = docCode;
				cmd.Parameters.Add(new SqlParameter("@xmlLinks", SqlDbType.Text));
				cmd.Parameters["@xmlLinks"].Direction = ParameterDirection.Input;
				string strXmlLinks = xmlLinks.OuterXml.Insert(0, "<?xml version=\"1.0\" encoding=\"windows-1251\" ?>");
				cmd.Parameters["@xmlLinks"].Value = strXmlLinks;
                SqlDataAdapter MyDataAdapter = new SqlDataAdapter(cmd);
				try
				{
					// The procedure's first result set must have link and text columns; each row
					// is one document to sign.
					MyDataAdapter.Fill(DS);
				}
				catch (SqlException sE)
				{
					string SQLErr = "";
					foreach (SqlError err in sE.Errors)
					{
						SQLErr += string.Format("Message: {0} LineNumber: {1}  Source: {2} Procedure: {3} <br>", err.Message, err.LineNumber, err.Source, err.Procedure);	
					}
					sE.HelpLink += "<br>" + SQLErr;
					throw sE;
				}

				// Hour, minute and second are appended without padding, e.g. 9:05:07 gives "957".
				fileNameDown	= m_uid.Name+DateTime.Now.Hour+DateTime.Now.Minute+DateTime.Now.Second;
				fileNameServer	= "registry"+DateTime.Now.Hour+DateTime.Now.Minute+DateTime.Now.Second;

				StringBuilder sb = new StringBuilder();
		
				lbInfo.Text += "Документы подготовлены к подписыванию.<br>";
				lbObj.Text += string.Format("<OBJECT id=\"XCrypt\" style='DISPLAY: none' height='32' width='32' codeBase='{0}' classid='CLSID:{1}'></OBJECT>", Utils.GetXcryptCodeBase(Server, Request), System.Configuration.ConfigurationManager.AppSettings["CLSID"]);

				sb.Append("<script>");
				sb.Append("function Execute(){ /* debugger; */ ");
				sb.Append("document.title.innerHTML=\"Подписывание выделенных документов\";\n");
				sb.AppendFormat("document.all['lbInfo'].innerHTML = \"Пароль: <input type='password' name='passw' id='passw' onkeypress='checkKey()' value='{0}'><br><input type='button' name='bSign' id='bSign' value='Подписать' onclick='Sign()'><input type='button' name='bCancel' id='bCancel' value='Отменить' onclick='window.close()'><br>\";\n", kid);
				int countLink = DS.Tables[0].Rows.Count;
				string[][] array = new string[countLink][];
				
                for (int i=0; i < countLink; i++)
				{
					array[i] = new string[3];
					array[i][0] = DS.Tables[0].Rows[i]["link"].ToString();
					array[i][1] = DS.Tables[0].Rows[i]["text"].ToString();
					array[i][2] = Guid.NewGuid().ToString("N") + ".dat";
					// Each text is written in windows-1251 under a random GUID name, so files from
					// different documents never collide in the session folder.
					StreamWriter sw = new StreamWriter(
						string.Format("{0}/{1}", phisicalPath, array[i][2])
                        , false, Encoding.GetEncoding("windows-1251"));

					sw.Write(array[i][1]);
					sw.Close();
					// One hidden field per document receives its signature; the postback reads it
					// as "link" plus the document id.
					sb.AppendFormat("document.all['lbInfo'].innerHTML += \"<input type='hidden' name='link{0}' id='link{0}' value='' style='DISPLAY: none'>\";\n", array[i][0]);
				}
				sb.Append("document.all['lbInfo'].innerHTML += \"<div id=prText style='text-align:center'></div>\";\n");
				sb.Append("document.all['lbInfo'].innerHTML += \"<a href='new_rep/nastroika_klienta_svod_web.pdf'>Инструкция по настройке обозревателя</a>\";\n");
				sb.Append("document.all['passw'].focus();");
				sb.Append("document.all['passw'].select();");
				if (!string.IsNullOrEmpty(kid))
				{
					sb.Append("Sign(); ");
				}
				sb.Append("}; ");
				sb.Append("var uidKey; ");
				sb.Append("var ret; ");
				sb.Append("function Sign(){ ");
				sb.Append("ret = 'gg';\n");
				// idKey is the fixed key identifier when one is known, otherwise the value typed
				// in the password box.
				sb.AppendLine(string.Format("var idKey={0};if(!idKey)idKey='';", (string.IsNullOrEmpty(kid) ? "document.all['passw'].value" : "'" + kid + "'")));
				sb.AppendLine("try{");
				sb.AppendLine("window.status=document.all['XCrypt'].Version() + ' - ' + idKey;");
				// Version() throws when the control is not installed, in which case signing stops
				// with an alert.
				sb.AppendLine("}catch(e){alert('Не найден компонент XCrypt10. Проверьте настройки обозревателя.');return false;}");
				sb.AppendLine("try{");
				try
				{
					// When the options table has a non-empty OID value, a FilterOID parameter is
					// sent to the control; any error is only logged.
					if (m_ecpOptions.Columns.Contains("OID"))
					{
						string filterOID = m_ecpOptions.Rows[0]["OID"].ToString().Trim();
						if (!string.IsNullOrEmpty(filterOID))
						{
							sb.AppendFormat("document.all['XCrypt'].SetParams('FilterOID={0}');", filterOID);
						}
					}
				}
				catch(Exception e)
				{
					Logger.ERROR("Get OID error: " + e.Message);
				}

			    try
			    {
			        // Reads the SecretKeyValidity option; the parameter is passed to the control
			        // only when the output is an int, so a NULL value is skipped.
			        cmd = new SqlCommand("RN_GET_R_OPTION", con) { CommandType = CommandType.StoredProcedure, CommandTimeout = UserID.CmdTimeout };
                    cmd.Parameters.Add(new SqlParameter("@varKSOptionCode", SqlDbType.VarChar, 30));
                    cmd.Parameters["@varKSOptionCode"].Direction = ParameterDirection.Input;
                    cmd.Parameters["@varKSOptionCode"].Value = "SecretKeyValidity";
                    cmd.Parameters.Add(new SqlParameter("@varKSValue", SqlDbType.Int));
                    cmd.Parameters["@varKSValue"].Direction = ParameterDirection.Output;

                    cmd.ExecuteNonQuery();

			        if (cmd.Parameters["@varKSValue"].Value is int)
			        {
                        sb.AppendFormat("document.all['XCrypt'].SetParams('SecretKeyValidity={0}');", cmd.Parameters["@varKSValue"].Value);
			        }
			    }
			    catch (Exception ex)
			    {
			        Logger.ERROR("Set SecretKeyValidity error: " + ex.Message);
			    }
			    
				// Codes 1 and 5 let the user pick a certificate through the control; code 0 uses
				// idKey directly.
				sb.AppendLine((algo == 1 || algo == 5) ? "uidKey = document.all['XCrypt'].SelectCertificate(idKey);" : "uidKey = idKey;");
				sb.AppendLine("}catch(e){alert('Сертификат не найден. Проверьте настройки ЭЦП.');return false;}");
				// Progress bar width grows by 200/n pixels per document, e.g. 4 documents give
				// widths 50, 100, 150 and 200; with none the step is 200 and no steps are emitted.
				double step = (array.Length == 0) ? 200 : (double)200/array.Length;
				for (int i=0; i < array.Length; i++)
				{
					sb.AppendFormat("document.all['prText'].innerHTML = '({0} из {1})';", i + 1, array.Length);
					sb.Append("var pr = document.all['progressBar'];");
					sb.Append("document.all['progressBarx'].style.visibility = 'visible';");
					sb.AppendFormat("pr.innerHTML = \"<div style='width:{0}px; height:5px; background-color:#0000FF; visibility:visible;' align='center'/>\";", (int)((i + 1) * step));
					// Each step schedules the next function and closes the current one, so Sign,
					// Sign0, Sign1 and so on form a chain run through setTimeout.
					sb.AppendFormat("setTimeout('Sign{0}()', 100)", i);
					sb.Append("}");
					sb.AppendFormat("function Sign{0}()", i);
					sb.Append("{");
					string[] arr = array[i];
					string link = arr[1].ToUpper();
					// A text that is itself an http, https or ftp URL (checked in upper case) is
					// signed from that address; otherwise the .dat file written above is signed.
					if (link.StartsWith("HTTP://") || link.StartsWith("HTTPS://") || link.StartsWith("FTP://"))
					{
						sb.AppendFormat("if (uidKey != ''){{ \n /* debugger;*/ ret = document.all['XCrypt'].CPGetSignature('{0}', uidKey, {1});\n", arr[1].Replace('\\', '/'), algo);
					}
					else
					{
						// The virtual path is made absolute once using the application URL; later
						// rows see the http prefix and keep it.
						if (!virtualPath.StartsWith("http://") && !virtualPath.StartsWith("https://")   )
						{
							// Формируем урл по адресу приложения
							string hostURL = new Uri(new Uri(Request.Url.AbsoluteUri), (Request.ApplicationPath ?? string.Empty)) + @"";
							virtualPath = hostURL + "/" + virtualPath;
						}
						sb.AppendFormat("if (uidKey != ''){{ /* debugger */ \n ret = document.all['XCrypt'].CPGetSignature('{0}/{1}', uidKey, {2});\n", virtualPath, arr[2], algo);
					}
					// Each function stores its signature in the hidden field of its document.
					sb.AppendFormat("document.Form1.namedItem('link{0}').value = ret;}}\n", arr[0]);
				}
				// After the last document, a result still empty or at its initial 'gg' closes the
				// window; otherwise the form is submitted to the mode 3 postback.
				sb.Append("if (ret == '' || ret == 'gg') {self.close();return false;};");
				sb.Append("if (ret != '') document.Form1.submit();");
				sb.Append("}; ");
				sb.Append("function checkKey(){ ");
				sb.Append("if (window.event.keyCode == 13){");
				sb.Append("event.returnValue=false;");
				sb.Append("document.all['bSign'].click();");
				sb.Append("}");
				sb.Append("}; ");
				sb.Append("</script>");
				RegisterStartupScript("ss", sb.ToString());
			}
		}
		
		/// <summary>
		/// Returns the certificate name that dbo.Sertname_by_user gives for the current user; a
		/// NULL result throws inside the try and is rethrown with a note in HelpLink.
		/// </summary>
		private string get_keyid()
		{
			using(var con = SQLCommon.NewSqlConnection())
			{
                var add = new SqlCommand("select dbo.Sertname_by_user()", con);
				add.CommandTimeout = UserID.CmdTimeout;			
				try
				{
					return add.ExecuteScalar().ToString();
				}    
				catch(Exception e)
				{
					e.HelpLink += "Ошибка получения идентификатора ключа.";
					throw e;
				}
			}
		}
		/// <summary>
		/// Builds a text package for the selected documents through web_eod_form_text and either
		/// shows the returned text or writes it to a file for download.
		/// </summary>
		private void formTextFile()
		{

			docCode = Convert.ToString(Request.QueryString["stDocument"]);

			if (Request.QueryString["stLink"] == null)
				throw new Exception("не заданы линки документов");

			string[] stLinks = new string[Request.QueryString["stLink"].Split(',').Length];
			stLinks = Request.QueryString["stLink"].Split(',');

			string LinkTableName = "#ftf_docslinks";

			// Builds one batch, e.g. "3,7" gives "create table #ftf_docslinks (link int) insert
			// #ftf_docslinks (link) select 3 insert #ftf_docslinks (link) select 7"; int.Parse
			// throws on a non-numeric id before any SQL runs.
			string SqlInsert = string.Format("create table {0} (link int)", LinkTableName);

			foreach(string stLink in stLinks)
			{
				SqlInsert += string.Format(" insert {0} (link) select {1}", LinkTableName, int.Parse(stLink));
			}

			string strFileName;
			string s;
            using(var con = SQLCommon.NewSqlConnection())
			{
                // The temporary table lasts as long as the connection, so web_eod_form_text must
                // run on this same connection to see it.
                var add = new SqlCommand(SqlInsert, con);
				add.CommandTimeout = UserID.CmdTimeout;			
				try
				{
					add.ExecuteNonQuery();			
				}
				catch (SqlException sE)
				{
					string SQLErr = "";
					foreach (SqlError err in sE.Errors)
					{
						SQLErr += string.Format("Message: {0} LineNumber: {1}  Source: {2} Procedure: {3} <br>", err.Message, err.LineNumber, err.Source, err.Procedure);	
					}
					sE.HelpLink += string.Format("<br>formTextFile: Ошибка создания таблицы с линками. {0}.<br>{1}", add.CommandText, SQLErr);
					throw sE;
				}
				catch(Exception e)
				{
					e.HelpLink += string.Format("<br>formTextFile: Ошибка создания таблицы с линками. {0}", e.Message);
					throw e;
				}	
				add = new SqlCommand("web_eod_form_text", con);

				add.CommandType = CommandType.StoredProcedure;
				add.CommandTimeout = UserID.CmdTimeout;

				add.Parameters.Add(new SqlParameter("@cDocCode", SqlDbType.VarChar, 30));
				add.Parameters["@cDocCode"].Direction = ParameterDirection.Input;
				add.Parameters["@cDocCode"].Value = docCode;

				add.Parameters.Add(new SqlParameter("@cTable", SqlDbType.VarChar, 100));
				add.Parameters["@cTable"].Direction = ParameterDirection.Input;
				add.Parameters["@cTable"].Value = LinkTableName;

				add.Parameters.Add(new SqlParameter("@filename", SqlDbType.VarChar, 100));
				add.Parameters["@filename"].Direction = ParameterDirection.Output;

				add.Parameters.Add(new SqlParameter("@return", SqlDbType.Int));
				add.Parameters["@return"].Direction = ParameterDirection.ReturnValue;

				s = null; 
				strFileName = null;
				var ds = new DataSet();
				var adapter = new SqlDataAdapter(add);
				try
				{
					// The procedure must return at least one result set; otherwise an error is
					// raised.
					adapter.Fill(ds);		

					if( ds.Tables.Count == 0 )
						throw new Exception("Сервер не вернул данные");
				}
				catch (SqlException sE)
				{
					string SQLErr = "";
					foreach (SqlError err in sE.Errors)
					{
						SQLErr += string.Format("Message: {0} LineNumber: {1}  Source: {2} Procedure: {3} <br>", err.Message, err.LineNumber, err.Source, err.Procedure);	
					}
					sE.HelpLink += string.Format("<br>formTextFile: Ошибка получения посылки. {0} - ({1}).", add.CommandText, SQLErr);
					throw sE;
				}
				catch(Exception e)
				{
					e.HelpLink += string.Format("<br>formTextFile: Ошибка получения посылки. {0}. {1}",add.CommandText, e.Message);
					throw e;
				}
				
 
				fileNameDown = add.Parameters["@filename"].Value.ToString();
				// The procedure's return value decides the outcome: 1 means the text is a message
				// to show, anything else means a package to save.
				int docState = int.Parse(add.Parameters["@return"].Value.ToString());
			
				// The package text is the first column of every row concatenated in order; with no
				// rows it stays null and an empty file is written.
				foreach( DataRow dr in ds.Tables[0].Rows)
				{
					s += dr[0].ToString();
				}
								
				StringBuilder sb = new StringBuilder();
				if( docState == 1 )
				{
					string str = @"<script>window.resizeTo(800,600);</script>";
					// The returned text is put into the label as HTML and the window is enlarged
					// to show it.
					lbInfo.Text = string.Format("{0}{1}", s, str);
					hlDownLoad.Text = "<input type='button' name='bOK' value='Ok' onclick='window.close();'>";

					sb.Append("<script>");
					sb.Append("function Execute(){ ");
					sb.Append("document.all['bOK'].focus();");
					sb.Append("}");
					sb.Append("</script>");
					RegisterStartupScript("ss", sb.ToString());
					return;
				}

				strFileName = string.Format("{0}/{1}", sitePATH, fileNameDown);
				// An existing file with the returned name is never overwritten; the user is told
				// and no link is shown.
				if (System.IO.File.Exists(strFileName))
				{
					lbInfo.Text = string.Format("Файл с именем {0} существует на сервере.", fileNameDown);
					return;
				}
				else
				{
					System.IO.StreamWriter sw = new System.IO.StreamWriter(strFileName, true, Encoding.GetEncoding("windows-1251"));
					sw.Write(s);
					sw.Close();

					lbInfo.Text += "Посылка сформирована.";
					hlDownLoad.Text = "Скачать файл.";
					hlDownLoad.NavigateUrl = string.Format("{0}/eod/{1}/{2}", siteURL, Session.SessionID, fileNameDown);

					sb.Append("<script>");
					sb.Append("function Execute(){ ");
					sb.Append("}");
					sb.Append("</script>");
					RegisterStartupScript("ss", sb.ToString());
				}
			}
		}

		/// <summary>
		/// Reads the first line of the ".version" file next to pathToFile and returns "#version="
		/// followed by it, or an empty string when the file is missing, unreadable or empty.
		/// </summary>
		private static string getFileVersion(string pathToFile)
		{
			string pathToFileVersion = string.Format("{0}.version", pathToFile);
			StreamReader fileFromVersion;
			string result;
			try
			{
				fileFromVersion = new StreamReader(pathToFileVersion);
				result = fileFromVersion.ReadLine();
			    fileFromVersion.Close();
			}
			catch
			{
				result = null;
			}
			result = (!string.IsNullOrEmpty(result)) ? string.Format("#version={0}", result) : "";
				
			return result;
		}

		#region Web Form Designer generated code
		/// <summary>
		/// Runs designer setup before the base page initialisation raises its Init handlers.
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

		}
		#endregion
	}
}
