using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Infragistics.WebUI.Shared;
using Infragistics.WebUI.Util.Serialization;
using Infragistics.WebUI.WebControls;
using Infragistics.WebUI.Shared.PersistenceMode2010;
using Infragistics.WebUI.Shared.AppStyling;
using Style = Infragistics.WebUI.Shared.Style;
using ClientScript = Infragistics.WebUI.Shared.Util.ClientScript;

namespace Infragistics.WebUI.WebDataInput
{
	/// <summary>
	/// A server control that displays a single-line input text edit control.
	/// </summary>
	[ ToolboxData("<{0}:WebTextEdit runat=server></{0}:WebTextEdit>"),
	Infragistics.WebUI.Design.IntellisenseTargetNamespaceAttribute("http://schemas.infragistics.com/ASPNET/WebControls/WebDataInput"),
	LicenseProvider(typeof(Infragistics.WebUI.Shared.UltraLicenseProvider)),
	Infragistics.WebUI.Shared.UltraLicenseAttribute("WebDataInput.WebTextEdit"),
	ValidationProperty("Text"),
	ControlValueProperty("Value"),
	Designer ("Infragistics.WebUI.WebDataInput.Design.WebTextEditDesigner, Infragistics.WebUI.WebDataInput.v11.1.Design, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb"),
	DefaultProperty("Text"), DefaultEvent("ValueChange")
	]
	public class WebTextEdit : WebControl, IPostBackDataHandler, IPostBackEventHandler, Infragistics.WebUI.Shared.IProvidesEmbeddableEditor, Infragistics.WebUI.Design.IGetClientSideEvents, Infragistics.WebUI.Shared.IGlobalCssRegistration, ISupportPresetSerialization, Infragistics.WebUI.Shared.IUltraLicensedComponent, System.Web.UI.WebControls.WebParts.IWebPartField, Infragistics.WebUI.Shared.IProvideAppStyling		
	{
		#region constants + fields

		private const string BrowserTargetID = "A";
		private const string JavaScriptID = "B";
		private const string JavaScriptCommonID = "C";
		private const string ImageDirectoryID = "D";
		private const string TextID = "E";
		internal const string DataModeID = "F";
		private const string ReadOnlyID = "G";
		private const string UseBrowserDefaultsID = "I";
		internal const string NullableID = "J";
		internal const string NullTextID = "K";
		internal const string PadCharID = "L";
		internal const string PromptCharID = "M";
		internal const string HorizontalAlignID = "N";
		internal const string EmptyPositionCharID = "O";
		internal const string InputMaskID = "P";
		internal const string MinValueID = "R";
		internal const string MaxValueID = "S";
		internal const string FormatID = "T";
		private const string HideEnterKeyID = "Q";
		internal const string DisplayFormatID = "U";
		internal const string MaxLengthID = "X";
		private const string AutoPostBackID = "Y";
		internal const string SelectionOnFocusID = "Z";
		private const string AllowAltPlusDigitsID = "W";
		private const string CellSpacingID = "V";
		private const string Section508CompliantID = "AA";
		internal const string PasswordModeID = "BB";
		internal const string SpinWrapID = "CC";
		private const string LinkedRefreshControlIDID = "DD";
		private const string AsyncModeEnabledID = "EE";
		private const string RegisterInitJavaScriptID = "FF";
		private const string EnableAppStylingID = "GG";
		private const string StyleSetNameID = "II";
		private const string StyleSetPathID = "KK";
		private const string FocusOnInitializationID = "LL";
		internal const string DefJavaScriptFile = "ig_edit.js";
		private const string DefImageDirectory = "/ig_common/images/";
		private const string DefImageDirectory_Property = "";
		internal const string DefJavaScript = "";
		internal const string ResJavaScript = "Infragistics.WebUI.WebDataInput.ig_edit.js";
		internal const string ResImagePath = "Infragistics.WebUI.WebDataInput.Res.";
		internal const string DefJavaScriptCommon = "";
		private const string DefaultStyleSheetFileName = "ig_textedit.css";
		private const string StylePrefixStr = "igtxt_";

		private XmlDocument filterDoc;
		private ClientSideEvents clientSideEvents;
		private ButtonsAppearance buttonsAppearance;
		private SpinButtons spinButtons;
		internal RendererBase renderer;
		internal string htmlID;
		internal int editType;
		internal bool isBad;
		private object postValue;
		private object oldValue;
		private string persistantText;
		internal EventArgs invalidValue;
		private WebAgent agent;
		private ParsedStyleCollection parsedStyles;
		internal string[] cssStrings;
		internal bool globalCssRendered;
		internal bool setFocus;
		private int enabled0;

		#endregion constants + fields

		#region ISupportPresetSerialization Members

		XmlDocument ISupportPresetSerialization.FilterDocument
		{
			get
			{
				// The preset document is cached after the first successful load. If the resource
				// is missing, or loading fails, the result is null and the load is tried again on
				// the next call.
				if (filterDoc != null)
					return filterDoc;

				XmlDocument doc = null;
				Stream stream = null;
				XmlTextReader reader = null;
				try
				{
					stream = typeof(WebTextEdit).Assembly.GetManifestResourceStream( "Infragistics.WebUI.WebDataInput.WebTextEditPresetMask.xml" );
					if ( stream == null )						
						return null;

					reader = new XmlTextReader( stream );
					if (reader != null)
					{
						doc = new XmlDocument();
						doc.Load(reader);
					}
					filterDoc = doc;
				}
				catch (Exception)
				{
				}
				finally
				{
					if ( reader != null )
						reader.Close();
					reader = null;

					if ( stream != null )
						stream.Close();
					stream = null;
				}
				return filterDoc;
			}
		}

		public void SavePreset(string filePath, string name, string desc, PresetType presetType)
		{
			Serializer.SavePreset(this, filePath, name, desc, presetType);
		}

		public void SavePreset(TextWriter textWriter, string name, string desc, PresetType presetType)
		{
			Serializer.SavePreset(this, textWriter, name, desc, presetType);
		}

		public void SavePreset(Stream stream, string name, string desc, PresetType presetType)
		{
			Serializer.SavePreset(this, stream, name, desc, presetType);
		}

		public void LoadPreset(string filePath, bool reset)
		{
			Serializer.LoadPreset(this, filePath, reset);
		}

		public void LoadPreset(Stream stream, bool reset)
		{
			Serializer.LoadPreset(this, stream, reset);
		}

		public void LoadPreset(TextReader reader, bool reset)
		{
			Serializer.LoadPreset(this, reader, reset);
		}

		#endregion ISupportPresetSerialization Members

		#region events & handlers

		/// <summary>
		/// Event fires after the text value has changed. This event is enabled when it is
		/// connected to a server event handler. The e.g. <see cref="ValueChangeEventArgs"/>
		/// has the new value as well as the old value prior to the change.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_ValueChange"), LocalizedCategory("LC_Action") ]
		public event ValueChangeHandler ValueChange;

		/// <summary>
		/// Event fires when the custom button is pressed. The custom button may be visible
		/// all the time, or only when the WebTextEdit has focus, depending on the setting
		/// of the <c>CustomButtonDisplay</c> property.
		/// This event is enabled when it is connected to a server event handler.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_CustomButtonPress"), LocalizedCategory("LC_Action") ]
		public event CustomButtonPressHandler CustomButtonPress;

		/// <summary>
		/// Event fires when the Enter key is pressed. This event is enabled when it is
		/// connected to a server event handler.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_EnterKeyPress"), LocalizedCategory("LC_Action") ]
		public event EnterKeyPressHandler EnterKeyPress;

		#endregion events

		#region ctors + padding + border

        /// <summary>
        /// Constructor for the WebTextEdit.
        /// </summary>
        public WebTextEdit() : base()
        {
            license = LicenseManager.Validate(this.GetType(), this) as UltraLicense;

			this.agent = new WebAgent( 
				this, 
				StyleInfoNames.ClassNameEditors );			
        }

		internal StylePreset stylePreset = StylePreset.NoChange;
		/// <summary>
		/// Specifies the out of the box styling for the control. 
		/// </summary>
		[LocalizedDescription("LD_TextEdit_StylePreset"),DefaultValue(Infragistics.WebUI.WebDataInput.StylePreset.NoChange), LocalizedCategory("LC_Appearance"), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public StylePreset StylePreset
		{
			get
			{
				return this.stylePreset;
			}

			set
			{
				// The field is assigned before the preset is applied, so the preset code sees the
				// new value.
				StylePresetFromCode.Preset(this, this.stylePreset = value, true);
			}
		}

		/// <summary>
		/// Shows the about dialog at design time.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_About"), LocalizedCategory("LC_Design"), DesignOnly(true),
		EditorBrowsable(EditorBrowsableState.Never), ParenthesizePropertyName(true),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		Editor("Infragistics.WebUI.Shared.AboutDialogEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor)) ]
		public object About
		{
			get
			{
				return null;
			}
		}

		UltraLicense Infragistics.WebUI.Shared.IUltraLicensedComponent.License
		{
			get
			{
				return license;
			}
		}


		private Padding padding;

		/// <summary>
		/// The padding (space around text within the element) in each of the different
		/// sides of the element. All the padding values must be positive integers.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_Padding"), PersistenceMode(PersistenceMode.InnerProperty),
		LocalizedCategory("LC_Appearance") ]
		public Padding Padding
		{
			get
			{
				if (padding == null)
				{
					padding = new Padding();
					// A child created after tracking has begun must start tracking too, or later
					// changes to it would not be saved in view state.
					if (IsTrackingViewState) 
						((IStateManager) padding).TrackViewState();
				}
				return padding;
			}
		}

		[ EditorBrowsable(EditorBrowsableState.Never) ]
        protected bool ShouldSerializePadding()
        {
            return padding != null && !padding.IsEmpty();
        }

		[ EditorBrowsable(EditorBrowsableState.Never) ]
        public void ResetPadding()
        {
            if (padding != null)
            {
                padding.Reset();
                UpdateDesigner("Padding");
            }
        }

		private BorderDetails borderDetails;

		/// <summary>
		/// The border details of the element. This property is ignored if the control is
		/// rendering down level.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_BorderDetails"), PersistenceMode(PersistenceMode.InnerProperty),
		LocalizedCategory("LC_Appearance") ]
		public BorderDetails BorderDetails
		{
			get
			{
				if (borderDetails == null)
				{
					borderDetails = new BorderDetails();
					if (IsTrackingViewState) 
						((IStateManager) borderDetails).TrackViewState();
				}
				return borderDetails;
			}
		}

		[ EditorBrowsable(EditorBrowsableState.Never) ]
        protected bool ShouldSerializeBorderDetails()
        {
            return borderDetails != null && !borderDetails.IsEmpty();
        }

		[ EditorBrowsable(EditorBrowsableState.Never) ]
        public void ResetBorderDetails()
        {
            if (borderDetails != null)
            {
                borderDetails.Reset();
                UpdateDesigner("BorderDetails");
            }
        }

		internal void CopyToStyle(Style style)
		{
			// The target style is reset first, so nothing from an earlier copy survives. Width and
			// height fall back to the values worked out from inline CSS.
			style.Reset();
            style.CopyFrom(this.ControlStyle);

			Unit w = style.Width;
            if (w.IsEmpty)
			{
				style.Width = this.WidthOfControl;	// try from control's style
			}
			if (style.Height.IsEmpty)
			{
				style.Height = this.HeightOfControl;	// try from control's style
			}

            if (borderDetails != null)
                style.BorderDetails.CopyFrom(borderDetails);

            if (padding != null)
                style.Padding.Copy(padding);
		}

		#endregion ctors + padding + border


		#region properties

		/// <summary>
		/// Gets or sets whether or not a postback occurs when the value changes.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_AutoPostBack"),
		LocalizedCategory("LC_Behavior"), DefaultValue(false)  ]
		public bool AutoPostBack
		{
			get
			{
				Object o = this.ViewState[AutoPostBackID];
				return ( o is bool) ? (bool) o : false;
			}
			set
			{
				this.ViewState[AutoPostBackID] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether or not the value can be modified by the user.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_ReadOnly"), 
		LocalizedCategory("LC_Behavior"), DefaultValue(false)  ]
		public bool ReadOnly
		{
			get
			{
				Object o = this.ViewState[ReadOnlyID];
				return ( o is bool) ? (bool) o : false;
			}
			set
			{
				this.ViewState[ReadOnlyID] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether or not the text edit element uses default styles from the
		/// browser.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_UseBrowserDefaults"),
		LocalizedCategory("LC_Appearance"), DefaultValue(true)  ]
		public bool UseBrowserDefaults
		{
			get
			{
				Object o = this.ViewState[UseBrowserDefaultsID];
				return ( o is bool) ? (bool) o : true;
			}
			set
			{
				this.ViewState[UseBrowserDefaultsID] = value;
			}
		}

		#region new WDI

		/// <summary>
		/// Gets or sets whether or not Alt plus digit key combinations are allowed.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_AllowAltPlusDigits"), 
		LocalizedCategory("LC_Behavior"), DefaultValue(true) ]
		public virtual bool AllowAltPlusDigits
		{
			get
			{
				Object o = this.ViewState[AllowAltPlusDigitsID];
				return ( o is bool) ? (bool) o : true;
			}
			set
			{
				this.ViewState[AllowAltPlusDigitsID] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether or not the underlying hidden input submit button is visible in design mode.
		/// </summary>		
		[ LocalizedDescription("LD_TextEdit_HideEnterKey"),
		LocalizedCategory("LC_Behavior"), DefaultValue(false) ]
		public bool HideEnterKey
		{
			get
			{
				Object o = this.ViewState[HideEnterKeyID];
				return ( o is bool) ? (bool) o : false;
			}
			set
			{
				this.ViewState[HideEnterKeyID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum amount of text that the text box control can accept.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_MaxLength"), 
		LocalizedCategory("LC_Behavior"), DefaultValue(0) ]
		public virtual int MaxLength
		{
			get
			{
				Object o = this.ViewState[MaxLengthID];
				return ( o is int) ? (int) o : 0;
			}
			set
			{
				this.ViewState[MaxLengthID] = value;
			}
		}

		/// <summary>
		/// Gets or sets whether or not the editable element of the WebTextEdit uses the input type of 'password'. When set to true, the value of the 
		/// editable element will always be obscurred by placing a '*' in each of the element's positions. The default value is false.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_PasswordMode"), 
		LocalizedCategory("LC_Behavior"), DefaultValue(false) ]
		public virtual bool PasswordMode
		{
			get
			{
				Object o = this.ViewState[PasswordModeID];
				return ( o is bool) ? (bool) o : false;
			}
			set
			{
				this.ViewState[PasswordModeID] = value;
			}
		}

        [LocalizedCategory("LC_Behavior")]
        [LocalizedDescription("LD_TextEdit_RegisterInitJavaScript")]
        [DefaultValue(true)]
		public bool RegisterInitJavaScript
        {
            get
            {
                Object o = this.ViewState[RegisterInitJavaScriptID];
                return (o == null || o is bool == false) ? true : (bool)o;
            }
            set
            {
                this.ViewState[RegisterInitJavaScriptID] = value;
            }
        }

		#endregion new WDI

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <remarks>
		/// Text is the actual property, value is merely 'overlayed' on text to make it easier to
		/// generically retrieve and set values from the control.
		/// </remarks>
		[ LocalizedDescription("LD_TextEdit_Value"), LocalizedCategory("LC_Data"), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		Bindable(true), TypeConverterAttribute(typeof(StringConverter)) ]
		public virtual object Value
		{
			get
			{
				return Text;
			}
			set
			{
				// A null value is stored as an empty string, and any other value as its ToString()
				// result.
				Text = value == null ? "" : value.ToString();
				UpdateDesigner("Text");
			}
		}

		/// <summary>
		/// Gets or sets the text.
		/// </summary>
		/// <remarks>
		/// <seealso cref="Value"/>
		/// </remarks>
		[ LocalizedDescription("LD_TextEdit_Text"), LocalizedCategory("LC_Data") ]
		public virtual String Text
		{
			get
			{
				return PersistantText;
			}
			// Carriage returns and line feeds are removed and tabs become spaces, so "a\r\nb\tc"
			// is stored as "ab c". Null becomes "". This keeps the single-line value free of
			// control characters.
			set
			{
				// date convert is done via Text in some controls
				value = value == null ? "" :
					value.Replace("\r", "").Replace("\n", "").Replace('\t', ' ');
				PersistantText = value;
			}
		}

		[ EditorBrowsable(EditorBrowsableState.Never) ]
        protected virtual bool ShouldSerializeText()
        {
            return Text.Length > 0;
        }

		[ EditorBrowsable(EditorBrowsableState.Never) ]
        public virtual void ResetText()
        {
            Text = string.Empty;
            UpdateDesigner("Text");
        }

		/// <summary>
		/// Gets or sets the 'real' value.
		/// </summary>
		[ Browsable(false) , EditorBrowsable(EditorBrowsableState.Never) ]
		protected virtual String PersistantText
		{
			get
            {
                String persText = null;
                persText = this.persistantText;

                // The local field takes precedence over the "E" view state entry, which is the
                // same key as TextID. An unset text reads as an empty string, never null.
                if (persText == null)
                    persText = this.ViewState["E"] as String;

                if (persText != null)
                    return persText;

                return String.Empty;
            }
			set
			{
				if (value == null)
					value = "";
				else if (editType >= 4 && editType <= 6)	// 5/18/05 for masked email field - force upper case
					value = value.ToUpper( CultureInfo.InvariantCulture);

				// when view state is disabled the text is kept locally
				if (!this.EnableViewState && !this.IsDesign)
				{
					this.persistantText = value;
					value = null;
				}

                if (value != null)
                {
                    this.ViewState["E"] = value;
                }

				UpdateDesigner0();
			}
		}

		/// <summary>
		/// Gets or sets whether or not empty text ('') is valid.
		/// </summary>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		[ LocalizedDescription("LD_TextEdit_Nullable"), 
		LocalizedCategory("LC_Behavior"), DefaultValue(true), Browsable(false) ]
		public virtual bool Nullable
		{
			get
			{
				Object o = this.ViewState[NullableID];
				return ( o is bool) ? (bool) o : true;
			}
			set
			{
				this.ViewState[NullableID] = value;
			}
		}	

		/// <summary>
		/// Gets or sets whether or not the spin buttons wrap to the other extreme after
		/// going past one end of the range of valid values.
		/// </summary>		
		[ EditorBrowsable(EditorBrowsableState.Never), 
		LocalizedDescription("LD_TextEdit_SpinWrap"),
		LocalizedCategory("LC_Behavior"), DefaultValue(false), Browsable(false) ]
		public virtual bool SpinWrap
		{
			get
			{
				Object o = this.ViewState[SpinWrapID];
				return ( o is bool) ? (bool) o : false;
			}
			set
			{
				this.ViewState[SpinWrapID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the horizontal alignment of the contained description text
		/// within the text area of the WebMaskEdit.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_HorizontalAlign"), 
		LocalizedCategory("LC_Appearance"), DefaultValue(HorizontalAlign.NotSet) ]
		public virtual HorizontalAlign HorizontalAlign
		{
			get
			{
				Object o = this.ViewState[HorizontalAlignID];
				return ( o is HorizontalAlign) ? (HorizontalAlign) o : HorizontalAlign.NotSet;
			}
			set
			{
				this.ViewState[HorizontalAlignID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the action that occurs when the WebMaskEdit element gets the focus.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_SelectionOnFocus"),
		LocalizedCategory("LC_Behavior"), DefaultValue(SelectionOnFocus.CaretToEnd) ]
		public virtual SelectionOnFocus SelectionOnFocus
		{
			get
			{
				Object o = this.ViewState[SelectionOnFocusID];
				return ( o is SelectionOnFocus) ? (SelectionOnFocus) o : SelectionOnFocus.CaretToEnd;
			}
			set
			{
				this.ViewState[SelectionOnFocusID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the space between each of the splitter bars. If the property is not set, the control will check 
		/// and use the value of the 'DefaultCellSpacing' property from WebConfig.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_CellSpacing"), 
		LocalizedCategory("LC_Appearance"), DefaultValue(0) ]
		public int CellSpacing
		{
			get
			{
				Object o = this.ViewState[CellSpacingID];
				return ( o is int) ? (int) o : 0;
			}
			set
			{
				this.ViewState[CellSpacingID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the client-side events.
		/// </summary>
		[ PersistenceMode(PersistenceMode.InnerProperty), LocalizedDescription("LD_TextEdit_ClientSideEvents"),
		LocalizedCategory("LC_Behavior"), TypeConverter(typeof(ExpandableObjectConverter)) ]
		public ClientSideEvents ClientSideEvents
		{
			get
			{
				if ( clientSideEvents == null )
				{
					clientSideEvents = new ClientSideEvents(IsTrackingViewState);
				}
				return clientSideEvents;
			}
		}

		[ EditorBrowsable(EditorBrowsableState.Never) ]
        protected bool ShouldSerializeClientSideEvents()
        {
            return clientSideEvents != null && clientSideEvents.HasData();
        }

		[ EditorBrowsable(EditorBrowsableState.Never) ]
        public void ResetClientSideEvents()
        {
            if (clientSideEvents != null)
            {
                clientSideEvents.Reset();
                Infragistics.WebUI.Shared.Style.UpdateDesigner(this, "ClientSideEvents");
            }
        }

		/// <summary>
		/// Gets or sets the custom buttons appearance.
		/// </summary>
		[ PersistenceMode(PersistenceMode.InnerProperty), LocalizedDescription("LD_TextEdit_ButtonsAppearance"),
		LocalizedCategory("LC_Appearance"), TypeConverter(typeof(ExpandableObjectConverter)) ]
		public ButtonsAppearance ButtonsAppearance
		{
			get
			{
				if ( buttonsAppearance == null )
				{
					buttonsAppearance = new ButtonsAppearance(this, IsTrackingViewState);
				}
				return buttonsAppearance;
			}
		}

		[ EditorBrowsable(EditorBrowsableState.Never) ]
        protected bool ShouldSerializeButtonsAppearance()
        {
            return buttonsAppearance != null && buttonsAppearance.HasData();
        }

		[ EditorBrowsable(EditorBrowsableState.Never) ]
        public void ResetButtonsAppearance()
        {
            if (buttonsAppearance != null)
            {
                buttonsAppearance.Reset();
                Infragistics.WebUI.Shared.Style.UpdateDesigner(this, "ButtonsAppearance");
            }
        }

		/// <summary>
		/// Gets or sets the appearance of the Spin buttons.
		/// </summary>
		[ PersistenceMode(PersistenceMode.InnerProperty), LocalizedDescription("LD_TextEdit_SpinButtons"),
		LocalizedCategory("LC_Appearance"), TypeConverter(typeof(ExpandableObjectConverter)),
		Browsable(false), EditorBrowsable(EditorBrowsableState.Never) ]
		public virtual SpinButtons SpinButtons
		{
			get
			{
				if ( spinButtons == null )
				{
					spinButtons = new SpinButtons(this, IsTrackingViewState);
				}
				return spinButtons;
			}
		}

		[ EditorBrowsable(EditorBrowsableState.Never) ]
        protected bool ShouldSerializeSpinButtons()
        {
            return spinButtons != null && spinButtons.HasData();
        }

		[ EditorBrowsable(EditorBrowsableState.Never) ]
        public void ResetSpinButtons()
        {
            if (spinButtons != null)
            {
                spinButtons.Reset();
                Infragistics.WebUI.Shared.Style.UpdateDesigner(this, "SpinButtons");
            }
        }

		/// <summary>
		/// Gets whether or not the control is enabled (this takes into account whether
		/// the parent control is enabled as well).
		/// </summary>
		/// <value> bool </value>
		internal bool Enabled0
		{
			get
			{
				// enabled0 is a cached tri-state: 0 means not yet computed, 1 enabled, -1
				// disabled. The walk climbs parents until some WebControl has Enabled false or the
				// top is reached. Render resets it to 0, so the parent chain is checked again on
				// every render.
				Control parent = this;
				while (enabled0 == 0)
				{
					if (parent == null)
					{
						enabled0 = 1;
						break;
					}
					WebControl wc = parent as WebControl;
					if (wc != null && !wc.Enabled)
					{
						enabled0 = -1;
					}
					else
					{
						parent = parent.Parent;
					}
				}
				return enabled0 >= 0;
			}
		}

		
		#region appstyling

		/// <summary>
		/// Gets/sets whether this control is using the App Styling rendering architecture
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_EnableAppStyling"), LocalizedCategory("LC_AppStyling"), DefaultValue(Infragistics.WebUI.Shared.DefaultableBoolean.Default) ]
		public Infragistics.WebUI.Shared.DefaultableBoolean EnableAppStyling
		{
			get
			{
				Object o = this.ViewState[EnableAppStylingID];
				return ( o is Infragistics.WebUI.Shared.DefaultableBoolean) ? (Infragistics.WebUI.Shared.DefaultableBoolean) o : Infragistics.WebUI.Shared.DefaultableBoolean.Default;
			}
			set
			{
				this.ViewState[EnableAppStylingID] = value;
				// Changing this setting invalidates the cached class names and the app-styling
				// decision.
				this.cssStrings = null;
				this.isAppStyling = 0;
			}
		}
		/// <summary>
		/// Gets/sets the name of the set of named styles that this control will use for rendering
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_StyleSetName"), LocalizedCategory("LC_AppStyling"), DefaultValue("") ]
		[Editor("Infragistics.WebUI.Design.StyleSetNameEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		public string StyleSetName
		{
			get
			{
				Object o = this.ViewState[StyleSetNameID];
				return ( o is string) ? (string) o : string.Empty;
			}
			set
			{
				// Setting the same value again is a no-op. A change clears the parsed styles so
				// they are loaded again for the new set.
				if(this.StyleSetName == value)
					return;

				this.parsedStyles = null;
				

				this.ViewState[StyleSetNameID] = value;		
			}
		}
		/// <summary>
		/// Gets/sets the path (without the file name) to the folder that holds the styles.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_StyleSetPath"), LocalizedCategory("LC_AppStyling"), DefaultValue("") ]
		public string StyleSetPath
		{
			get
			{
				Object o = this.ViewState[StyleSetPathID];
				return ( o is string) ? (string) o : string.Empty;
			}
			set
			{
				if(this.StyleSetPath == value)
					return;

				this.parsedStyles = null;
				

				this.ViewState[StyleSetPathID] = value;
			}
		}

		/// <summary>
		/// Gets whether the control renders with the App Styling architecture.
		/// </summary>
		internal bool IsAppStyling
		{
			get
			{
				// isAppStyling caches 1 or -1. It is reset to 0 by the EnableAppStyling setter and
				// by OnInit, which forces a recompute. App styling needs EnableAppStyling not
				// False, the agent to resolve it as enabled, and up-level rendering.
				if (this.isAppStyling == 0)
				{
					if (this.EnableAppStyling != Infragistics.WebUI.Shared.DefaultableBoolean.False && this.agent.EnableAppStylingResolved && IsRenderUp())
						this.isAppStyling = 1;
					else
						this.isAppStyling = -1;
				}
				return this.isAppStyling > 0;
			}
		}

		
		#region IProvideAppStyling Members
		
		string Infragistics.WebUI.Shared.IProvideAppStyling.StyleSheetFileName
		{
			get
			{
				return WebTextEdit.DefaultStyleSheetFileName;
			}
			set
			{
			}
		}

		Infragistics.WebUI.Shared.ParsedStyleCollection Infragistics.WebUI.Shared.IProvideAppStyling.ParsedStyles
		{
			get
			{
				return this.parsedStyles;
			}
			set
			{
				this.parsedStyles = value;
			}
		}

		string Infragistics.WebUI.Shared.IProvideAppStyling.StylePrefix
		{
			get
			{
				return StylePrefixStr;
			}
			set
			{
			}
		}

		void Infragistics.WebUI.Shared.IProvideAppStyling.DesignRefresh(bool enableAppStyling, string styleSetName, string styleSetPath)
		{
			this.agent.HandleDesignRefresh(enableAppStyling, styleSetName, styleSetPath);
		}

		string Infragistics.WebUI.Shared.IProvideAppStyling.ResolveImageUrl(string url)
		{
			return this.agent.ResolveImageUrl(url);
		}

		string Infragistics.WebUI.Shared.IProvideAppStyling.StyleSetPathResolved
		{
			get
			{
				return this.agent.StyleSetPathResolved;
			}
		}

		void Infragistics.WebUI.Shared.IProvideAppStyling.InitializeStyles()
		{
			if (this.agent == null || ! this.IsAppStyling)
				return;

			// perform the necessary init work
			agent.HandleAppStylingInitializeStyles();

            Style buttonStyle = null;
            Style editBoxStyle = new Style(false);
            this.CopyToStyle(editBoxStyle);
            if (this.HasButtons)
            {
                buttonStyle = new Style(false);

                buttonStyle.Font.MergeWith(this.Font);

                buttonStyle.BackColor = this.BackColor;
                buttonStyle.ForeColor = this.ForeColor;

                buttonStyle.CssClass = this.CssClass;
            }

            // add important missing styles where it can
            if (buttonStyle != null)
                agent.InitializeStyleRole(buttonStyle, 6);
            // The edit box gets role 0 when buttons are shown and role 1 when they are not.
            agent.InitializeStyleRole(editBoxStyle, this.HasButtons ? 0 : 1);
            agent.InitializeStyleRole(this.ButtonsAppearance.ButtonStyle, 2);
            agent.InitializeStyleRole(this.ButtonsAppearance.ButtonHoverStyle, 3);
            agent.InitializeStyleRole(this.ButtonsAppearance.ButtonPressedStyle, 4);
            agent.InitializeStyleRole(this.ButtonsAppearance.ButtonDisabledStyle, 5);

            // initialize latest array
            if (this.cssStrings == null)
                this.cssStrings = new string[6];

			// initialize array propert each time so that we get correct different values for rendering
            this.cssStrings[0] = agent.GetStyleClassString(editBoxStyle);
            this.cssStrings[1] = agent.GetStyleClassString(this.ButtonsAppearance.ButtonStyle);
            this.cssStrings[2] = agent.GetStyleClassString(this.ButtonsAppearance.ButtonHoverStyle);
            this.cssStrings[3] = agent.GetStyleClassString(this.ButtonsAppearance.ButtonPressedStyle);
            this.cssStrings[4] = agent.GetStyleClassString(this.ButtonsAppearance.ButtonDisabledStyle);
            // Slot 5 holds the outer button style, which is null when there are no buttons. The
            // slots are refreshed on every call so each render gets current class names.
            this.cssStrings[5] = agent.GetStyleClassString(buttonStyle);
		}

		#endregion

		#endregion

		#region props

        /// <summary>
        /// Specifies the type of web browser for which this WebTextEdit is be optimized. If this property is explicitly set
		/// to a valid choice (a non-zero value), the WebTextEdit will not check any other capabilities. If this property is not 
		/// set, the control will check for the value of the 'DefaultBrowserTarget' property from WebConfig. 
		/// If the value of 'DefaultBrowserTarget' is not set, the control will look at the browser's capabilities and decide if 
		/// the up-level render model should be used. 
        /// </summary>		
		[LocalizedDescription("LD_TextEdit_BrowserTarget"),
		LocalizedCategory("LC_Behavior"), DefaultValue(BrowserTarget.Auto)]
        public BrowserTarget BrowserTarget
        {
            get
            {
                Object o = this.ViewState[BrowserTargetID];
                // The stored value is cast without a type check, so anything placed under this key
                // must be a BrowserTarget.
                return (o != null) ? (BrowserTarget)o : BrowserTarget.Auto;
            }
            set
            {
                this.ViewState[BrowserTargetID] = value;
                // The cached renderer is dropped so the next render picks up or down level again.
                renderer = null;
            }
        }

		/// <summary>
		/// Gets or sets the name of the file that contains the client-side code for the grid. This
		/// property is ignored if the BrowserTarget is set to DownLevel. The default file is Ig_Edit.js,
		/// a version of this which debugs is in the \js directory.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_JavaScriptFileName"),
		LocalizedCategory("LC_JavaScriptFiles"), DefaultValue("") ]
		public string JavaScriptFileName
		{
			get
			{
				Object o = this.ViewState[JavaScriptID];
				return ( o is string) ? ((string) o).Trim() : "";
			}
			set
			{
				this.ViewState[JavaScriptID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the file that contains the common client-side code. The default
		/// file is ig_shared.js, a version of this which debugs is in the \js directory.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_JavaScriptFileNameCommon"),
		LocalizedCategory("LC_JavaScriptFiles"), DefaultValue("") ]
		public string JavaScriptFileNameCommon
		{
			get
			{
				Object o = this.ViewState[JavaScriptCommonID];
				return ( o is string) ? ((string) o).Trim() : "";
			}
			set
			{
				this.ViewState[JavaScriptCommonID] = value;
			}
		}

		/// <summary>
		/// Gets or sets the directory that contains all the images used by the images used
		/// by this control.
		/// </summary>
		[ LocalizedDescription("LD_TextEdit_ImageDirectory"),
		LocalizedCategory("LC_Images"), UrlProperty(), DefaultValue("") ]
		public string ImageDirectory
		{
			get
			{
				Object o = this.ViewState[ImageDirectoryID];
				return ( o is string) ? ((string) o).Trim() : "";
			}
			set
			{
				this.ViewState[ImageDirectoryID] = value;
			}
		}

		#endregion

		#endregion

        #region new code currently not consumed by WDI
        #region Section508Compliant
		/// <summary>
		/// Gets or sets whether or not the underlying elements are in compliance with www.section508.gov
		/// requirements such as providing html labels tag to support screen reader software.
		/// Guidelines authority: http://www.section508.gov/index.cfm?FuseAction=Content&amp;ID=SoftwareTechStds
		/// </summary>		
		[LocalizedDescription("LD_TextEdit_Section508Compliant"), LocalizedCategory("LC_Behavior"), DefaultValue(false)]
		public bool Section508Compliant
		{
			get
			{
				Object o = this.ViewState[Section508CompliantID];
				return (o is bool) ? (bool)o : false;
			}
			set
			{
				this.ViewState[Section508CompliantID] = value;
			}
		}
        #endregion Section508Compliant

        #region FocusOnInitialization
        /// <summary>
        /// Gets or sets whether or not the editable element of the WebTextEdit will be focused on initialization. The default value is false.
        /// </summary>
        [LocalizedCategory("LC_Behavior")]
        [LocalizedDescription("LD_TextEdit_FocusOnInitialization")]
        [DefaultValue(false)]
        public bool FocusOnInitialization
        {
            get
            {
                Object o = this.ViewState[FocusOnInitializationID];
                return (o is bool) ? (bool)o : false;
            }
            set
            {
                this.ViewState[FocusOnInitializationID] = value;
            }
        }
        #endregion FocusOnInitialization
        #endregion new code currently not consumed by WDI

        /// <summary>
        /// Sets focus to the control.
        /// </summary>
        public override void Focus()
        {
            this.setFocus = true;
        }

		internal Unit WidthOfControl
		{
			get
			{
				if (!this._widthHeightOnceCalculated)
				{
					this.CalculateWidthHeight();
				}
				return this._widthOfControl;
			}
		}

		internal Unit HeightOfControl
		{
			get
			{
				if (!this._widthHeightOnceCalculated)
				{
					this.CalculateWidthHeight();
				}
				return this._heightOfControl;
			}
		}

		/// <summary>
		/// Calculates the width and height of the control
		/// </summary>
		private void CalculateWidthHeight()
		{
			// The flag is set first, so repeated WidthOfControl/HeightOfControl reads reuse this
			// result until Render recalculates it.
			this._widthHeightOnceCalculated = true;

			this._widthOfControl = this.Width;
			// 7.13.5
			// from style
			string s;
			if (this._widthOfControl.IsEmpty)
			{
				s = Attributes.CssStyle["width"];
				// If Width is empty, fall back to the inline CSS width, trying the lower-case key
				// and then the upper-case one. A value that will not parse leaves the unit empty.
				if (s == null || s.Length == 0) s = Attributes.CssStyle["WIDTH"];
				if (s != null && s.Length > 0)
				{
					try
					{
						this._widthOfControl = Unit.Parse(s, CultureInfo.InvariantCulture);
					}
					catch (Exception) { }
				}
			}
			this._heightOfControl = this.Height;
			if (this._heightOfControl.IsEmpty)
			{
				s = Attributes.CssStyle["height"];
				if (s == null || s.Length == 0) s = Attributes.CssStyle["HEIGHT"];
				if (s != null && s.Length > 0)
				{
					try
					{
						this._heightOfControl = Unit.Parse(s, CultureInfo.InvariantCulture);
					}
					catch (Exception) { }
				}
			}
		}

		internal void UpdateDesigner(string propName)
		{
			Infragistics.WebUI.Shared.Style.UpdateDesigner(this, propName);
		}

		private Style CreateStyle(string propName)
		{
			Style style = new Style(IsTrackingViewState);
			style.SetDesignerOwner(this, propName);
			return style;
		}

		private int designModeFlag;

		/// <summary>
		/// Called after the text is changed.
		/// </summary>
		protected virtual void UpdateDesigner0()
		{
			UpdateDesigner("Text");
			// logically controls with inner element values should also update their value
			UpdateDesigner("Value");
		}

		#region Infragistics.WebUI.Shared.IProvidesEmbeddableEditor Members

		string Infragistics.WebUI.Shared.IProvidesEmbeddableEditor.EditorID
		{
			get { return ID; }
		}

		string Infragistics.WebUI.Shared.IProvidesEmbeddableEditor.EditorClientID
		{
			get 
			{ 
				InitID();
				return IsRenderUp() ? editorID : htmlID; 
			}
		}

		/// <summary>
		/// Returns whether or not this editor can handle input of the specified type.
		/// </summary>
		/// <param name="type"> the type to test against</param>
		/// <returns> true if type is acceptable input</returns>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		public virtual bool CanEditType(Type type)
		{
			// Only the string type is editable. Null returns false.
			return type != null && type.Equals(typeof(string));
		}

		/// <summary>
		/// Returns whether or not this editor can render the specified type for display.
		/// </summary>
		/// <param name="type"> the type to test against</param>
		/// <returns> true if type can be rendered for display</returns>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		public virtual bool CanRenderType(Type type)
		{
			return CanEditType(type);
		}

		/// <summary>
		/// Returns that value of this object rendered as a string.
		/// </summary>
		/// <param name="value"> the object to render as a string</param>
		/// <returns> value of the object rendered as a string</returns>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		public virtual string RenderValue(object value)
		{
			return value == null ? String.Empty : value.ToString();
		}

		#endregion

		#region client-side events

		object Infragistics.WebUI.Design.IGetClientSideEvents.GetClientSideEvents()
		{
			return this.ClientSideEvents;
		}

		String Infragistics.WebUI.Design.IGetClientSideEvents.GetClientSideControlName()
		{
			return this.ID;
		}

		[ EditorBrowsable(EditorBrowsableState.Never) ]
		public virtual void RenderProps(StringBuilder str)
		{	// 7.13.5 to fix illegal chars
			str.Append('"').Append(ToClientString(this.Text)).Append('"');
		}

		#endregion client-side events

		#region state + track

		/// <summary>
		/// Loads the state of the object's child objects.
		/// </summary>
		/// <param name="savedState"> the state of the object's children</param>
		protected override void LoadViewState(Object savedState)
		{
			if (savedState == null)
				return;

			object[] state = null;

			if (savedState is System.Web.UI.Pair)
			{
				Pair pair = (Pair) savedState;
				object second = pair.Second;
				if (second != null && second is object[])
				{
					// A six-element array means the base class's own Second was appended in slot
					// 5. Pull it out and clear the slot before restoring the Pair, so the base
					// class sees its own state and the child loop below never reads slot 5.
					state = (object[]) second;
					// the base class state may be appended in the last slot
					if (state.Length == 6)
					{
						second = state[5];
						state[5] = null;
					}
					else
						second = null;
					pair.Second = second;
				}
				// The base class is only given the Pair when it holds something of its own. A Pair
				// created by SaveViewState with a null First and only child state is skipped.
				if (pair.First != null || second != null)
					base.LoadViewState(savedState);
			}
			// save view state variant
			else if (savedState is object[])
			{
				object[]	o = (object[]) savedState;
				if ( o.Length == 2 )
				{						
					if ( o[1] is object[] )
						state = (object[]) o[1];

					// object returned by the base class
					base.LoadViewState(o[0]);
					
				}				
			}
			
			if ( state == null ) return;

 
			object obj;

            int st = 0;
			// Each slot is read only if the array is long enough and the entry is non-null.
			// Trimmed arrays shorter than five therefore leave later children untouched. Using the
			// properties here creates the child objects on demand.
			if (state.Length > st && (obj = state[st]) != null)
				((IStateManager) BorderDetails).LoadViewState(obj);

			st++;

			if (state.Length > st && (obj = state[st]) != null)
				((IStateManager) ButtonsAppearance).LoadViewState(obj);

			st++;

			if (state.Length > st && (obj = state[st]) != null)
				((IStateManager) SpinButtons).LoadViewState(obj);

			st++;

			if (state.Length > st && (obj = state[st]) != null)
				((IStateManager) ClientSideEvents).LoadViewState(obj);

			
			st++;

			if (state.Length > st && (obj = state[st]) != null)
				((IStateManager) Padding).LoadViewState(obj);


		}

		/// <summary>
		/// Returns an object holding the state of the object's children.
		/// </summary>
		protected override object SaveViewState()
		{
			// The state array has six slots but only five hold child state, in the order border
			// details, buttons appearance, spin buttons, client-side events, padding.
			// LoadViewState reads them back by position, so the order must not change. The sixth
			// slot is kept free for the base class's Pair.Second.
			object[] saved = null;
			object[] state = new object[6];

            //for backward compatibility, the order must be maintained

            int s = 0;
            state[s++] = this.borderDetails == null ? null : ((IStateManager) this.borderDetails).SaveViewState();
            state[s++] = this.buttonsAppearance == null ? null : ((IStateManager) this.buttonsAppearance).SaveViewState();
            state[s++] = this.spinButtons == null ? null : ((IStateManager) this.spinButtons).SaveViewState();
            state[s++] = this.clientSideEvents == null ? null : ((IStateManager) this.clientSideEvents).SaveViewState();
            state[s++] = this.padding == null ? null : ((IStateManager) this.padding).SaveViewState();

            // Walk back past trailing null slots so only the used prefix is saved. For example, if
            // only padding has state, s stops at 4 and saved gets length 5. If every slot is null,
            // s ends at -1 and saved stays null.
            while (s-- > 0)
			{
				if (state[s] != null)
					break;
			}

			if (s >= 0)
			{
				saved = new object[s += 1];
				while (s-- > 0)
				{
					saved[s] = state[s];
				}
			}

			// may not be necessary: save the state of the base class
			object baseState = base.SaveViewState();

			if (baseState == null)
			{
				return (saved == null) ? null : (object) new Pair(null, saved);
			}

			// When the base state is a Pair, this control's array rides in its Second. When it is
			// not a Pair, a two-element array {baseState, saved} is returned, which LoadViewState
			// handles as its object[] variant.
			if (baseState is System.Web.UI.Pair)
			{
				// there is no 3rd slot defined in the Pair class,
				// so the base class state goes into the last slot of this control's state.
                if (((Pair)baseState).Second != null)
                {
                    // Here the full six-slot array is stored, not the trimmed copy. The base state
                    // goes in the last slot, which is how LoadViewState tells the two layouts
                    // apart (length 6 means slot 5 holds the base state).
                    state[state.Length - 1] = ((Pair)baseState).Second;
                    ((Pair)baseState).Second = state;
                }
                else
                    ((Pair)baseState).Second = saved;
					
				return baseState;
			}
			// save view state variant
			else
			{
				return new object[] { baseState, saved };
			}
		}

		/// <summary>
		/// Tells the object's children to ignore their state.
		/// </summary>
		protected override void TrackViewState()
		{
			// may not be necessary: let the base class ignore its state
			base.TrackViewState();

			if (this.borderDetails != null)
				((IStateManager) this.borderDetails).TrackViewState();

			if (this.buttonsAppearance != null)
				((IStateManager) this.buttonsAppearance).TrackViewState();

			if (this.spinButtons != null)
				((IStateManager) this.spinButtons).TrackViewState();

			if (this.clientSideEvents != null)
				((IStateManager) this.clientSideEvents).TrackViewState();

            if (this.padding != null)
                ((IStateManager)this.padding).TrackViewState();
		}

		internal StateBag GetBag()
		{
			return this.ViewState;
		}

		#endregion state + track

		#region oninit

		/// <summary>
		/// Called after the control is initialized.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			// 7.15 will be copying this to make the class re-entrant
			if (this.renderer != null)
			{
				// A non-null renderer means this instance has already rendered once. Per-request
				// caches are cleared and a new agent is made so that stale values are not carried
				// into this request.
				this.renderer = null;

				this.postValue = this.oldValue = null;
				this.invalidValue = null;

				this.isAppStyling = 0;

				this.globalCssRendered = false;
				this._hasButtons = 0;

				this.setFocus = false;
				cssStrings = null;
				this.persistantText = null;

				this.agent = new WebAgent( 
					this, 
					StyleInfoNames.ClassNameEditors );
				
				this.parsedStyles = null;
			}
			
			Page p = this.Page;
			if (p == null) 
				return;

			// Control state is needed to keep the text when view state is disabled.
			p.RegisterRequiresControlState( this );

			this.agent.HandleAppStylingOnInit( this );
		}

		private bool _widthHeightOnceCalculated = false;
		private Unit _widthOfControl = Unit.Empty;
		private Unit _heightOfControl = Unit.Empty;

		#endregion oninit


		#region onload + onpre

		/// <summary>
		/// Loads the control's extra state information.
		/// </summary>
		/// <param name="savedState"> the extra state information</param>
		protected override void LoadControlState(object savedState)
		{
			// A restored string fills the local field directly, bypassing the setter's
			// upper-casing and designer updates.
			String s = savedState as String;
			if (s != null)
				this.persistantText = s;
		}

		/// <summary>
		/// Saves the control's extra state information.
		/// </summary>
		/// <returns> the extra state information</returns>
		protected override object SaveControlState()
		{
			// Control state carries the text only when view state is disabled. Returning null
			// otherwise avoids storing the text twice.
			if ( this.EnableViewState)
				return null;

			// view state is disabled
			return this.PersistantText;
		}

		

		#endregion onload

		#region render

		/// <summary>
		/// Renders the control.
		/// </summary>
		/// <param name="output"> the output stream to render to</param>
		protected override void Render(HtmlTextWriter output)
		{
			if (ClientScript.IsNullRendering(this, output)) return;
            
			CalculateWidthHeight();

			// This clears the cached enabled state so that a parent disabled after an earlier
			// render is picked up.
			this.enabled0 = 0;	// allows disable-ability

			InitID();

			// effectively put WDT and in design-mode
			if (this.designModeFlag == 0 && !IsDesign)		// effectively in design-mode ?
				this.designModeFlag = -1;
			
			// see if BrowserTarget should be used to determine up/down level.
			// There wasn't a good way to set this up-front since the Client
			// isn't initialized until Render() gets called.
			if ( ! this.IsDesign )
				BeforeRenderToClient();

			bool isAppStyling = false;
			isAppStyling = this.IsAppStyling;

			// Only the designer with app styling wraps the writer. HandlePostRender runs only in
			// that same case.
			bool initRender = IsDesign && isAppStyling;

			if (initRender)
				output = this.agent.HandleInitRender( output );

			// if we are in appstyling, do the appstyling pre-render since we cannot rely
			// on the OnRender method
			this.agent.HandleAppStylingRender( output );

			if ( ! isAppStyling && ! this.IsDesign )
				Infragistics.WebUI.Shared.GlobalCssHelper.OnRender( output, this, (Page) null );

			// delegate rendering to the renderer
			GetRenderer().Render(output);

			if (initRender)
				this.agent.HandlePostRender();
		}


		#endregion render

		#region postback

		/// <summary>
		/// Called before the control is rendered to the client.
		/// </summary>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		protected virtual void BeforeRenderToClient()
		{
		}

		internal bool IsAutoPostCustomButton()
		{
			return this.CustomButtonPress != null;
		}

		internal bool IsAutoPostEnterKey()
		{
			return this.EnterKeyPress != null;
		}

		private Infragistics.WebUI.WebControls.ClientMachine client;

		/// <summary>
		/// Gets an object that contains information about the browser used to make the
		/// page request.
		/// </summary>
        [ Browsable(false), EditorBrowsable(EditorBrowsableState.Advanced), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden) ]
		internal Infragistics.WebUI.WebControls.ClientMachine Client
		{
			get
			{
				if (this.client == null)
				{
					this.client = new Infragistics.WebUI.WebControls.ClientMachine();
				}
				if (!this.client.IsReady)
				{
					// The doubling below keeps the flag's sign, so the IsDesign result does not
					// change. A value of -1 becomes -2, and 0 stays 0. Browser capabilities are
					// only filled when not designing.
					if ( ! this.IsDesign ||  designModeFlag == -1 )
					{
						// effectively in design-mode ?
						designModeFlag *= 2;
						
						this.client.FillValues(this);
					}
				}
				return this.client;
			}
		}

		/// <summary>
		/// Called after the control is prepared for rendering.
		/// </summary>
		/// <param name="e"> EventArgs</param>
		protected override void OnPreRender(System.EventArgs e)
		{
			base.OnPreRender(e);

            this.InitID();

			Page p = this.Page;
			if (p == null || this.IsDesign)
				return;
			
			bool isAppStyling = false;
			isAppStyling = this.IsAppStyling;

			if ( isAppStyling )
			{
				this.agent.HandleAppStylingPreRender();
			}
			
			if ( ! isAppStyling )
			{
				this.globalCssRendered = Infragistics.WebUI.Shared.GlobalCssHelper.OnInit( this, p );
				Infragistics.WebUI.Shared.GlobalCssHelper.OnPreRender( this, (Page) null );
			}

			if (this.designModeFlag == 0)
				this.designModeFlag = -1;		// effectively in design-mode
			// Registering for both postback data and raise-event calls makes the page invoke
			// LoadPostData and RaisePostBackEvent even though no form field is named after
			// UniqueID.
			p.RegisterRequiresRaiseEvent( this );
			p.RegisterRequiresPostBack( this );
			// The returned reference is not used. The call only makes the page emit the client
			// postback script.
			p.ClientScript.GetPostBackEventReference(this, this.UniqueID);

			String js = JSFile;
			if (js == null)
				return;

			String jsCommon = this.JavaScriptFileNameCommon;
			// A common script name shorter than three characters is treated as empty.
			if (jsCommon.Length < 3)
				jsCommon = "";

			ClientScript.RegisterCommonScriptResource(this, p, jsCommon);
			ClientScript.ResolveAndRegisterClientScriptInclude(
                "", 
                    ResJavaScript, js, DefJavaScriptFile, 
                this, "IG_TEXT", typeof(WebTextEdit));
		}

		private RendererBase GetRenderer()
		{
			if (renderer != null)
				return renderer;

			// otherwise we need to decide which render model to use
			if (IsRenderUp())
				renderer = new RenderUpLevel(this);
			else
				renderer = new RenderDownLevel(this);
			return renderer;
		}

		private bool IsRenderUp()
		{
			// may have to override row-level influencing
			return ( this.BrowserTarget == BrowserTarget.UpLevel || 
					( this.BrowserTarget != BrowserTarget.DownLevel && this.Client.IsUpLevel ));
		}

		internal String JSFile
		{
			get
			{
				// Down-level rendering uses no script, so null here stops OnPreRender before any
				// script is registered.
				if (!IsRenderUp())
					return null;

				String js = JavaScriptFileName;
				if ("".Equals(js))		// JavaScriptFileName 
					js = "";
				if ("".Equals(js))	// weird but will allow to reset VS file
					js = ResJavaScript;
				// An empty file name falls back to the embedded resource name. Names shorter than
				// four characters give null.
				return js.Length < 4 ? null : js;
			}
		}
		
		private void InitID()
		{
			// htmlID is computed once per instance (OnInit does not reset it). An empty ClientID
			// becomes "x".
			if (htmlID == null)
			{
				htmlID = this.ClientID;
				if (htmlID.Length == 0)
				{	
					htmlID = "x";
				}
				else if (IsRenderUp() && ! Char.IsLetterOrDigit(htmlID[0]))
				{	// id must be alphanumeric
					// For up-level rendering, an ID that does not start with a letter or digit
					// gets an "x" prefix. The post field ID ("_p" suffix) and the editor ID
					// ("igtxt" prefix) are both built from this value.
					htmlID = "x" + htmlID;
				}
			}
		}
		internal String htmlPostID
		{
			get
			{
				InitID();
				// Up-level rendering posts the value through a separate "_p" field. Down-level
				// rendering posts it through the element itself.
				return IsRenderUp() ? htmlID + "_p" : htmlID;
			}
		}

		internal String editorID
		{
			get
			{
				InitID();
				return ("igtxt" + htmlID);
			}
		}

		#region IPostBackEventHandler Members

		/// <summary>
		/// Fires the CustomButtonPress event, EnterKeyPress event, and
		/// ValueChange event as necessary.
		/// </summary>
		/// <param name="eventArgument"> identifies which event to raise</param>
		void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
		{
			if ("1".Equals(eventArgument))
			{
				OnCustomButtonPress();
			}
			if ("2".Equals(eventArgument))
			{
				OnEnterKeyPress();
			}
			// Argument "1" raises the custom button event, "2" the Enter key event, and "3" a
			// value change. "3" fires only while postValue still differs from oldValue, and
			// OnValueChange aligns the two once it runs. So a change already raised through
			// RaisePostDataChangedEvent is not raised a second time here.
			if ("3".Equals(eventArgument) && ! Equal(this.postValue, this.oldValue))
			{
				OnValueChange();
			}
		}

		#endregion IPostBackEventHandler Members

		#region IPostBackDataHandler Members

		/// <summary>
		/// Reads the value of the control from the post data.
		/// </summary>
		/// <param name="key"> key for the post value</param>
		/// <param name="names"> the keys and values sent from the client</param>
		/// <returns> true if the posted value is different from the previous one</returns>
		bool IPostBackDataHandler.LoadPostData(string key, NameValueCollection names)
		{
			// oldValue and postValue both start as the current value. A missing post field then
			// returns false with nothing changed.
			this.oldValue = this.postValue = Value;	// could use PersistantText

			String v = names[this.htmlPostID];
			if (v == null)
				return false;

			if (IsRenderUp())
			{
				// A posted value of a single tab is passed as "old". SetPostValue then keeps the
				// current value instead of replacing it with that tab.
				SetPostValue(v, v.Length == 1 && v[0] == '\t');
			}
			else
			{	// but tought this would be simpler ?
				Text = v;
			}
			this.postValue = Value;

			// Returning true makes the page call RaisePostDataChangedEvent. This happens for a
			// changed value and also for a recorded invalid value, even if the value is unchanged.
			return this.invalidValue != null || ! Equal(this.postValue, this.oldValue);
		}

		/// <summary>
		/// Process the post data and raises any events.
		/// </summary>
		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
			if (this.invalidValue != null)
			{
				OnInvalidValue();
			}
			this.invalidValue = null;
			// The invalid-value notice is cleared before the change check, so it is raised at most
			// once per postback.
			if (! Equal(this.postValue, this.oldValue))
			{
				OnValueChange();
			}
		}

		/// <summary>
		/// Process the input from the client to update the control.
		/// </summary>
		/// <param name="value"> value from the client</param>
		/// <param name="old"> false if this is the total replacement text</param>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		protected virtual void SetPostValue(String value, bool old)
		{
			// "old" is true when the client sent no replacement text. In that case the current
			// value is kept.
			if (!old) Value = value;
		}

		#endregion IPostBackDataHandler Members

		/// <summary>
		/// Returns whether or not the values are the same.
		/// </summary>		
		protected virtual bool Equal(object o1, object o2)
		{
			if (o1 == null)
				return o2 == null;
			if (o2 == null)
				return o1 == null;
			// Because && binds tighter than ||, this reads as (same type and IComparable and
			// CompareTo equals 0) or same reference. Two equal strings compare true. Values of
			// different types are equal only when they are the same object.
			return o1.GetType() == o2.GetType() && o1 is IComparable && ((IComparable) o1).CompareTo(o2) == 0 || o1 == o2;
		}


		/// <summary>
		/// Called when the Value is changed and raises the ValueChange event.
		/// </summary>
		protected virtual void OnValueChange()
		{
			if (this.ValueChange == null)
				return;
			
			ValueChangeEventArgs handlerArgs = new ValueChangeEventArgs(this.postValue, this.oldValue);
			ValueChange(this, handlerArgs);
			
			// A handler that sets Cancel restores the previous value. After that, oldValue is
			// still advanced to postValue, so no later check in this request sees a difference.
			if (handlerArgs.Cancel)
                Value = this.oldValue;
			
			this.oldValue = this.postValue;
		}

		/// <summary>
		/// Called when the custom button is pressed and raises the CustomButtonPress event.
		/// </summary>
		protected virtual void OnCustomButtonPress()
		{
			if (this.CustomButtonPress != null)
			{				
                this.CustomButtonPress(this, new EventArgs());
			}
		}

		/// <summary>
		/// Called when the Enter key is pressed and raises the EnterKeyPress event.
		/// </summary>
		protected virtual void OnEnterKeyPress()
		{
			if (this.EnterKeyPress != null)
			{				
                this.EnterKeyPress(this, new EventArgs());
			}
		}

		/// <summary>
		/// Called when the Value is invalid.
		/// </summary>
		protected virtual void OnInvalidValue()
		{
		}

		#endregion postback

		internal string ImagePath(string img)
		{
			return ImagePath(img, 0, 2, false);
		}

		internal string ImagePath(string img, int def, int but, bool enabled)
		{
			StringBuilder path = new StringBuilder(img);
			path.Replace('\\', '/');

			int pl = path.Length;
			bool isAppStyling = this.IsAppStyling;

			if (pl > 0)
			{
				// Paths that start with '.' or '/', or that have a ':' after the first character,
				// are used as given with spaces escaped as %20. A leading '~' is resolved against
				// the application root instead.
				if (path[0] == '.' || path[0] == '/' || img.IndexOf(':') > 0)
				{	// assume path is valid
					return path.ToString().Replace(" ", "%20");
				}
				if (img[0] == '~')
				{
					if ( isAppStyling )
						return this.agent.ResolveImageUrl( img );
					else
						return ClientScript.ResolveUrl(img, this).Replace(" ", "%20");
				}
			}

			String dir = ImageDirectory;

			if ("".Equals(dir))
				dir = DefImageDirectory;

			// use default image path and a default image name (controlled)
			if (pl == 0)
			{
				// An empty name builds a default file name from but - 2, a '1' when disabled, and
				// a 'b' when def is 2. For example, ImagePath("") uses def 1, but 2 and enabled
				// false, which gives "ig_edit_01.gif" from the embedded resources.
				if (def <= 0)
					def = 1;
				path.Append("ig_edit_").Append(but - 2);

				if (!enabled)
					path.Append('1');
				if (def == 2)
					path.Append('b');
				path.Append(".gif");
			}
			// use current image path and a custom image name (not controlled)
			else
			{
				def = 0;
				// A name wrapped in brackets, such as "[x.gif]", loses the brackets and is treated
				// as a built-in resource image.
				if (path[0] == '[' && path[pl - 1] == ']')
				{
					path.Remove(pl - 1, 1).Remove(0, 1);
					def = 1;
				}
			}

			// add path for control's 'standard' resource images if they are to be used
			if ( def > 0 && ! isAppStyling )
			{
				path.Insert(0, ResImagePath);
			}

			// check if image is to be pulled from control's resource
			if (path.Length > 47)		// check whether path is long enough for resource
			{
				// Only a path longer than 47 characters that starts with ResImagePath is served as
				// a web resource. For example, ResImagePath (36 characters) plus "ig_edit_01.gif"
				// (14) gives 50. Without a Page the result is "".
				img = path.ToString();
				if (img.StartsWith(ResImagePath))
				{
					return this.Page != null ? ClientScript.GetWebResourceUrl(this.Page, typeof(WebTextEdit), img) : "";
				}
			}

			// The image directory defaults to DefImageDirectory. Outside app styling it is
			// resolved through the web.config image directory when the default is in use or when
			// web.config sets one.
			if ( ! isAppStyling )
			{
				// first check for default image path and ask for image directory 
				// from webconfig if necessary
				if (DefImageDirectory.Equals(dir) || ClientScript.GetImageDirectoryFromWebConfig(this).Length > 0)
					dir = ClientScript.ResolveImageDirectory(dir, this);
			}
			
			if ( isAppStyling )
				return this.agent.ResolveImageUrl(path.ToString());
			
			// 7.15 resolve virtual path to image directory
			if (dir.Length > 0 && dir[0] == '~')
			{
				dir = ClientScript.ResolveUrl(dir, this);
			}

			// The directory is prefixed to the name and spaces are escaped. A directory starting
			// with '~' has already been turned into a URL.
			return path.Insert(0, dir).ToString().Replace(" ", "%20");
		}

		#region text

		/// <summary>
		/// Gets the text to use for client-side validation.
		/// </summary>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		public virtual String GetClientText()
		{
			return Text;
		}

		/// <summary>
		/// Gets the text to use for server-side validation (must not throw exceptions).
		/// </summary>		
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		public virtual string GetValidatorValue()
		{
			return Text;
		}

		#endregion text

		
		internal static string ToClientString(char ch)
		{
			if (ch == '\\' || ch == '\"')
			{	// should be error processed ?
				return "\\" + ch;
			}
			else
				return ch.ToString(CultureInfo.InvariantCulture);
		}

		internal static string ToClientString(string s)
		{
			// The loop runs from the end so that an inserted backslash never shifts characters not
			// yet visited. For example, a"b becomes a\"b. Then '&' and '<' are HTML-escaped.
			for (int i = s.Length - 1; i >= 0; i--)
			{
				if (s[i] == '\\' || s[i] == '\"')
				{	// should be error processed or replaced
					s = s.Substring(0, i) + "\\" + s.Substring(i, s.Length - i);
				}
			}
			return FixIllegalChars(s);
		}

		internal static string FixIllegalChars(string s)
		{
			return s.Replace("&", "&amp;").Replace("<", "&lt;");
		}

		internal static string ToElementValue(string s)
		{
			// The value is HTML-escaped for use inside a double-quoted attribute. '&' is replaced
			// first so the entities added afterward are not escaped again.
			s = FixIllegalChars(s);
			return s.Replace("\"", "&quot;");
		}

		#region license

		private Infragistics.WebUI.Shared.UltraLicense license;

		/// <summary>
		/// Releases resources held by license data.
		/// </summary>
		public override void Dispose()
		{
			if (license != null)
				license.Dispose();
			// The license is released only once, and the field is cleared so a second Dispose does
			// nothing.
			license = null;
			base.Dispose();
		}
        
		#endregion license

		#region IWebPartField Members

		[System.Web.UI.WebControls.WebParts.ConnectionProvider("Value")]
		private System.Web.UI.WebControls.WebParts.IWebPartField GetValueProvider()
		{
			return this;
		}

		void System.Web.UI.WebControls.WebParts.IWebPartField.GetFieldValue(System.Web.UI.WebControls.WebParts.FieldCallback callBack)
		{
			callBack(this.Value);
		}

		System.ComponentModel.PropertyDescriptor System.Web.UI.WebControls.WebParts.IWebPartField.Schema
		{	
			get
			{
				return System.ComponentModel.TypeDescriptor.GetProperties(this)["Value"];
			}
		}

		#endregion

		/// <summary>
		/// Returns whether this control is being used in design-mode.
		/// </summary>
		internal bool IsDesign
		{
			get 
			{
				// designModeFlag is 0 while unknown, positive in design mode, and negative when
				// design mode has been ruled out. The false result is not cached while the flag is
				// still 0.
				if (this.designModeFlag == 0) 
				{
					if ((this.Site != null && this.Site.DesignMode) ||
						(this.Page != null && this.Page.Site != null && this.Page.Site.DesignMode))
						return  (this.designModeFlag = 1) > 0;
					if (this.DesignMode)
						return  (this.designModeFlag = 1) > 0;

					return false;
				}
				return this.designModeFlag > 0;
			}
		}

		private int isAppStyling = 0;

		void IGlobalCssRegistration.GlobalCssAppend(StringBuilder cssItems)
		{
			// Skip if the CSS was already emitted, if app-styling class names are in use, or if
			// app styling is on. The flag is set before appending so the CSS is written only once.
			if (globalCssRendered || this.cssStrings != null || IsAppStyling)
				return;

			InitID();

			globalCssRendered = true;
			RenderUpLevel up = GetRenderer() as RenderUpLevel;
			if (up != null)
			{
				up.InitStyles();
				up.AppendStyles(cssItems);
			}
		}

		private int _hasButtons;

		internal bool HasButtons
		{
			get
			{
				// The result is cached as 1 or -1 outside design mode. In the designer it is
				// recomputed on every call so property edits show up immediately. The same step
				// records isBad from the client browser kind.
				if ( this._hasButtons == 0 || this.IsDesign )
				{
					this._hasButtons =
						this.ButtonsAppearance.CustomButtonDisplay != ButtonDisplay.None ||
							this.SpinButtons.Display != ButtonDisplay.None ? 1 : -1;

					// let the renderer figure it out
					if ( ! this.IsDesign )
						isBad = Client.IsMac || ! Client.IsIE && ! Client.IsNetscape;
				}
				return this._hasButtons > 0;
			}
		}
	}
}
