/*
 * Category attribute that turns its category key into display text through the SR resource lookup.
 */
using System;
using System.Web.UI;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace Infragistics.WebUI.WebDataInput
{
	/// <summary>
	/// For internal use only.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	[Serializable]
	internal sealed class LocalizedCategoryAttribute : CategoryAttribute 
	{
		public LocalizedCategoryAttribute (string category) : base (category)
		{
		}

		protected override string GetLocalizedString (string value)
		{
			// If the lookup returns null, the base class shows the key itself.
			return SR.GetString (value);
		}
	}
}
