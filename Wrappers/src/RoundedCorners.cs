/*
 * Keeps the rounded-corner settings of a WebImageButton in the state bag returned by the owner's
 * GetBag, not in fields, under the keys R0 to R14. Getters fall back to a default when a key is
 * missing or holds another type. Only the string image setters also tell the owner's designer
 * about the change. HasData reports whether any value differs from its default, and Reset removes
 * every key.
 */
using System.ComponentModel;
using System.Web.UI;
using Infragistics.WebUI.WebControls;

namespace Infragistics.WebUI.WebDataInput
{
	public class ButtonRoundedCorners 
	{
		private const string ImageUrlID				= "R0";
		private const string HoverImageUrlID		= "R1";
		private const string FocusImageUrlID		= "R2";
		private const string PressedImageUrlID		= "R3";
		private const string DisabledImageUrlID		= "R4";
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		protected const string CheckedImageUrlID		= "R5";
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		protected const string CheckedHoverImageUrlID	= "R6";
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		protected const string CheckedFocusImageUrlID	= "R7";
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		protected const string CheckedPressedImageUrlID	= "R8";
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		protected const string CheckedDisabledImageUrlID= "R9";
		private const string RenderingTypeID		= "R10";
		private const string MaxWidthID				= "R11";
		private const string MaxHeightID			= "R12";
		private const string WidthOfRightEdgeID		= "R13";
		private const string HeightOfBottomEdgeID	= "R14";
		/// <summary>
		/// This is the count of keys R0 to R14, and Reset loops over exactly that range. Adding a
		/// key R15 would need this raised, or Reset would leave the new key behind.
		/// </summary>
		private const int NumOfProps = 15;

		public const int DefMaxWidth				= 180;
		public const int DefMaxHeight				= 30;
		
		private const int DefSizeOfEdges			= 3;

		/// <summary>
		/// This is how many image keys HasData checks, starting at R0. At 5 it covers R0 to R4, so
		/// the checked-state keys R5 to R9 are not looked at unless a subclass raises it.
		/// </summary>
		protected int numberOfImages = 5;

		protected WebImageButton owner;

		// NOTE: DO NOT MOVE
		internal ButtonRoundedCorners( WebImageButton owner ) 
		{
			this.owner		= owner;
			this.numberOfImages  = 5;
		}

		// NOTE: DO NOT MOVE
		private StateBag ViewState 
		{
			get
			{
				// Without an owner each access builds a new empty bag. Set values are then lost,
				// and every getter returns its default.
				return ( owner != null ) ? owner.GetBag() : new StateBag();
			}
		}

		[ DefaultValue(ButtonRoundedCornersType.Auto), LocalizedDescription("LD_RoundedCorners_RenderingType"), NotifyParentProperty(true) ]
		public ButtonRoundedCornersType RenderingType 
		{
			get
			{
				// The type test makes both a missing key (null) and a value of another type read
				// as Auto.
				return ( ViewState[ ButtonRoundedCorners.RenderingTypeID ] is ButtonRoundedCornersType ) ? (ButtonRoundedCornersType)( ViewState[ ButtonRoundedCorners.RenderingTypeID ] ) : ButtonRoundedCornersType.Auto;
			}
			set
			{
				ViewState[ ButtonRoundedCorners.RenderingTypeID ] = value;
			}
		}

		[ DefaultValue(DefMaxWidth), LocalizedDescription("LD_RoundedCorners_MaxWidth"), NotifyParentProperty(true) ]
		public int MaxWidth
		{
			get
			{
				// A stored value that is not an int reads as the default of 180. The other numeric
				// getters follow the same pattern.
				return ( ViewState[ ButtonRoundedCorners.MaxWidthID ] is int ) ? (int)ViewState[ ButtonRoundedCorners.MaxWidthID ] : DefMaxWidth;
			}
			set
			{
				ViewState[ ButtonRoundedCorners.MaxWidthID ] = value;
			}
		}

		[ DefaultValue(DefMaxHeight), LocalizedDescription("LD_RoundedCorners_MaxHeight"), NotifyParentProperty(true) ]
		public int MaxHeight
		{
			get
			{
				return ( ViewState[ ButtonRoundedCorners.MaxHeightID ] is int ) ? (int)ViewState[ ButtonRoundedCorners.MaxHeightID ] : DefMaxHeight;
			}
			set
			{
				ViewState[ ButtonRoundedCorners.MaxHeightID ] = value;
			}
		}

		[ DefaultValue(DefSizeOfEdges), LocalizedDescription("LD_RoundedCorners_WidthOfRightEdge"), NotifyParentProperty(true) ]
		public int WidthOfRightEdge
		{
			get
			{
				// Both edge properties default to 3 when nothing usable is stored.
				return ( ViewState[ ButtonRoundedCorners.WidthOfRightEdgeID ] is int ) ? (int)ViewState[ ButtonRoundedCorners.WidthOfRightEdgeID ] : DefSizeOfEdges;
			}
			set
			{
				ViewState[ ButtonRoundedCorners.WidthOfRightEdgeID ] = value;
			}
		}

		[ DefaultValue(DefSizeOfEdges), LocalizedDescription("LD_RoundedCorners_HeightOfBottomEdge"), NotifyParentProperty(true) ]
		public int HeightOfBottomEdge
		{
			get
			{
				return ( ViewState[ ButtonRoundedCorners.HeightOfBottomEdgeID ] is int ) ? (int)ViewState[ ButtonRoundedCorners.HeightOfBottomEdgeID ] : DefSizeOfEdges;
			}
			set
			{
				ViewState[ ButtonRoundedCorners.HeightOfBottomEdgeID ] = value;
			}
		}
		
		/// <summary>
		/// The editor is named by string, using the design assembly name from AssemblyRef.
		/// </summary>
		[ DefaultValue(""), LocalizedDescription("LD_RoundedCorners_ImageUrl"), Editor( "Infragistics.WebUI.Design.FilePathUIEditor, " + AssemblyRef.Design, typeof(System.Drawing.Design.UITypeEditor)), NotifyParentProperty(true) ]
		public string ImageUrl
		{
			get
			{
				return GetProp(ButtonRoundedCorners.ImageUrlID);
			}
			set
			{
				SetProp(ButtonRoundedCorners.ImageUrlID, value);
			}
		}

		[ DefaultValue(""), LocalizedDescription("LD_RoundedCorners_HoverImageUrl"), Editor( "Infragistics.WebUI.Design.FilePathUIEditor, " + AssemblyRef.Design, typeof(System.Drawing.Design.UITypeEditor)), NotifyParentProperty(true) ]
		public string HoverImageUrl
		{
			get
			{
				return GetProp(ButtonRoundedCorners.HoverImageUrlID);
			}
			set
			{
				SetProp(ButtonRoundedCorners.HoverImageUrlID, value);
			}
		}

		[ DefaultValue(""), LocalizedDescription("LD_RoundedCorners_FocusImageUrl"), Editor( "Infragistics.WebUI.Design.FilePathUIEditor, " + AssemblyRef.Design, typeof(System.Drawing.Design.UITypeEditor)), NotifyParentProperty(true) ]
		public string FocusImageUrl
		{
			get
			{
				return GetProp(ButtonRoundedCorners.FocusImageUrlID);
			}
			set
			{
				SetProp(ButtonRoundedCorners.FocusImageUrlID, value);
			}
		}

		[ DefaultValue(""), LocalizedDescription("LD_RoundedCorners_PressedImageUrl"), Editor( "Infragistics.WebUI.Design.FilePathUIEditor, " + AssemblyRef.Design, typeof(System.Drawing.Design.UITypeEditor)), NotifyParentProperty(true) ]
		public string PressedImageUrl
		{
			get
			{
				return GetProp(ButtonRoundedCorners.PressedImageUrlID);
			}
			set
			{
				SetProp(ButtonRoundedCorners.PressedImageUrlID, value);
			}
		}

		[ DefaultValue(""), LocalizedDescription("LD_RoundedCorners_DisabledImageUrl"), Editor( "Infragistics.WebUI.Design.FilePathUIEditor, " + AssemblyRef.Design, typeof(System.Drawing.Design.UITypeEditor)), NotifyParentProperty(true) ]
		public string DisabledImageUrl
		{
			get
			{
				return GetProp(ButtonRoundedCorners.DisabledImageUrlID);
			}
			set
			{
				SetProp(ButtonRoundedCorners.DisabledImageUrlID, value);
			}
		}

		// NOTE: DO NOT MOVE
		internal string ImageAt( int i ) 
		{
			// The key is built from the index: i = 3 gives "R3", the same key as
			// PressedImageUrlID. Unlike GetProp, a missing or non-string value comes back as null,
			// not as an empty string.
			return this.ViewState[ "R" + i ] as string;
		}

		// NOTE: DO NOT MOVE
		protected string GetProp( string id ) 
		{
			// Missing keys and non-string values both read as an empty string.
			return ( ViewState[id] is string ) ? (string)ViewState[id] : string.Empty;
		}

		// NOTE: DO NOT MOVE
		protected void SetProp( string id, string val ) 
		{
			// Only the string properties routed through here call UpdateDesigner. RenderingType
			// and the numeric setters write the bag directly and skip that call.
			ViewState[id] = val;
			if ( owner != null ) 
			{
				owner.UpdateDesigner( "RoundedCorners" );
			}
		}

		public override string ToString()
		{
			return RenderingType.ToString();
		}

		internal bool HasData()
		{
			// The getters already substitute defaults, so a stored value equal to its default
			// counts as no data.
			if ( MaxHeight != DefMaxHeight ||
				 MaxWidth != DefMaxWidth ||
				 HeightOfBottomEdge != DefSizeOfEdges ||
				 WidthOfRightEdge != DefSizeOfEdges ||
				 RenderingType != ButtonRoundedCornersType.Auto )
			{
					 return true;
			}

			for ( int i=0; i < numberOfImages; i++ ) 
			{
				string tempStr = ImageAt( i );

				// An empty string counts the same as a missing image.
				if ( tempStr != null && tempStr.Length != 0 )
				{
					return true;
				}
			}
			return false;
		}

		public void Reset()
		{
			// This removes all fifteen keys, including the checked-image keys that HasData skips.
			// Afterwards every getter returns its default.
			for ( int i=0; i < NumOfProps; i++ )
			{
				ViewState.Remove( "R" + i );
			}
		}
	}
}
