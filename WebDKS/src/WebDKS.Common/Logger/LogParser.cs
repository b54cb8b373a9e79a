/*
 * Reads the application's text log files and matches their lines against counter definitions kept
 * in a descriptions file. ParseLogsFolder turns each line of the date-named .log files into a
 * LogRecord through parseLogString and keeps those of the chosen user. GetCounters builds
 * ActionCounter objects from CountersDescriptions.txt for the chosen category. GetCountersValues
 * runs every record against every counter, adding to the count and the per-match lists, while
 * GetUsersList and GetCategoriesList take distinct values from the same two readers. Both readers
 * log any exception and return whatever they had collected before it.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Generic;
using Microsoft.ApplicationBlocks.Data;
using System.Data.SqlTypes;
using System.Text;
using System.Globalization;
using System.Web;
using WebDKS.WebReport;
using System.Linq;
namespace WebDKS
{
	public static class LogParser
	{
		/// <summary>
		/// Distinct user names of all records in the date range, in order of first appearance;
		/// Contains is a linear scan, so the work grows with users times records.
		/// </summary>
		public static List<String> GetUsersList(DateTime startTime,DateTime endTime) {
			
			List<String> UsersList = new List<String>();			
			List<LogRecord> logParsed = ParseLogsFolder("all","all",startTime,endTime);
			foreach (LogRecord record in logParsed) {
				if (!UsersList.Contains(record.UserName)) UsersList.Add(record.UserName);
			}
			return UsersList;
		}
		
		public static List<String> GetCategoriesList() {					
			List<String> CategoriesList = new List<String>();
			// GetCounters reads neither the user nor the dates, so with category "all" every
			// defined counter is returned and these bounds change nothing.
			List<ActionCounter> cnt = GetCounters("all","all", DateTime.MinValue, DateTime.MaxValue);
			foreach (ActionCounter action in cnt) {
				if (!CategoriesList.Contains(action.Category)) CategoriesList.Add(action.Category);
			}
			return CategoriesList;
		}
		
		/// <summary>
		/// Returns two items: [0] the counters with Count and the per-match lists filled, [1] the
		/// distinct users seen as one comma-joined string that starts with "ВСЕ"; records from
		/// users a, b, a give "ВСЕ,a,b".
		/// </summary>
		public static object[] GetCountersValues(string userName, string recCategory, DateTime startTime, DateTime endTime)
		{
			List<LogRecord> logParsed = ParseLogsFolder(userName,recCategory, startTime,endTime);
			List<ActionCounter> counters = GetCounters(userName,recCategory, startTime,endTime);
			List<string> enteredUsers = new List<string>();
			string enteredUsers_Sorted = "ВСЕ,";
			foreach (LogRecord recInfo in logParsed) {
				foreach(ActionCounter counter in counters) {
					// A record matches on its message containing the keyword, so an empty keyword
					// matches every record; a counter in category "Ошибки" also matches any ERROR
					// record, and one record is counted in every counter it matches.
					if(recInfo.Message.Contains(counter.KeyWord) || (counter.Category.Equals("Ошибки") && recInfo.Type.Equals("ERROR"))) {
						counter.Count++;
						string tempValue = "";
						string tempName = "";
						// Labels and values of all tags are joined with no separator into one
						// string per match; tags <USER> and <IP> give the value "u1ip1" for user
						// u1 at ip1.
						for(int i=0;i<counter.Tags.Count;i++) {
							tempName = tempName + counter.TagNames[i];
							tempValue = tempValue + getTagValue(counter,recInfo,i);
						}
						// TagNames starts with one label per tag, and each match appends a joined
						// label after them; the loop above reads only indexes below Tags.Count, so
						// it always sees the per-tag labels.
						counter.TagNames.Add(tempName);
						counter.TagValues.Add(tempValue);
						// TagValues, TimeStamp, UserName and IP each gain exactly one entry per
						// match, so they stay parallel by index and their length equals Count.
						counter.TimeStamp.Add(recInfo.TimeStamp.ToString("MM-dd-yyyy HH:mm:ss"));
						counter.UserName.Add(recInfo.UserName);
						counter.IP.Add(recInfo.IP);
					}
				}
				if (!enteredUsers.Contains(recInfo.UserName)) {
					enteredUsers_Sorted = enteredUsers_Sorted + recInfo.UserName + ",";
					enteredUsers.Add(recInfo.UserName);
				}
			}
			return new object[] {counters, enteredUsers_Sorted.TrimEnd(new char[] {','}) };
		}
		
		/// <summary>
		/// The four fixed tags map to record fields. Any other tag is a delimiter, and the value is
		/// the message text between its first two occurrences: tag "&lt;N&gt;" and message "a
		/// &lt;N&gt;42&lt;N&gt; b" give "42". With fewer than two occurrences the value is "".
		/// </summary>
		private static string getTagValue(ActionCounter counter, LogRecord action, int i) {
			string tagValue ="";
			switch(counter.Tags[i]) {
				case "<TIME>":
					tagValue=action.TimeStamp.ToString();
					break;
				case "<USER>":
					tagValue=action.UserName;
					break;
				case "<IP>":
					tagValue=action.IP;
					break;
				case "<MSGTEXT>":
					tagValue=action.Message;
					break;
				default:
					int startIdx = action.Message.IndexOf(counter.Tags[i]);
					if (startIdx != -1) {
						startIdx = startIdx + counter.Tags[i].Length;
						int stopIdx = action.Message.IndexOf(counter.Tags[i], startIdx);
						if (stopIdx != -1) tagValue = action.Message.Substring(startIdx, stopIdx - startIdx);
					}
					break;
			}
			return tagValue;
		}
		
		/// <summary>
		/// Each non-empty line that does not start with '#' reads "Category^Action^KeyWord",
		/// optionally followed by '@' and '^'-separated tags. Lines with fewer than three fields
		/// before '@' are skipped. A counter is kept when its category equals recCategory or
		/// recCategory is "all" or "ВСЕ"; userName and the dates are not used.
		/// </summary>
		public static List<ActionCounter> GetCounters(string userName, string recCategory, DateTime startTime, DateTime endTime)
		{			
			List<ActionCounter> counters = new List<ActionCounter>();
			try {
				// The path is mapped from the current request, and the "\ajaxpro\" segment is
				// removed from it, so a request under that folder maps to the file one level up.
				string datFile = HttpContext.Current.Server.MapPath("CountersDescriptions.txt").Replace("\\ajaxpro\\","\\");
				using (StreamReader sr = new StreamReader(datFile, System.Text.Encoding.UTF8))
				{
				    String line;
				    while ((line = sr.ReadLine()) != null) 
				    {	
						if(!string.IsNullOrEmpty(line) && !line.StartsWith("#")) {
						List<string> tag = new List<string>();
						List<string> tagName = new List<string>();
						if (line.Split(new char[] {'@'}).Length > 1) {
							var tagStr = line.Split(new char[] {'@'})[1];
							var tags = tagStr.Split(new char[] {'^'});
							foreach(var t in tags) {
								switch (t) {
									case "<TIME>":
										tag.Add(t);
										tagName.Add("Время");
										break;
									case "<USER>":
										tag.Add(t);
										tagName.Add("Пользователь");
										break;
									case "<IP>":
										tag.Add(t);
										tagName.Add("IP");
										break;
									case "<MSGTEXT>":
										tag.Add(t);
										tagName.Add("Текст");
										break;
									// A custom tag is written as its delimiter followed by its
									// label: "<N>Number" gives tag "<N>" and label "Number".
									default:
										int cutIdx = t.IndexOf('>') + 1;
										string tagToPut = t.Substring(0,cutIdx);
										tag.Add(tagToPut);
										tagName.Add(t.Replace(tagToPut, ""));
										break;
								}
							}
						}
						var cList = line.Split(new char[] {'@'})[0];
						var arr = cList.Split(new char[] {'^'});
						if(arr.Length>=3 ) {
							if (arr[0] == recCategory || "all".Equals(recCategory) || "ВСЕ".Equals(recCategory)) {
								counters.Add(new ActionCounter{Category = arr[0],Action = arr[1],KeyWord = arr[2], Tags = tag, TagNames = tagName, TagValues = new List<string>(), TimeStamp = new List<string>(), UserName = new List<string>(), IP = new List<string>()});
							}
						}
						}
				    }
				}
			} catch (Exception e) {
				// Any failure, such as no current HTTP context or a missing file, is logged here,
				// and the counters read so far are returned.
				Logger.ERROR("ParseLogsFolder read categories error: " +e.Message);
			}
			return counters;
		}
		
		/// <summary>
		/// Reads the files in UserID.LogFolder with extension .log in any case. A file is read when
		/// its name, with leading underscores and ".log" removed, parses to a date within startTime
		/// and endTime inclusive. A parsable line is kept when its user equals userName, or for
		/// "all" or "ВСЕ". recCategory is not used.
		/// </summary>
		public static List<LogRecord> ParseLogsFolder(string userName, string recCategory, DateTime startTime, DateTime endTime)
		{
			string folder = UserID.LogFolder;
			List<LogRecord> records = new List<LogRecord>();	
			try {
				DirectoryInfo di = new DirectoryInfo(folder);
				FileInfo[] rgFiles = di.GetFiles();
				foreach (FileInfo fi in rgFiles)
				{
					if (fi.Extension.ToLower() != ".log") continue;
					// A name that does not parse as a date throws and ends the whole scan; the
					// records already read are still returned.
					DateTime fileDate = DateTime.Parse(fi.Name.TrimStart(new char[] {'_'}).Replace(".log", ""));
					if ((DateTime.Compare(fileDate, startTime) >= 0) && (DateTime.Compare(fileDate, endTime) <= 0))
			        {
						// The true argument lets the reader detect the encoding from a byte order
						// mark.
						using (StreamReader sr = new StreamReader(folder + "/" + fi.Name, true))
						{
					    	String line;
					    	while ((line = sr.ReadLine()) != null) 
					    	{	
								LogRecord record = parseLogString(line);
								if (record != null) {
									if (record.UserName.Equals(userName) || "all".Equals(userName) || "ВСЕ".Equals(userName)) {
										records.Add(record);
									}
								}
					    	}
						}
					}
				}
			} catch (Exception e) {
				Logger.ERROR("ParseLogFolder parsing error: " +e.Message);
			}
			return records;
		}
		
		/// <summary>
		/// Parses a line of the shape "[ts] INFO [u1:ip1] text" into TimeStamp ts, Type INFO,
		/// UserName u1, IP ip1 and Message text. A line not starting with '[' gives null. Any
		/// exception, including a level other than ERROR, INFO or DEBUG (Type stays null and
		/// Replace throws), also gives null.
		/// </summary>
		private static LogRecord parseLogString(string line) {
			try {
				if (!line.StartsWith("[")) return null;
				LogRecord record = new LogRecord();
				var tmp = line.Substring(1);
				var dt = tmp.Split(new char[]{']'})[0];
				CultureInfo ci = new CultureInfo("ru-RU");
				// The ru-RU culture reads the timestamp in day-first order.
				record.TimeStamp = DateTime.Parse(dt, ci, DateTimeStyles.NoCurrentDateDefault);
				tmp = tmp.Replace(dt,"").Trim(new char[] {']'}).Trim();
				if (tmp.StartsWith("ERROR")) {
					record.Type = "ERROR";
				} else if (tmp.StartsWith("INFO")){
					record.Type = "INFO";					
				} else if (tmp.StartsWith("DEBUG")){
					record.Type = "DEBUG";
				}
				tmp = tmp.Replace(record.Type, "").Trim();
				// Drops the single character before the user name, the '[' in the shape above.
				tmp = tmp.Substring(1);
				record.UserName = tmp.Split(new char[] {':'})[0];
				tmp = tmp.Substring(tmp.IndexOf(':')+1).Trim();
				record.IP = tmp.Split(new char[] {']'})[0];
				record.Message = tmp.Substring(tmp.IndexOf(']')+1).Trim();						
				return record;
			} catch(Exception){
				return null;
			}
		}
	}
}
