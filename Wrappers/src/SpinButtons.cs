using System;

namespace Infragistics.WebUI.WebDataInput
{
	using System.ComponentModel;
	using System.Web;
	using System.Web.UI;
	using System.Drawing.Design;
	using System.Web.UI.WebControls;

	#region SpinButtons Class

	/// <summary>
    /// Represents the functionality for screen controlled input tools that spin values.
	/// </summary>
	public class SpinButtons : IStateManager
	{
		#region Constants

		/// <summary>
		/// Each constant is the StateBag key for one property. Keys must stay unique and unchanged:
		/// a renamed key loses values saved in earlier view state, and a shared key makes two
		/// properties overwrite each other.
		/// </summary>
		private const string LowerButtonImageUrlID			= "A";
		private const string LowerButtonHoverImageUrlID		= "B";
		private const string LowerButtonPressedImageUrlID	= "C";
		private const string LowerButtonDisabledImageUrlID	= "D";
		private const string UpperButtonImageUrlID			= "E";
		private const string UpperButtonHoverImageUrlID		= "F";
		private const string UpperButtonPressedImageUrlID	= "G";
		private const string UpperButtonDisabledImageUrlID	= "H";

		private const string DefaultTriangleImagesID		= "K";
		private const string DisplayID						= "L";
		private const string WidthID						= "M";
		private const string DeltaID						= "N";
		private const string SpinOnArrowKeysID				= "O";
		private const string DelayID						= "P";
		private const string SpeedUpRateID					= "R";
		private const string SpinOnReadOnlyID				= "S";
		private const string LowerButtonTooltipID			= "T";
		private const string UpperButtonTooltipID			= "U";
		private const string SpinOnlyOneFieldID				= "W";
		private const string EnsureFocusID					= "X";

		/// <summary>
		/// Default for Delay. HasData compares against it, so the getter default and the
		/// DefaultValue attribute must stay equal to it.
		/// </summary>
		private const int DefDelay							= 200;

		#endregion // Constants
		
		#region Member Variables

		private WebTextEdit				owner;

		private bool					isTrackingViewState;
		private StateBag				viewState;

		#endregion // Member Variables

		#region Constructor

		/// <summary>
		/// Pass trackViewState as true when the object is created after the owner has started
		/// tracking, so that changes made from now on are saved.
		/// </summary>
		internal SpinButtons(WebTextEdit owner, bool trackViewState)
		{
			this.owner = owner;

			if (trackViewState)
				((IStateManager)this).TrackViewState();
		}

		#endregion // Constructor

		#region Properties

		#region Public Properties

		#region "Public" Properties

		/// <summary>
		/// Indicates the name of the image to use as the surface of the lower spin button (when the button is unselected).
		/// </summary>
		[DefaultValue("")]
		[UrlProperty()]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_LowerButtonImageUrl")]
        [Editor("Infragistics.WebUI.Design.FilePathUIEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		public string LowerButtonImageUrl
		{
			get
			{
				object oUrl = ViewState[SpinButtons.LowerButtonImageUrlID];
				// A missing entry, a non-string entry or an empty string all read as "", so this
				// getter never returns null. The other string getters below follow the same rule.
				return oUrl is string && ((string)oUrl).Length > 0 ? (string)oUrl : "";
			}

			set
			{
				ViewState[SpinButtons.LowerButtonImageUrlID] = value;
			}
		}


		/// <summary>
		/// Indicates the name of the image to use as the surface of the lower spin button when the button is under the pointer.
		/// </summary>
		[DefaultValue("")]
		[UrlProperty()]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_LowerButtonHoverImageUrl")]
        [Editor("Infragistics.WebUI.Design.FilePathUIEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		public string LowerButtonHoverImageUrl
		{
			get
			{
				object oUrl = ViewState[SpinButtons.LowerButtonHoverImageUrlID];
				return oUrl is string && ((string)oUrl).Length > 0 ? (string)oUrl : "";
			}

			set
			{
				ViewState[SpinButtons.LowerButtonHoverImageUrlID] = value;
			}
		}


		/// <summary>
		/// Indicates the name of the image to use as the surface of the lower spin button when the button has been clicked.
		/// </summary>
		[DefaultValue("")]
		[UrlProperty()]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_LowerButtonPressedImageUrl")]
        [Editor("Infragistics.WebUI.Design.FilePathUIEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		public string LowerButtonPressedImageUrl
		{
			get
			{
				object oUrl = ViewState[SpinButtons.LowerButtonPressedImageUrlID];
				return oUrl is string && ((string)oUrl).Length > 0 ? (string)oUrl : "";
			}

			set
			{
				ViewState[SpinButtons.LowerButtonPressedImageUrlID] = value;
			}
		}


		/// <summary>
		/// Indicates the name of the image to use as the surface of the lower spin button when the button is disabled.
		/// </summary>
		[DefaultValue("")]
		[UrlProperty()]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_LowerButtonDisabledImageUrl")]
        [Editor("Infragistics.WebUI.Design.FilePathUIEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		public string LowerButtonDisabledImageUrl
		{
			get
			{
				object oUrl = ViewState[SpinButtons.LowerButtonDisabledImageUrlID];
				return oUrl is string && ((string)oUrl).Length > 0 ? (string)oUrl : "";
			}

			set
			{
				ViewState[SpinButtons.LowerButtonDisabledImageUrlID] = value;
			}
		}

		/// <summary>
		/// Indicates the name of the image to use as the surface of the upper spin button (when the button is unselected).
		/// </summary>
		[DefaultValue("")]
		[UrlProperty()]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_UpperButtonImageUrl")]
        [Editor("Infragistics.WebUI.Design.FilePathUIEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		public string UpperButtonImageUrl
		{
			get
			{
				object oUrl = ViewState[SpinButtons.UpperButtonImageUrlID];
				return oUrl is string && ((string)oUrl).Length > 0 ? (string)oUrl : "";
			}

			set
			{
				ViewState[SpinButtons.UpperButtonImageUrlID] = value;
			}
		}


		/// <summary>
		/// Indicates the name of the image to use as the surface of the upper spin button when the button is under the pointer.
		/// </summary>
		[DefaultValue("")]
		[UrlProperty()]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_UpperButtonHoverImageUrl")]
        [Editor("Infragistics.WebUI.Design.FilePathUIEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		public string UpperButtonHoverImageUrl
		{
			get
			{
				object oUrl = ViewState[SpinButtons.UpperButtonHoverImageUrlID];
				return oUrl is string && ((string)oUrl).Length > 0 ? (string)oUrl : "";
			}

			set
			{
				ViewState[SpinButtons.UpperButtonHoverImageUrlID] = value;
			}
		}


		/// <summary>
		/// Indicates the name of the image to use as the surface of the upper spin button when the button has been clicked.
		/// </summary>
		[DefaultValue("")]
		[UrlProperty()]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_UpperButtonPressedImageUrl")]
        [Editor("Infragistics.WebUI.Design.FilePathUIEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		public string UpperButtonPressedImageUrl
		{
			get
			{
				object oUrl = ViewState[SpinButtons.UpperButtonPressedImageUrlID];
				return oUrl is string && ((string)oUrl).Length > 0 ? (string)oUrl : "";
			}

			set
			{
				ViewState[SpinButtons.UpperButtonPressedImageUrlID] = value;
			}
		}


		/// <summary>
		/// Indicates the name of the image to use as the surface of the upper spin button when the button is disabled.
		/// </summary>
		[DefaultValue("")]
		[UrlProperty()]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_UpperButtonDisabledImageUrl")]
        [Editor("Infragistics.WebUI.Design.FilePathUIEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		public string UpperButtonDisabledImageUrl
		{
			get
			{
				object oUrl = ViewState[SpinButtons.UpperButtonDisabledImageUrlID];
				return oUrl is string && ((string)oUrl).Length > 0 ? (string)oUrl : "";
			}

			set
			{
				ViewState[SpinButtons.UpperButtonDisabledImageUrlID] = value;
			}
		}


		/// <summary>
		/// Indicates the text to display in the tooltip of the lower spin button. 
		/// </summary>
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_LowerButtonTooltip")]
		public string LowerButtonTooltip
		{
			get
			{
				object oText = ViewState[SpinButtons.LowerButtonTooltipID];
				return oText is string && ((string)oText).Length > 0 ? (string)oText : "";
			}

			set
			{
				ViewState[SpinButtons.LowerButtonTooltipID] = value;
			}
		}


		/// <summary>
		/// Indicates the text to display in the tooltip of the upper spin button. 
		/// </summary>
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_UpperButtonTooltip")]
		public string UpperButtonTooltip
		{
			get
			{
				object oText = ViewState[SpinButtons.UpperButtonTooltipID];
				return oText is string && ((string)oText).Length > 0 ? (string)oText : "";
			}

			set
			{
				ViewState[SpinButtons.UpperButtonTooltipID] = value;
			}
		}


		/// <summary>
		/// Indicates the name of default triangle images that will appear within the lower and upper spin buttons.
		/// </summary>
		[DefaultValue(DefaultTriangleImages.Normal)]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_DefaultTriangleImages")]
		public DefaultTriangleImages DefaultTriangleImages
		{
			get
			{
				object val = ViewState[SpinButtons.DefaultTriangleImagesID];
				// Only a stored value of this exact enum type is used. Anything else, including a
				// boxed int, reads as Normal.
				return val is DefaultTriangleImages ? (DefaultTriangleImages)val : DefaultTriangleImages.Normal;
			}

			set
			{
				ViewState[SpinButtons.DefaultTriangleImagesID] = value;
			}
		}


		/// <summary>
		/// Controls the appearance of large spin buttons.
		/// </summary>
		[DefaultValue(ButtonDisplay.None)]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_Display")]
		public ButtonDisplay Display
		{
			get
			{
				object val = ViewState[SpinButtons.DisplayID];
				// None means RenderUpLevel writes no spin buttons at all.
				return val is ButtonDisplay ? (ButtonDisplay)val : ButtonDisplay.None;
			}

			set
			{
				ViewState[SpinButtons.DisplayID] = value;
			}
		}


		/// <summary>
		/// Indicates the delay (in milliseconds) before spinning starts (only applicable if the 'SpinOnMouseDown' property is set to true).
		/// </summary>
		[DefaultValue(200)]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_Delay")]
		public int Delay
		{
			get
			{
				object val = ViewState[SpinButtons.DelayID];
				// Without a stored value, Delay is 200 milliseconds.
				return val is int ? (int)val : DefDelay;
			}

			set
			{
				ViewState[SpinButtons.DelayID] = value;
			}
		}

		/// <summary>
		/// Indicates the amount that the value shall change when the spin buttons or DOWN/UP arrow keys (only if ISpinnable and SpinOnArrowKeys respectively) are used.
		/// </summary>
		[DefaultValue(1.0)]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_Delta")]
		public double Delta
		{
			get
			{
				object val = ViewState[SpinButtons.DeltaID];
				// The renderer adds this value for the upper button and subtracts it for the lower
				// one. Without a stored value it is 1.0.
				return val is double ? (double)val : 1.0;
			}

			set
			{
				ViewState[SpinButtons.DeltaID] = value;
			}
		}


		/// <summary>
		/// Indicates the exponent used to adjust the Delta when spinning begins (only applicable if the 'SpinOnMouseDown' property is set to true).
		/// </summary>
		[DefaultValue(3)]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_SpeedUpRate")]
		public int SpeedUpRate
		{
			get
			{
				object val = ViewState[SpinButtons.SpeedUpRateID];
				return val is int ? (int)val : 3;
			}

			set
			{
				// Values are clamped to the range -3 to 6 before they are stored. For example, 10
				// is saved as 6 and -5 as -3. The default of 3 lies inside this range.
				if (value < -3)
					value = -3;

				if (value > 6)
					value = 6;

				ViewState[SpinButtons.SpeedUpRateID] = value;
			}
		}


		/// <summary>
		/// Indicates whether the up/down artow keys may be used to spin the value.
		/// </summary>
		[DefaultValue(true)]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_SpinOnArrowKeys")]
		public bool SpinOnArrowKeys
		{
			get
			{
				object val = ViewState[SpinButtons.SpinOnArrowKeysID];
				return val is bool ? (bool)val : true;
			}

			set
			{
				ViewState[SpinButtons.SpinOnArrowKeysID] = value;
			}
		}


		/// <summary>
		/// Indicates if textboxframe should respond to readOnly clicks.
		/// </summary>
		[DefaultValue(false)]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_SpinOnReadOnly")]
		public bool SpinOnReadOnly
		{
			get
			{
				object val = ViewState[SpinButtons.SpinOnReadOnlyID];
				// When false, RenderUpLevel disables both spin buttons on a read-only field.
				return val is bool ? (bool)val : false;
			}

			set
			{
				ViewState[SpinButtons.SpinOnReadOnlyID] = value;
			}
		}
		
		/// <summary>
		/// Indicates that the spinners will spin the first field only, and all other fields will readonly. The focus on the fields will be disabled.
		/// </summary>
		[DefaultValue(false)]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_SpinOnlyOneField")]
		public bool SpinOnlyOneField
		{
			get
			{
				object val = ViewState[SpinButtons.SpinOnlyOneFieldID];
				return val is bool ? (bool)val : false;
			}

			set
			{
				ViewState[SpinButtons.SpinOnlyOneFieldID] = value;
			}
		}


		/// <summary>
		/// Indicates if the primary HTML element (i.e. an INPUT element in IE5) should be focused when the spin buttons are clicked.
		/// </summary>
		[DefaultValue(false)]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_EnsureFocus")]
		public bool EnsureFocus
		{
			get
			{
				object val = ViewState[SpinButtons.EnsureFocusID];
				return val is bool ? (bool)val : false;
			}

			set
			{
				ViewState[SpinButtons.EnsureFocusID] = value;
			}
		}

		/// <summary>
		/// Indicates the width of the large spin buttons.
		/// </summary>
		[DefaultValue(typeof(Unit), "")]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_SpinButtons_Width")]
		public Unit Width
		{
			get
			{
				object val = ViewState[SpinButtons.WidthID];
				// Unit.Empty is not a constant, which is why HasData tests this property apart
				// from the others.
				return val is Unit ? (Unit)val : Unit.Empty;
			}

			set
			{
				ViewState[SpinButtons.WidthID] = value;
			}
		}

		#endregion // "Public" Properties

		#endregion // Public Properties

		#region "Private/Internal" Properties

		#region ToString [overridden]

		/// <summary>
		/// Overridden. Returns a string representation of the WebTextEdit SpinButtons object
		/// </summary>
		/// <returns>A string representation of the object</returns>
		public override string ToString()
		{
			string		text;

			// Only Display is shown; for example, a control with buttons on the right shows
			// "OnRight".
			text = this.Display.ToString();

			return text;
		}

		#endregion // ToString [overriden]

		#region HasData

		/// <summary>
		/// Returns true as soon as any property differs from its getter default. The defaults
		/// tested here must match the getters, or an untouched object will report that it has data.
		/// </summary>
		internal bool HasData()
		{
			// check the properties that aren't set to their default values

			if (this.LowerButtonImageUrl.Length > 0 ||
				this.LowerButtonHoverImageUrl.Length > 0 ||
				this.LowerButtonPressedImageUrl.Length > 0 ||
				this.LowerButtonDisabledImageUrl.Length > 0 ||
				this.UpperButtonImageUrl.Length > 0 ||
				this.UpperButtonHoverImageUrl.Length > 0 ||
				this.UpperButtonPressedImageUrl.Length > 0 ||
				this.UpperButtonDisabledImageUrl.Length > 0 ||
				this.UpperButtonTooltip.Length > 0 ||
				this.LowerButtonTooltip.Length > 0 ||
				this.Delay != SpinButtons.DefDelay ||
				this.Delta != 1.0 ||
				this.SpeedUpRate != 3 ||
				this.SpinOnArrowKeys != true ||
				this.SpinOnReadOnly != false ||
				this.SpinOnlyOneField != false ||
				this.EnsureFocus != false)
			{
					return true;
			}

			// now check a couple based on the default which cannot be const
			// so this test has been separated

			if (this.Width.IsEmpty && 
				this.DefaultTriangleImages == DefaultTriangleImages.Normal && 
				this.Display == ButtonDisplay.None )
				return false;

			return true;
		}

		#endregion // HasData

		#region Reset

		/// <summary>
		/// Resets all spin button settings to their default values.
		/// </summary>
		public void Reset()
		{
			// After Clear, every getter falls back to its default. If no bag exists yet, nothing
			// has been set and there is nothing to clear.
			if (null != this.viewState)
			{
				this.viewState.Clear();
			}
		}

		#endregion // Reset

		#region ViewState

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		internal StateBag ViewState
		{
			get
			{
				if (null == this.viewState)
				{
					// The bag is created lazily and uses case-sensitive keys. If tracking started
					// before the bag existed, the new bag starts tracking at once, so later sets
					// are still saved.
					this.viewState = new StateBag(false); 
					if (this.isTrackingViewState)
					{
						((IStateManager)this.viewState).TrackViewState();
					}
				}

				return viewState;
			}
		}

		#endregion // ViewState

		#region Owner

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		private WebTextEdit Owner
		{
			get
			{
				return this.owner;
			}
		}

		#endregion // Owner

		#region IsTrackingViewState
		bool IStateManager.IsTrackingViewState
		{
			get
			{
				return isTrackingViewState;
			}
		}
		#endregion // IsTrackingViewState

		#region LoadViewState
		void IStateManager.LoadViewState(object savedState)
		{
			// A null saved state is skipped, which avoids creating an empty bag.
			if (null != savedState)
			{
				((IStateManager)ViewState).LoadViewState(savedState);
			}
		}
		#endregion // LoadViewState

		#region SaveViewState
		object IStateManager.SaveViewState()
		{
			// No bag means no property was ever set, so null is returned and nothing goes into
			// view state.
			if (null != this.viewState)
			{
                return ((IStateManager)this.viewState).SaveViewState();
			}
			else
			{
				return null;
			}
		}
		#endregion // SaveViewState

		#region TrackViewState
		void IStateManager.TrackViewState()
		{
			// The flag is set first so that a bag created later by the ViewState getter also
			// starts tracking.
			this.isTrackingViewState = true;

			if (null != this.viewState)
			{
                ((IStateManager)this.viewState).TrackViewState();
			}

		}
		#endregion // TrackViewState

		#endregion // "Private/Internal" Properties

		#endregion // Properties
	}

	#endregion // SpinButtons Class
}
