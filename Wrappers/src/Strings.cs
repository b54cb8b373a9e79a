/*
 * Reads text from the assembly's embedded string resources through one shared, lazily created SR
 * instance. Each GetString overload forwards to the culture-and-arguments form, which formats only
 * when arguments are given.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Reflection;
using System.Threading;

namespace Infragistics.WebUI.WebDataInput
{
	// internal strings for Web controls
	internal sealed class SR
	{
		private static SR loader;
		private ResourceManager resources;
		
		SR ()
		{
			this.resources = new ResourceManager ("Infragistics.WebUI.WebDataInput.Strings", GetType().Assembly);
		}

		static SR GetLoader()
		{
			// The outer check skips the lock once the loader exists. The inner check stops two
			// threads that both saw null from each creating one.
			if (loader == null) 
			{
				Type type = typeof (SR);
				Monitor.Enter (type);
				try 
				{
					if (loader == null)
					{
						loader = new SR();
					}
				}
				finally 
				{
					Monitor.Exit (type);
				}
			}
			return loader;
		}

		public static string GetString (string name)
		{
			return GetString (null, name);
		}

		public static string GetString (string name, params object [] args)
		{
			return GetString (null, name, args);
		}

		public static string GetString (CultureInfo culture, string name)
		{
			return GetString (culture, name, null);
		}

		public static string GetString (CultureInfo culture, string name, params object [] args)
		{
			SR sys =  GetLoader ();
			if (sys == null)
				return null;
			// A null culture makes ResourceManager use the current UI culture.
			string res = sys.resources.GetString (name, culture);
			// Without arguments the text is returned as stored, so braces need no escaping.
			if (args != null && args.Length > 0)
				return string.Format (res, args);
			return res;
		}
	}
}
