/*
 * Writes one HTML input element for a WebTextEdit: password or text type, its escaped client text
 * as value, an optional title, htmlID as both id and name, then readonly, disabled and tabindex
 * when the owner's state calls for them.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

using Infragistics.WebUI.Shared;

namespace Infragistics.WebUI.WebDataInput
{
	internal class RenderDownLevel : RendererBase
	{
		internal WebTextEdit owner;

		internal RenderDownLevel(WebTextEdit owner)
		{
			this.owner = owner;
		}

		public override void VisitObjects(HtmlTextWriter o)
		{
			// render an "input" tag
			this.wl();
			this.iw(this.owner.PasswordMode ? "<input type=\"password\"" : "<input type=\"text\"");                    
                                              
			// add the value
			string sVal = WebTextEdit.ToElementValue(this.owner.GetClientText());
			if (sVal.Length > 0)
			{
				w(" value=\"");
				w(sVal);
				w("\"");
			}

			// add tooltip
			sVal = owner.ToolTip;
			// With Section508Compliant set and no ToolTip, the owner's Text becomes the title.
			if (sVal.Length > 0 || owner.Section508Compliant)
			{
				if (sVal.Length == 0)
					sVal = owner.Text;

				w(" title=\"");		
				w(WebTextEdit.ToElementValue(sVal));
				w("\"");
			}

			// add ids, names,
			w(" id=\"");
			w(owner.htmlID);
			w("\" name=\"");
			w(owner.htmlID);
			w("\"");

			// add readonly, disabled and tabindex
			if (this.owner.ReadOnly)
				w(" readonly");

			if (!this.owner.Enabled0)
				w(" disabled");

			// A TabIndex of 0 writes no tabindex attribute.
			if (this.owner.TabIndex != 0)
			{
				w(" tabindex=\"");
				w(this.owner.TabIndex.ToString());
				w("\"");
			}

			wl(">");	
		}
	}
}
