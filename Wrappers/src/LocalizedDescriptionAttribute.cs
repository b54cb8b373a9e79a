using System;
using System.Web.UI;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace Infragistics.WebUI.WebDataInput
{
	/// <summary>
	/// Infragistics.WebUI.WebDataInput - LocalizedDescriptionAttribute
	/// </summary>
	/// <remarks>
	/// <para class="body">This custom attribute is used when localizing descriptions that will appear in Property Sheets.</para>
	/// </remarks>
	[AttributeUsage(AttributeTargets.All)]
	[Serializable]
	internal sealed class LocalizedDescriptionAttribute : DescriptionAttribute
	{
		private bool loaded;

		#region Constructor

		/// <summary>
		/// Returns a new LocalizedDescriptionAttribute instance.
		/// </summary>
		/// <param name="description">Contains the description text</param>
		public LocalizedDescriptionAttribute (string description) : base (description)
		{
		}

		#endregion //Constructor
		
		#region Description

		/// <summary>
		/// Returns the description text.
		/// </summary>
		public override string Description
		{
			get
			{
				if (!loaded)
				{
					// Set before the lookup, so the swap happens at most once even if the lookup
					// throws.
					loaded = true;
					// The constructor's text is the resource key; a key with no resource leaves
					// the description null.
					base.DescriptionValue = SR.GetString (base.Description);
				}
				return base.Description; 
			}
		}

		#endregion //Description
	}
}
