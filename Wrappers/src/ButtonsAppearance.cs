using System;
using System.Text;
using System.Web.UI;
using Infragistics.WebUI.Shared;
using System.ComponentModel;


namespace Infragistics.WebUI.WebDataInput
{
	/// <summary>
	/// Holds the custom button's image URLs, tooltip, display mode, triangle images, stretching
	/// flag and four lazily created styles. Scalar values live in a StateBag, and the styles are
	/// saved beside it through IStateManager so the owning editor can persist everything as one
	/// object.
	/// </summary>
	public class ButtonsAppearance : IStateManager
	{
		/// <summary>
		/// These single-letter strings are StateBag keys. Saved state from an earlier request is
		/// read back under the same keys, so each must stay unique and keep its value.
		/// </summary>
		private const string  CustomButtonImageUrlID		= "A";
		private const string  CustomButtonHoverImageUrlID	= "B";
		private const string  CustomButtonPressedImageUrlID = "C";
		private const string  CustomButtonDisabledImageUrlID = "D";
		private const string CustomButtonDefaultTriangleImagesID = "E";
		private const string DisplayID              = "F";
		private const string CustomButtonTooltipID  = "H";
		private const string StretchedImagesID      = "G";
		
		#region private variables
		Style buttonStyle =	null;
		Style buttonHoverStyle = null;
		Style buttonPressedStyle = null;
		Style buttonDisabledStyle = null;
		WebTextEdit owner = null;
		#endregion // private variables

		/// <summary>
		/// Passing true starts tracking at once, so values set after construction are marked dirty
		/// and written by SaveViewState.
		/// </summary>
		internal ButtonsAppearance(WebTextEdit owner, bool trackViewState)
		{
			this.owner = owner;
			if ( trackViewState )
				((IStateManager)this).TrackViewState();
		}

		#region Properties
		
		/// <summary>
		/// Gets the editor that owns this object
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[ Browsable(false) ]
		private WebTextEdit Owner 
		{
			get	{	return this.owner;	}
		}
		
		/// <summary>
		/// Gets or sets custom button image url
		/// </summary>
		[Editor("Infragistics.WebUI.Design.FilePathUIEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		[DefaultValue("")]
		[UrlProperty]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_ButtonsAppearance_CustomButtonImageUrl")]		 
		public string CustomButtonImageUrl
		{
			// An unset, empty or non-string entry yields "" rather than null, so callers such as
			// HasData can read Length directly.
			get { return (this.ViewState[CustomButtonImageUrlID] is string && ((string)this.ViewState[CustomButtonImageUrlID]).Length > 0) ? (string)this.ViewState[CustomButtonImageUrlID]: "" ; 	}
			set { this.ViewState[CustomButtonImageUrlID] = value ; }
		}

		/// <summary>
		/// Gets or sets custom button hover image url
		/// </summary>
		[DefaultValue("")]
		[Editor("Infragistics.WebUI.Design.FilePathUIEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		[UrlProperty]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_ButtonsAppearance_CustomButtonHoverImageUrl")]		 
		public string CustomButtonHoverImageUrl
		{
			get { return (this.ViewState[CustomButtonHoverImageUrlID] is string && ((string)this.ViewState[CustomButtonHoverImageUrlID]).Length > 0) ? ((string)this.ViewState[CustomButtonHoverImageUrlID]) : ""; 	}
			set { this.ViewState[CustomButtonHoverImageUrlID] = value ; }
		}

		/// <summary>
		/// Gets or sets custom button pressed image url
		/// </summary> 
		[DefaultValue("")]		    
		[Editor("Infragistics.WebUI.Design.FilePathUIEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		[UrlProperty]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_ButtonsAppearance_CustomButtonPressedImageUrl")]		 
		public string CustomButtonPressedImageUrl
		{
			get { return (this.ViewState[CustomButtonPressedImageUrlID] is string && ((string)this.ViewState[CustomButtonPressedImageUrlID]).Length > 0) ? ((string)this.ViewState[CustomButtonPressedImageUrlID]) : ""; 	}
			set { this.ViewState[CustomButtonPressedImageUrlID] = value ; }
		}

		/// <summary>
		/// Gets or sets custom button disabled image url
		/// </summary>
		[DefaultValue("")]
		[Editor("Infragistics.WebUI.Design.FilePathUIEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		[UrlProperty]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_ButtonsAppearance_CustomButtonDisabledImageUrl")]		 
		public string CustomButtonDisabledImageUrl
		{
			get { return (this.ViewState[CustomButtonDisabledImageUrlID] is string && ((string)this.ViewState[CustomButtonDisabledImageUrlID]).Length > 0) ? (string)this.ViewState[CustomButtonDisabledImageUrlID] :""; 	}
			set { this.ViewState[CustomButtonDisabledImageUrlID] = value ; }
		}

		/// <summary>
		/// Gets or sets custom button tooltip
		/// </summary>
		[DefaultValue("")]		    
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_ButtonsAppearance_CustomButtonTooltip")]		 
		public string CustomButtonTooltip
		{
			get { return (this.ViewState[CustomButtonTooltipID] is string && ((string)this.ViewState[CustomButtonTooltipID]).Length > 0) ? (string)this.ViewState[CustomButtonTooltipID] : ""; }
			set { this.ViewState[CustomButtonTooltipID] = value ; }
		}
		
		/// <summary>
		/// Gets a <see cref="Style"/> object that controls the appearance of the button.
		/// </summary>
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[Editor("Infragistics.WebUI.Design.StyleEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		[NotifyParentProperty(true)]
		[PersistenceMode (PersistenceMode.InnerProperty)]
		[LocalizedDescription("LD_ButtonsAppearance_ButtonStyle")]
		public Style ButtonStyle
		{
			// The style is built on first access only. Code that must not create it, such as
			// ShouldSerializeButtonStyle, HasData and SaveViewState, reads the field instead.
			get
			{
				if ( this.buttonStyle == null )
					this.buttonStyle = CreateStyle();
				return this.buttonStyle;
			}
		}
        
        /// <summary>
        /// Returns true if the ButtonStyle property should be persisted at design-time.
        /// </summary>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
        protected bool ShouldSerializeButtonStyle()
        {
			// Reads the field rather than the property, so asking whether to persist never creates
			// an empty style.
			return Style.HasData(this.buttonStyle);
        }

        /// <summary>
        /// Resets the ButtonStyle property to its default values.
        /// </summary>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
        public void ResetButtonStyle()
        {
            // A style that was never created is already at its defaults, so there is nothing to
            // reset or report to the designer.
            if (this.buttonStyle != null)
            {
                this.buttonStyle.Reset();
                this.UpdateDesigner();
            }
        }

		/// <summary>
		/// Gets a <see cref="Style"/> object that controls the appearance of the button on hover.
		/// </summary> 
		[Editor("Infragistics.WebUI.Design.StyleEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[NotifyParentProperty(true)]
		[PersistenceMode (PersistenceMode.InnerProperty)]
		[LocalizedDescription("LD_ButtonsAppearance_ButtonHoverStyle")]
		public Style ButtonHoverStyle
		{
			get
			{
				if ( this.buttonHoverStyle == null )
					this.buttonHoverStyle = CreateStyle();
				return this.buttonHoverStyle;
			}

		}

		/// <summary>
		/// Returns true if the ButtonHoverStyle property should be persisted at design-time.
		/// </summary>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		protected bool ShouldSerializeButtonHoverStyle()
		{
			return Style.HasData(this.buttonHoverStyle);
		}

		/// <summary>
		/// Resets the ButtonHoverStyle property to its default values.
		/// </summary>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		public void ResetButtonHoverStyle() 
		{
			if(this.buttonHoverStyle != null)
			{
				this.buttonHoverStyle.Reset();
				this.UpdateDesigner();
			}
		}

		/// <summary>
		/// Gets a <see cref="Style"/> object that controls the appearance of the button when pressed.
		/// </summary> 
		[Editor("Infragistics.WebUI.Design.StyleEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[NotifyParentProperty(true)]
		[PersistenceMode (PersistenceMode.InnerProperty)]
		[LocalizedDescription("LD_ButtonsAppearance_ButtonPressedStyle")]
		public Style ButtonPressedStyle
		{
			get
			{
				if ( this.buttonPressedStyle == null )
					this.buttonPressedStyle = CreateStyle();
				return this.buttonPressedStyle;
			}

		}

		/// <summary>
		/// Returns true if the ButtonPressedStyle property should be persisted at design-time.
		/// </summary>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		protected bool ShouldSerializeButtonPressedStyle()
		{
			return Style.HasData(this.buttonPressedStyle);
		}

		/// <summary>
		/// Resets the ButtonPressedStyle property to its default values.
		/// </summary>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		public void ResetButtonPressedStyle() 
		{
			if(this.buttonPressedStyle != null)
			{
				this.buttonPressedStyle.Reset();
				this.UpdateDesigner();
			}
		}

		/// <summary>
		/// Gets a <see cref="Style"/> object that controls the appearance of the button when disabled.
		/// </summary> 
		[Editor("Infragistics.WebUI.Design.StyleEditor, Infragistics.WebUI.Design.v11.1, Version=11.1.20111.2238, Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb", typeof(System.Drawing.Design.UITypeEditor))]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[NotifyParentProperty(true)]
		[PersistenceMode (PersistenceMode.InnerProperty)]
		[LocalizedDescription("LD_ButtonsAppearance_ButtonDisabledStyle")]
		public Style ButtonDisabledStyle
		{
			get
			{
				if ( this.buttonDisabledStyle == null )
					this.buttonDisabledStyle = CreateStyle();
				return this.buttonDisabledStyle;
			}

		}

		/// <summary>
		/// Returns true if the ButtonDisabledStyle property should be persisted at design-time.
		/// </summary>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		protected bool ShouldSerializeButtonDisabledStyle()
		{
			return Style.HasData(this.buttonDisabledStyle);
		}

		/// <summary>
		/// Resets the ButtonDisabledStyle property to its default values.
		/// </summary>
		[ EditorBrowsable(EditorBrowsableState.Never) ]
		public void ResetButtonDisabledStyle() 
		{
			if(this.buttonDisabledStyle != null)
			{
				this.buttonDisabledStyle.Reset();
				this.UpdateDesigner();
			}
		}
		
		/// <summary>
		/// Specifies whether the image of the button will be stretched or not
		/// </summary>
		[DefaultValue(false)]
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_ButtonsAppearance_StretchedImages")]		 
		public bool StretchedImages
		{
			get
			{
				// A missing or non-bool entry reads as false, matching DefaultValue(false).
				if (!(this.ViewState[StretchedImagesID] is bool))
					return false;
				else
					return (bool)this.ViewState[StretchedImagesID];			
			}
			set { this.ViewState[StretchedImagesID] = value; }
		}

		/// <summary>
		/// Gets or sets whether to use one of the default triangle images.
		/// </summary>
		[ DefaultValue( DefaultTriangleImages.Normal1 ) ]
		[ NotifyParentProperty( true ) ]
		[LocalizedDescription("LD_ButtonsAppearance_CustomButtonDefaultTriangleImages")]		 
		public DefaultTriangleImages CustomButtonDefaultTriangleImages
		{
			get
			{
				// A missing or mistyped entry falls back to Normal1, the same value DefaultValue
				// declares and HasData treats as unchanged.
				object c = this.ViewState[CustomButtonDefaultTriangleImagesID];
				if ( !( c is DefaultTriangleImages ) )
				{
					return DefaultTriangleImages.Normal1;
				}

				return ( DefaultTriangleImages )c;

			}
			set
			{
				this.ViewState[CustomButtonDefaultTriangleImagesID] = value;
			}
		}
		
		
		/// <summary>
		/// Gets or sets the display mode of the custom button.
		/// </summary>
		[DefaultValue(ButtonDisplay.None)]		    
		[NotifyParentProperty(true)]
		[LocalizedDescription("LD_ButtonsAppearance_CustomButtonDisplay")]		 
		public ButtonDisplay CustomButtonDisplay
		{
			get 
			{ 
				// A missing or mistyped entry reads as None, matching DefaultValue and the check
				// in HasData.
				if (!(ViewState[DisplayID] is ButtonDisplay ))
					return ButtonDisplay.None;
				else
					return (ButtonDisplay)ViewState[DisplayID];
			}
			set 
			{
				ViewState[DisplayID] = value ; 			
			}
		}
		
		#endregion //Properties

		#region Utility methods

		internal void UpdateDesigner()
		{
			// Passes the owning editor and this property's name so the designer refreshes the
			// right property after a change.
			Style.UpdateDesigner(this.owner,"ButtonsAppearance");
		}
        
        private Style CreateStyle()
		{
		   // We don't need to track view state for the style here since the view state should
		   // already be tracked. Also since we will be referencing it at design-time, the view
		   // state won't be tracked. So instead we should pass what the view state should be.
		   bool trackViewState = this.isTrackingViewState;

		   Style s = new Style( trackViewState );

		   // At design-time, set the style's design owner so its properties produce design html.
		   //
		   s.SetDesignerOwner( this.owner, "ButtonsAppearance" );

		   return s;
		}
		
		#endregion //Utility methods

		#region Overrides
    
        /// <summary>
        /// Returns the string the represents this wrapper
        /// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
        public override string ToString() 
        {
			// Returns an empty string when nothing differs from the defaults. If the resource is
			// missing the exception is swallowed and the empty string is kept.
			string s = string.Empty;

			if (this.HasData())
			{
				try
				{
					s = SR.GetString("ToString_HasData");
				}
				catch ( System.Resources.MissingManifestResourceException ) {}
			}
			return s;
		}

		/// <summary>
		/// True if any scalar differs from its default or any created style holds data. The styles
		/// are read through their fields, so this check never creates a style.
		/// </summary>
		internal bool HasData()
		{
					return (this.CustomButtonImageUrl.Length > 0 ||
                            this.CustomButtonHoverImageUrl.Length > 0 ||
							this.CustomButtonPressedImageUrl.Length > 0 ||
							this.CustomButtonDisabledImageUrl.Length > 0 ||							
							this.CustomButtonDefaultTriangleImages != DefaultTriangleImages.Normal1 ||
							this.CustomButtonDisplay != ButtonDisplay.None ||
							this.CustomButtonTooltip.Length > 0 ||
							this.StretchedImages == true ||
							Style.HasData(this.buttonStyle,true) ||
							Style.HasData(this.buttonHoverStyle,true) ||
							Style.HasData(this.buttonPressedStyle,true) ||
							Style.HasData(this.buttonDisabledStyle));
		}
			
		/// <summary>
		/// Clears the wrapper from all set
		/// </summary>
		public void Reset () 
		{
			// Clears the stored values but keeps the style instances and resets them in place, so
			// references already handed out stay attached to this object.
			if ( this.viewState != null )
				this.viewState.Clear();

			if(this.buttonStyle != null)
				this.buttonStyle.Reset(true);		
			if(this.buttonHoverStyle != null)
				this.buttonHoverStyle.Reset(true);		
			if(this.buttonPressedStyle != null)
				this.buttonPressedStyle.Reset(true);		
			if(this.buttonDisabledStyle != null)
				this.buttonDisabledStyle.Reset(true);		
		}
		
		/// <summary>
		/// Created on first use through ViewState, and stays null until then so SaveViewState can
		/// skip it.
		/// </summary>
		StateBag viewState = null;
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[ Browsable(false) ]
		internal StateBag ViewState 
		{
			get
			{
				if ( this.viewState == null )
				{
					// Passing false makes keys case-sensitive, so "A" and "a" would be separate
					// entries.
					this.viewState = new StateBag( false );
					// A bag created after tracking has begun must track as well, or values set now
					// would be left out of the saved state.
					if ( this.isTrackingViewState )
						((IStateManager)viewState).TrackViewState();
				}
				return this.viewState;
			}
		}

		#region IStateManager

		
		bool isTrackingViewState;

		bool IStateManager.IsTrackingViewState { get { return this.isTrackingViewState; } }

		void IStateManager.LoadViewState(object savedState)
		{
			// Array layout, matching SaveViewState: index 0 is this object's bag, then
			// ButtonStyle, ButtonHoverStyle, ButtonPressedStyle and ButtonDisabledStyle. Shorter
			// arrays are accepted and their missing tail is skipped.
			if ( savedState is object[] )
			{
				object[] state = (object[])savedState;

				object o;

                int i = 0;
				// Null entries are skipped, so a style with no saved state is not created by going
				// through its property.
				if (state.Length > i && (o = state[i]) != null)
					((IStateManager)this.ViewState).LoadViewState(o);
                i++;
				if (state.Length > i && (o = state[i]) != null)
					((IStateManager)this.ButtonStyle).LoadViewState(o);
                i++;
				if (state.Length > i && (o = state[i]) != null)
					((IStateManager)this.ButtonHoverStyle).LoadViewState(o);
                i++;
				if (state.Length > i && (o = state[i]) != null)
					((IStateManager)this.ButtonPressedStyle).LoadViewState(o);
                i++;
				if (state.Length > i && (o = state[i]) != null)
					((IStateManager)this.ButtonDisabledStyle).LoadViewState(o);
                return;
			}
			else if ( savedState != null )
			{
				((IStateManager)this.ViewState).LoadViewState(savedState);
			}
		}
		
		object IStateManager.SaveViewState() 
		{
			object[] childState = new object[7];
			int nonNullItems = 0;

			// Each slot takes its object's state, or null when the object was never created. The
			// counter ends at 5, the number of slots written.
			childState[nonNullItems++] = this.viewState == null ? null : ((IStateManager)this.ViewState).SaveViewState();
			childState[nonNullItems++] = this.buttonStyle == null ? null : ((IStateManager)this.buttonStyle).SaveViewState();
			childState[nonNullItems++] = this.buttonHoverStyle == null ? null : ((IStateManager)this.buttonHoverStyle).SaveViewState();
			childState[nonNullItems++] = this.buttonPressedStyle == null ? null : ((IStateManager)this.buttonPressedStyle).SaveViewState();
			childState[nonNullItems++] = this.buttonDisabledStyle == null ? null : ((IStateManager)this.buttonDisabledStyle).SaveViewState();

			// Walks back to the last non-null slot. The counter ends as that slot's index, or at
			// -1 when all five are null.
			while (nonNullItems-- > 0)
			{
				if (childState[nonNullItems] != null)
					break;
			}
			// When only slot 0 can be non-null, its value is returned bare, or null if there is
			// nothing at all. The non-array branch of LoadViewState reads that form back.
			if (nonNullItems <= 0)
				return childState[0];

			// Trailing nulls are dropped. For example, if ButtonHoverStyle (slot 2) is the last
			// style with state, a 3-element array is returned.
			object[] returnState = new object[++nonNullItems];

			while (nonNullItems-- > 0)
			{
				returnState[nonNullItems] = childState[nonNullItems];
			}

			return returnState;

		}

		/// <summary>
		/// Propagates tracking to children that already exist. Children created later start
		/// tracking through isTrackingViewState in ViewState and CreateStyle.
		/// </summary>
		void IStateManager.TrackViewState()
		{
			this.isTrackingViewState = true;

			if ( this.viewState != null )
				((IStateManager)viewState).TrackViewState();

			if ( this.buttonStyle != null )
				((IStateManager)buttonStyle).TrackViewState();

			if ( this.buttonHoverStyle != null )
				((IStateManager)buttonHoverStyle).TrackViewState();

			if ( this.buttonPressedStyle != null )
				((IStateManager)buttonPressedStyle).TrackViewState();

			if ( this.buttonDisabledStyle != null )
				((IStateManager)buttonDisabledStyle).TrackViewState();

		}
		#endregion //IStateManager

		#endregion //Overrides
	}
}
