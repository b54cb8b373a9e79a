/*
 * Signs a web user into SQL Server and sets up the session. Login loads ProjectSettings.xml into a
 * UserID, replaces its credentials and server, and makes it UserID.Current. It then opens a
 * connection, runs CheckRegistration and CheckUserName, runs the flags script and
 * X_CHANGE_USER_TASK, writes a cookie, logs the entry and caches the UserID. Any exception becomes
 * a user-facing message string; an empty string means success. GetDataBaseVersion queries the
 * version on its own connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.IO;
using System.Web;
using System.Xml.Serialization;
using Microsoft.ApplicationBlocks.Data;

namespace WebDKS
{
	public class LoginManager
	{
		
		public LoginManager()
		{
		}
		
		/// <summary>
		/// Takes database and server from the settings file and forwards to the long overload,
		/// where task is the last argument; the long overload reads the file again.
		/// </summary>
		public static string Login(string name, string pass, string task, string realServerAddress)
		{
			UserID uid = null;
			try {
				uid = Utils.DeserializeUserID(System.Web.HttpContext.Current.Server.MapPath("..\\Settings\\ProjectSettings.xml"));
			} catch (Exception e) {
				Logger.ERROR("Ошибка десериализации файла ..\\Settings\\ProjectSettings.xml " + e.Message);
				return "Файл конфигурации ProjectSettings.xml поврежден или отсутствует \r\n" + e.Message;
			}
			return LoginManager.Login(name, pass, uid.DataBase, uid.DataServer, realServerAddress,task);
		}
		public static string Login(string name, string pass, string database, string server, string realServerAddress, string task)
		{
			string sRes = "";
			UserID uid;
			try {
				try {
					uid = Utils.DeserializeUserID(System.Web.HttpContext.Current.Server.MapPath("..\\Settings\\ProjectSettings.xml"));
				} catch (Exception e) {
					Logger.ERROR("Ошибка десериализации файла ..\\Settings\\ProjectSettings.xml " + e.Message);
					return "Файл конфигурации ProjectSettings.xml поврежден или отсутствует \r\n" + e.Message; 
				}
				// "sa" is rejected case-insensitively after trimming, before any connection is
				// made.
				if (name.ToLower().Trim() == "sa") {
					throw new Exception("пользователю [sa] запрещена работа");
				}
				uid.Name = name.Trim();
				uid.Password = pass.Trim();
				uid.DataBase = database.Trim();
				uid.DataServer = server.Trim();
				uid.RealServerAddress = realServerAddress;
				uid.TempFolderS = UserID.TempFolder;
				// Set before connecting; the failure path sets it back to null.
				UserID.Current = uid;				
				using (SqlConnection cn = new SqlConnection(uid.ConnectionString))
				{
					cn.Open();
					
					// Order matters: CheckRegistration sets uid.MaxUsers, and CheckUserName
					// compares the online count with it.
					string tmp = CheckRegistration(cn, uid);
					if (!String.IsNullOrEmpty(tmp)) {
						Logger.ERROR(string.Format("Программа не зарегистрирована [{0}]", tmp));
						throw new Exception(tmp);
					}
					
					tmp = CheckUserName(cn, uid);
					if (!String.IsNullOrEmpty(tmp)) {
						Logger.ERROR(string.Format("Не прошла проверка имени пользователя [{0}]", tmp));
						throw new Exception(tmp);
					}			
					
					SqlHelper.ExecuteNonQuery(cn, CommandType.Text, UserID.FlagsScripts, UserID.CmdTimeout);

					SqlCommand cmd = new SqlCommand("X_CHANGE_USER_TASK", cn);
					cmd.CommandType = CommandType.StoredProcedure; 
					// Any task other than "Кадры-WEB" is sent as "OUTPUTS".
					switch (task) {
						case "Свод-WEB":
							cmd.Parameters.Add("@varKScTASKCODE", SqlDbType.VarChar).Value = "OUTPUTS";
							break;
						case "Кадры-WEB":
							cmd.Parameters.Add("@varKScTASKCODE", SqlDbType.VarChar).Value = "KADRY";
							break;
						default:
							cmd.Parameters.Add("@varKScTASKCODE", SqlDbType.VarChar).Value = "OUTPUTS";
							break;
							
					}
					cmd.ExecuteNonQuery();
					cn.Close();
				}
				// Written only when the browser supports cookies; it keeps user, server and
				// database for 20 days, not the password.
				if(System.Web.HttpContext.Current.Request.Browser.Cookies) {
					HttpCookie cookie = new HttpCookie (DKSConst.COOKIE_NAME);	                
					cookie.Values.Add("user", name);
					cookie.Values.Add("server", server);
					cookie.Values.Add("database", database);
					cookie.Expires = System.DateTime.Now.AddDays(20);
					HttpContext.Current.Response.Cookies.Add(cookie);
				}
				// Application["OnlineUsers"] must hold an int; a missing value makes the cast
				// throw, and the login is reported as failed.
				int onlineUsers = (int) HttpContext.Current.Application["OnlineUsers"];				
				Logger.INFO(string.Format("Вход в программу пользователя <USERSCOUNT>"+ConnectionsList.Length+"<USERSCOUNT>({0} by Application)",onlineUsers));	
						                          
                WSCache.Set(uid, "uid");
                sRes = "";			
			} catch (Exception e) {
				// Failure path: audit-log the attempt with the client address, clear
				// UserID.Current and delete the cached uid file.
				Logger.Write(name, string.Format("Неудачная попытка авторизации: {0} IP: {1} Исключение:{2} [{3}]", new object[] { name, HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"], e.Message, e.HelpLink }), System.Diagnostics.EventLogEntryType.FailureAudit);
				
				UserID.Current = null;
				if (File.Exists(WSCache.Path("uid"))) {
					File.Delete(WSCache.Path("uid"));
				}
				string Message = String.Format("Ошибка доступа для пользователя: {0}.", name);
                // Prefixes are checked in turn, and a later match replaces an earlier message. The
                // last two read the value after '|': "MAX_USERS_LIMIT|5" shows the limit 5.
                // CheckRegistration returns "RegErr: ...", which Login rethrows, so it lands on
                // the RegErr message.
                if (e.Message.StartsWith("SQL Server does not exist")) Message = String.Format("Нет соединения с сервером, либо запрещен доступ.");
                if (e.Message.StartsWith("Cannot open database requested")) Message = String.Format("Невозможно соединиться с базой данных.");
                if (e.Message.StartsWith("RegErr")) Message = String.Format("Программа не зарегистрирована.");
                if (e.Message.StartsWith("MAX_USERS_LIMIT")) Message = String.Format("Превышено максимально допустимое число пользователей ({0}). Попробуйте подключиться позднее.",e.Message.Split(new char[] {'|'})[1]);
                if (e.Message.StartsWith("USER_ALREADY_ONLINE")) Message = String.Format("Пользователь {0} уже работает",e.Message.Split(new char[] {'|'})[1]);
                
                // When debugState is "on" in any case, the raw exception text is appended.
                string str = ConfigurationSettings.AppSettings["debugState"];
                if (string.Compare(str, "on", true) == 0) Message = Message + "\r\n" +  e.Message;
                sRes = Message;
			}
			return sRes;
		}
		
		
		
		/// <summary>
		/// Returns "" or throws. The user is added to ConnectionsList even when already online;
		/// that case is only logged.
		/// </summary>
		public static string CheckUserName(SqlConnection cn, UserID uid)
		{
			int onlineUsersByApplication = (int) HttpContext.Current.Application["OnlineUsers"];
			int onlineUsersByConnList = ConnectionsList.Length;
			
			Logger.DEBUG("Start CheckUserName");
			
			int onlineUsers;
			
			// Takes the smaller of the two counts: application 3 and list 5 give 3 (logged as a
			// collision), application 5 and list 3 give 3.
			if (onlineUsersByApplication < onlineUsersByConnList) {
				Logger.ERROR(string.Format("Collision: onlineUsersByApplication={0} onlineUsersByConnList={1}",onlineUsersByApplication,onlineUsersByConnList));
				onlineUsers = onlineUsersByApplication;
			} else {
				onlineUsers = onlineUsersByConnList;
			}
			// The comparison is strict: with MaxUsers 5, a count of 5 still passes.
			if (onlineUsers > uid.MaxUsers) {				
				Logger.ERROR(String.Format("CheckUserName MAX_USERS_LIMIT: {0}>{1}", onlineUsers, uid.MaxUsers));
                throw new Exception("MAX_USERS_LIMIT|" + uid.MaxUsers);
            }
            
            if (ConnectionsList.GetUserState(uid.Name) != ConnectionsList.UserState.Offline) {
            	Logger.INFO(String.Format("Пользователь уже работает", ""));
            }
            ConnectionsList.AddUserToConnectionsList(uid.Name);
            Logger.DEBUG(String.Format("End CheckUserName. {0} {1}", ConnectionsList.Length, ConnectionsList.GetConnectionsList()));
            String result = ""; 
            
            
            return result;
		}
		
		
		
		
		/// <summary>
		/// Calls three extended procedures in master, with single quotes in the database name
		/// doubled. It succeeds when the config list holds an entry "RW&lt;n&gt;" with an integer
		/// n, which becomes uid.MaxUsers; "AB,RW25" gives 25. Every failure is caught and returned
		/// as text starting "RegErr: ", and success returns "".
		/// </summary>
		public static string CheckRegistration(SqlConnection cn, UserID uid)
		{
			try {
				string cmd = "declare @lFlag tinyint, @cHID varchar (8000), @cKey varchar (8000), @cSignature varchar (8000) "
					+ "exec master.dbo.xp_smeta_getkey '" + uid.DataBase.Replace("'", "''") + "', @lFlag out, @cHID out, @cKey out, @cSignature out";
				DataSet ds = SqlHelper.ExecuteDataset(cn, CommandType.Text, cmd, UserID.CmdTimeout);
				if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) {
					Logger.ERROR("Ошибка xp_smeta_getkey");
					throw new Exception("RegErr");
				}
				string reskey = (string)ds.Tables[0].Rows[0]["Key"];
				if (Utils.IsStringEmpty(reskey)) {
					Logger.ERROR("Ошибка проверки ключа");
					throw new Exception("RegErr");
				}
				cmd = "exec master.dbo.xp_smeta_UserInfo '" + uid.DataBase.Replace("'", "''") + "'";
				string userInfo = (string)SqlHelper.ExecuteScalar(cn, CommandType.Text, cmd, UserID.CmdTimeout);
				if (!string.Equals(userInfo, "SUCCESS")) {
					Logger.ERROR("Ошибка проверки UserInfo: " + userInfo);
					throw new Exception("RegErr");
				}
				cmd = "exec master.dbo.xp_smeta_getConfig '" + uid.DataBase.Replace("'", "''") + "'";
				string keyName = (string)SqlHelper.ExecuteScalar(cn, CommandType.Text, cmd, UserID.CmdTimeout);
				// A null scalar makes Split throw, and that is caught below as a registration
				// error.
				string[] arr = keyName.Split(new char[]{','},StringSplitOptions.RemoveEmptyEntries);
				foreach (string one in arr) {
					int res;
					// The first matching RW entry wins; later ones are ignored.
					if (one.Length >= 2 && String.Equals(one.Substring(0,2),"RW") && int.TryParse(one.Substring(2), out res)) {
						uid.MaxUsers = res;
						return "";
					}
				}
				Logger.ERROR("Не найден ключ программы: " + keyName);
				throw new Exception("RegErr");
			} catch (Exception e) {
				return "RegErr: " + e.Message;
			}
		}
		
		/// <summary>
		/// Returns "N/A" when name, server or database is empty; on failure returns "N/A" followed
		/// directly by the exception text.
		/// </summary>
		public static string GetDataBaseVersion(UserID uid)
		{
			Logger.DEBUG("Начало GetDataBaseVersion");
			if (uid.Name == "" || uid.DataServer == "" || uid.DataBase == "") return "N/A";

			using (SqlConnection cn = new SqlConnection(uid.ConnectionString))
			{
				try {
					cn.Open();
					// The database name is bracket-quoted with any ']' doubled, so it is read as a
					// single identifier.
					string cmd = String.Format("declare @vc varchar(8000) exec {0}..RA_GET_VERSION @vc output select @vc", "[" + uid.DataBase.Replace("]", "]]") + "]");
					string version = (string)SqlHelper.ExecuteScalar(cn, CommandType.Text, cmd, uid.CommandTimeout);
					cn.Close();
					return version;
				} catch (Exception e) {
					return "N/A" + e.Message;
				}
			}
		}
	}
}
