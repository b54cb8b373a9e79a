using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Resources;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Infragistics.WebUI.Shared;
using Infragistics.WebUI.Design;

namespace Infragistics.WebUI.WebDataInput
{
	/// <summary>
	/// Class defines set of client-side events that can be accepted by <see cref="WebMaskEdit"/> control.
	/// </summary>
	public class ClientSideEvents : IStateManager 
	{
		/// <summary>
		/// These single-letter strings are StateBag keys. Saved state is read back under them, so
		/// each must stay unique and unchanged.
		/// </summary>
		private const string InitializeID			= "A";
		private const string CustomButtonPressID	= "B";
		private const string CustomButtonClickID	= "C";
		private const string BeforeValueChangeID	= "D";
		private const string ValueChangeID			= "E";
		private const string TextChangedID			= "F";
		private const string KeyDownID				= "G";
		private const string KeyPressID				= "H";
		private const string BlurID					= "K";
		private const string FocusID				= "L";
		private const string SpinID					= "M";
		private const string InvalidValueID			= "O";
		private const string MouseDownID			= "P";
		private const string MouseUpID				= "R";
		private const string MouseMoveID			= "S";
		private const string MouseOutID				= "T";

		/// <summary>
		/// The editor type is named by string in the Editor attributes below, so the design
		/// assembly is resolved by name only when a designer asks for it.
		/// </summary>
		private const string ClientSideEventEditor = "Infragistics.WebUI.Design.ClientSideEventEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb";


		bool isTrackingViewState = false;
		StateBag	viewState;



		/// <summary>
		/// Creates a new instance of <see cref="ClientSideEvents"/> class.
		/// </summary>
		public ClientSideEvents()
		{
		}

		/// <summary>
		/// Passing true starts tracking immediately, so handler names set afterwards are included
		/// in the saved state.
		/// </summary>
		internal ClientSideEvents(bool isTrack)
		{
			if (isTrack)
				((IStateManager)this).TrackViewState();
		}

		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the Initialize event.
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// Use the Initialize event to establish initial values for items. You can use it only for 
		/// editors that are constantly represented on the page. For popup editors use the Initializing event.
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[LocalizedDescription("LD_ClientSideEvents_Initialize")]
		[NotifyParentProperty(true)]
		[ClientSideEventArguments("oEdit, text")]
		public string Initialize
		{
			get
			{
				// Every handler getter returns String.Empty instead of null when the key is absent
				// or holds a non-string, so Length is always safe to read.
				object oValue = this.ViewState[InitializeID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[InitializeID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the ValueChange event. 
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// The ValueChange event is always followed by the TextChanged event. You can use
		/// it to set or reset the appropriate action depending on the data type.
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[LocalizedDescription("LD_ClientSideEvents_ValueChange")]
		[NotifyParentProperty(true)]
		[ClientSideEventArguments("oEdit, oldValue, oEvent")]
		public string ValueChange
		{
			get
			{
				object oValue = this.ViewState[ValueChangeID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[ValueChangeID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the TextChanged event. 
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// The TextChanged event occurs after the ValueChange event and therefore is created after the related
		/// value is set. You can use it to notify the user about the event, track the value set, etc.
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[LocalizedDescription("LD_ClientSideEvents_TextChanged")]
		[NotifyParentProperty(true)]
		[ClientSideEventArguments("oEdit, newText, oEvent")]
		public string TextChanged
		{
			get
			{
				object oValue = this.ViewState[TextChangedID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[TextChangedID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the InvalidValue event. 
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// The Value Validator picks up invalid values set in the text box, such as a value that 
		/// exceeds the bounds for masked input or a number that exceeds the allowable number. 
		/// Use this event to forge what the Value Validator does when it picks up an invalid value. 
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[LocalizedDescription("LD_ClientSideEvents_InvalidValue")]
		[NotifyParentProperty(true)]
		[ClientSideEventArguments("oEdit, fields, oEvent")]
		public string InvalidValue
		{
			get
			{
				object oValue = this.ViewState[InvalidValueID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[InvalidValueID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the CustomButtonPress event. 
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// Use the CustomButtonPress event to define what happens when the user presses down on a custom button.
		/// The event accepts two parameters: oEdit and text representing the WebTextEdit control
		/// object and the button which is being pressed.
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[ClientSideEventArguments("oEdit, text, oEvent")]
		[LocalizedDescription("LD_ClientSideEvents_CustomButtonPress")]
		public string CustomButtonPress
		{
			get
			{
				object oValue = this.ViewState[CustomButtonPressID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[CustomButtonPressID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the KeyDown event.
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// Use the KeyDown event to perform client-side processing when a key is pressed 
		/// down. The event accepts two parameters: oEdit and keyCode representing the
		/// WebTextEdit control object and the key code.
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_ClientSideEvents_KeyDown")]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[ClientSideEventArguments("oEdit, keyCode, oEvent")]
		public string KeyDown
		{
			get
			{
				object oValue = this.ViewState[KeyDownID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[KeyDownID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the KeyPress event. 
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// Use the KeyPress event to perform client-side processing when a key is pressed 
		/// down. Unlike the KeyDown event, the KeyPress event is raised when a key that 
		/// normally produces a keyboard character is pressed. 
		/// The event accepts two parameters: oEdit and keyCode representing the
		/// WebTextEdit control object and the key code.
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[LocalizedDescription("LD_ClientSideEvents_KeyPress")]
		[ClientSideEventArguments("oEdit, keyCode, oEvent")]
		public string KeyPress
		{
			get
			{
				object oValue = this.ViewState[KeyPressID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[KeyPressID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the Focus event. 
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// Use the Focus event to perform an appropriate action when the text box has acquired the focus.
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[LocalizedDescription("LD_ClientSideEvents_Focus")]
		[ClientSideEventArguments("oEdit, text, oEvent")]
		public string Focus
		{
			get
			{
				object oValue = this.ViewState[FocusID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[FocusID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the Blur event.
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// Use the Blur event to perform an appropriate action when the text box has lost 
		/// the focus. This event directly fires an onblur event. 
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[LocalizedDescription("LD_ClientSideEvents_Blur")]
		[ClientSideEventArguments("oEdit, text, oEvent")]
		public string Blur
		{
			get
			{
				object oValue = this.ViewState[BlurID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[BlurID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the Spin event.
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// Use the Spin event to perform an appropriate action when the spin button back is 
		/// pressed. The event arguments include the IgTextEditor object and the ProcessSpinEventArgs object
		/// that is used to identify spin control.
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[LocalizedDescription("LD_ClientSideEvents_Spin")]
		[ClientSideEventArguments("oEdit, delta, oEvent")]
		public string Spin
		{
			get
			{
				object oValue = this.ViewState[SpinID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[SpinID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the MouseDown event.
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// Use the MouseDown event to perform actions when the mouse is pressed down on the 
		/// editor's element. The event arguments include the IgTextEditor object and the
		/// Infragistics.WebUI.Shared.HtmlMouseEvents object.
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[LocalizedDescription("LD_ClientSideEvents_MouseDown")]
		[ClientSideEventArguments("oEdit, text, oEvent")]
		public string MouseDown
		{
			get
			{
				object oValue = this.ViewState[MouseDownID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[MouseDownID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the MouseUp event.
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// Use the MouseUp event to perform actions when the mouse up event occurs on the editor's 
		/// element. The event arguments include the IgTextEditor object and the
		/// Infragistics.WebUI.Shared.HtmlMouseEvents object.
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[LocalizedDescription("LD_ClientSideEvents_MouseUp")]
		[ClientSideEventArguments("oEdit, text, oEvent")]
		public string MouseUp
		{
			get
			{
				object oValue = this.ViewState[MouseUpID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[MouseUpID] = value;
			}
		}
		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the MouseMove event.
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// Use the MouseMove event to perform actions when the mouse moves over the editor's 
		/// element. The event arguments include the IgTextEditor object and the
		/// Infragistics.WebUI.Shared.HtmlMouseEvents object.
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_ClientSideEvents_MouseMove")]
		[ClientSideEventArguments("oEdit, text, oEvent")]
		public string MouseMove
		{
			get
			{
				object oValue = this.ViewState[MouseMoveID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[MouseMoveID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the client-side function/handler for the MouseOut event.
		/// </summary>
		/// <remarks>
		/// <para class="body">
		/// Use the MouseOut event to perform actions when the mouse out event occurs on the editor's 
		/// element. The event arguments include the IgTextEditor object and the
		/// Infragistics.WebUI.Shared.HtmlMouseEvents object.
		/// </para>
		/// </remarks>
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[Editor(ClientSideEventEditor,typeof(UITypeEditor))]
		[LocalizedDescription("LD_ClientSideEvents_MouseOut")]
		[ClientSideEventArguments("oEdit, text, oEvent")]
		public string MouseOut
		{
			get
			{
				object oValue = this.ViewState[MouseOutID];
				return (oValue is string) ? (string)oValue : String.Empty;
			}
			set
			{
				this.ViewState[MouseOutID] = value;
			}
		}

		/// <summary>
		/// This method overrides the <b>Object.ToString()</b> method.
		/// </summary>
		public override string ToString()
		{
			string sRet = String.Empty;
			if (HasData())
			{
				try
				{
					// A missing resource is swallowed and the empty string is kept.
					sRet = SR.GetString("ToString_HasData");
				}
				catch (MissingManifestResourceException)
				{
				}
			}
			return sRet;
		}


		/// <summary>
		/// Resets (deletes) all user-defined client-side events. This is used when resetting the style 
		/// of the <see cref="WebTextEdit"/> control.
		/// </summary>
		public void Reset()
		{
			// Only clears the bag, which stays allocated and keeps its tracking state. A bag that
			// was never created needs no clearing.
			if (this.viewState != null)
				this.viewState.Clear();
		}


		internal bool HasData()
		{
			// This runs first because reading any handler property goes through ViewState, which
			// would allocate an empty bag. It lets the common empty case return without creating
			// one.
			if (!IsDataPossible(this))
				return false;

			return Initialize.Length > 0			||
					InvalidValue.Length > 0			||
					TextChanged.Length > 0			||
					ValueChange.Length > 0			||
					CustomButtonPress.Length > 0	||
					KeyDown.Length > 0				||
					Blur.Length > 0					||
					Focus.Length > 0				||
					KeyPress.Length > 0				||
					Spin.Length > 0					||
					MouseDown.Length > 0			||
					MouseMove.Length > 0			||
					MouseOut.Length > 0				||
					MouseUp.Length > 0;
		}

		/// <summary>
		/// Copies client-side events from another <see cref="ClientSideEvents"/> object.
		/// </summary>
		public void Copy(ClientSideEvents evts)
		{
			// A source with no stored entries leaves this object untouched and does not clear it.
			// Otherwise all fourteen handlers are overwritten, and names the source lacks become
			// empty strings.
			if (!IsDataPossible(evts))
				return;

			Initialize			= evts.Initialize;
			InvalidValue		= evts.InvalidValue;
			TextChanged			= evts.TextChanged;
			ValueChange			= evts.ValueChange;
			CustomButtonPress	= evts.CustomButtonPress;
			KeyPress			= evts.KeyPress;
			KeyDown				= evts.KeyDown;
			Blur				= evts.Blur;
			Focus				= evts.Focus;
			Spin				= evts.Spin;
			MouseDown			= evts.MouseDown;
			MouseMove			= evts.MouseMove;
			MouseOut			= evts.MouseOut;
			MouseUp				= evts.MouseUp;
		}

		internal static bool IsDataPossible(ClientSideEvents evts)
		{
			// True only when the bag exists and holds at least one entry. The entry may be an
			// empty string, so true does not prove a handler is set.
			return evts != null && evts.viewState != null && evts.viewState.Count > 0;
		}

		internal StateBag ViewState
		{
			get
			{
				if (viewState == null)
				{
					// Passing false keeps keys case-sensitive. A bag created after tracking began
					// starts tracking too, so later assignments are saved.
					viewState = new StateBag(false);
					if (isTrackingViewState)
						((IStateManager)viewState).TrackViewState();
				}
				return viewState;
			}
		}

		#region IStateManager Members

		bool IStateManager.IsTrackingViewState
		{
			get
			{
				return isTrackingViewState;
			}
		}

		/// <summary>
		/// Forwards to ViewState, which creates the bag if needed, so loaded handler names always
		/// have somewhere to go.
		/// </summary>
		void IStateManager.LoadViewState(object savedState)
		{
			((IStateManager)this.ViewState).LoadViewState(savedState);
		}

		object IStateManager.SaveViewState()
		{
			// With no bag, nothing was ever set, and null tells the caller there is no state to
			// persist.
			if (viewState != null)
				return ((IStateManager)viewState).SaveViewState();
			return null;
		}

		void IStateManager.TrackViewState()
		{
			// Returning early makes repeated calls harmless, and the bag is told to track only
			// once.
			if (isTrackingViewState)
				return;

			isTrackingViewState = true;
			if (viewState != null)
				((IStateManager)viewState).TrackViewState();
		}

		#endregion

		
	}

	/// <summary>
	/// Public static forwarder to this namespace's SR.GetString. It is hidden from IntelliSense and
	/// property browsers.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
	public static class DesignerProxy
	{
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public static class SR
		{
			[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
			public static string GetString(string name)
			{
				return Infragistics.WebUI.WebDataInput.SR.GetString(name);
			}
		}

	}

}
