/*
 * Plain data holders: LogRecord is one parsed log line, and ActionCounter is one counter
 * definition together with its tally.
 */
using System;
using System.Data.SqlClient;

namespace WebDKS
{
	public class LogRecord
	{
		public DateTime TimeStamp { get; set; }
		public string Type { get; set; }
		public string UserName { get; set; }
		public string IP { get; set; }
		public string Message { get; set; }
	}
	
	public class ActionCounter
	{
		/// <summary>
		/// Only the three strings get defaults; the list properties stay null until a caller
		/// assigns them, as GetCounters does.
		/// </summary>
		public ActionCounter () {
			this.Category = "";this.Action = "";this.KeyWord = "";
		}
		public string Category { get; set; }
		public string Action { get; set; }
		public string KeyWord { get; set; }
		public int	Count { get; set; }
		public System.Collections.Generic.List<string> Tags { get; set; }
		
		public System.Collections.Generic.List<string> TagNames { get; set; }
		public System.Collections.Generic.List<string> TagValues { get; set; }
		
		public System.Collections.Generic.List<string> TimeStamp { get; set; }		
		public System.Collections.Generic.List<string> UserName { get; set; }
		public System.Collections.Generic.List<string> IP { get; set; }
		
	}
}
