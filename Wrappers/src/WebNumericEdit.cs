using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Infragistics.Shared;
using System.Globalization;
using System;
using System.Text;
using Dictionary = System.Collections.Generic.SortedList<object, object>;
using System.Xml;
using Infragistics.WebUI.Util.Serialization;
using System.ComponentModel;
using Infragistics.WebUI.Shared;
using System.Reflection;
using System.Drawing;
using System.Web;
using System.IO;
using System.Drawing.Design;



namespace Infragistics.WebUI.WebDataInput
{
    /// <summary>
    /// Edit control for entering numbers. It can assures correct value for the specified limits and number of decimals.
    /// </summary>
    /// <example>
    /// <p class="body"> To create a numeric edit control use the following declaration:
    ///   </p>
    /// <p class="body">ASPX</p>
    /// <pre class="code">&lt;ig:WebNumericEdit id="Numericedit1" runat="server"&gt;&lt;/ig:WebNumericEdit&gt;</pre>
    /// </example>
    [System.Web.UI.ToolboxData("<{0}:WebNumericEdit runat=server></{0}:WebNumericEdit>") ]
    [System.Web.UI.ValidationProperty("ValidationValueText")]
    [LicenseProvider(typeof(UltraLicenseProvider))]
    [UltraLicense("WebDataInput.WebNumericEdit")]
    public class WebNumericEdit : WebTextEdit, ISupportPresetSerialization
    {
        /// <summary>
        /// Loads the preset XML embedded in the assembly on first use and caches it in filterDoc,
        /// so later reads return the same document. A missing resource returns null without caching
        /// anything. Any exception during loading is swallowed and the property returns whatever
        /// filterDoc already held, so a failed load is tried again on the next access.
        /// </summary>
        XmlDocument ISupportPresetSerialization.FilterDocument
        {
            get
            {
                if ( this.filterDoc != null )
                    return filterDoc;
                XmlDocument doc = null;
                Stream stream = null;
                XmlTextReader xmlReader = null;
                try
                {
                    stream = typeof(WebNumericEdit).Assembly.GetManifestResourceStream(
                        "Infragistics.WebUI.WebDataInput.WebNumericEditPresetMask.xml");
                    if ( stream == null )
                        return null;
                    xmlReader = new XmlTextReader(stream);
                    if ( xmlReader != null )
                    {
                        doc = new XmlDocument();
                        doc.Load(xmlReader);
                    }
                    // Assigned only after Load has finished, so a document that fails to parse is
                    // never cached half-built.
                    this.filterDoc = doc;
                }
                catch ( Exception )
                {
                }
                finally
                {
                    // The finally block runs on every path, including the early null return and a
                    // swallowed exception, so the reader and the resource stream are always
                    // closed.
                    if(xmlReader!=null)
                        xmlReader.Close();
                    xmlReader=null;
                    if(stream!=null)
                        stream.Close();
                    stream=null;
                }
                return this.filterDoc;
            }
        }
        /// <summary>
        /// ViewState keys. The internal ones are visible to the rest of the assembly. CultureID
        /// holds the culture name as a string and not the CultureInfo object, and the Culture
        /// getter rebuilds the object from that name.
        /// </summary>
        internal const string MinimumDecimalsID = "A1";
        internal const string NegativeForeColorID = "B1";
        private const string CultureID = "D1";

        /// <summary>
        /// filterDoc caches the preset XML, h holds the combined InvalidValue delegates, culture
        /// caches the CultureInfo rebuilt from ViewState, and numberFormat holds either an assigned
        /// format or the one cached by the NumberFormat getter at run time.
        /// </summary>
        private XmlDocument filterDoc;
        private InvalidNumberHandler h;
        private CultureInfo culture;
        private NumberFormatInfo numberFormat;

        public WebNumericEdit()
        {
            // SetTxt and RenderProps compare editType against the EditType values to pick currency
            // or percent symbols and separators. In SetTxt, any value above the 4 set here selects
            // the currency or percent decimal separator.
            this.editType = 4;
        }

        /// <summary>
        /// Chooses the boxed type that Value returns and the branch NumberToStringNoLimit formats
        /// with. A missing or wrongly typed ViewState entry reads as Double. Setting it tells the
        /// designer that Value changed.
        /// </summary>
        [System.ComponentModel.DefaultValue(NumericDataMode.Double)]
        [LocalizedDescription("LD_NumericEdit_DataMode")]
        [LocalizedCategory("LC_Data")]
        public NumericDataMode DataMode
        {
            get
            {
                object obj = ViewState["F"];
                if (!(obj is NumericDataMode))
                    return NumericDataMode.Double;

                return (NumericDataMode)obj;
            }
            set
            {
                this.ViewState["F"] = value;
                UpdateDesigner("Value");
            }
        }


        /// <summary>
        /// Text that stands for no value. SetTxt turns input equal to it into an empty ValueText,
        /// GetTxt returns it when there is nothing to display, and RenderProps sends it to the
        /// client. It defaults to an empty string.
        /// </summary>
        [System.ComponentModel.DefaultValue("")]
        [LocalizedDescription("LD_NumericEdit_NullText")]
        [LocalizedCategory("LC_Behavior")]
        public string NullText
        {
            get
            {
                object obj = ViewState["K"];
                if (!(obj is string))
                    return "";

                return (string)obj;
            }
            set
            {
                this.ViewState["K"] = value;
            }
        }
        /// <summary>
        /// Empty by default. When set, RenderProps sends it as an HTML color together with
        /// ForeColor, or an empty string if ForeColor is empty. When unset, it sends two empty
        /// strings.
        /// </summary>
        [System.ComponentModel.DefaultValue(typeof(Color), "")]
        [LocalizedDescription("LD_NumericEdit_NegativeForeColor")]
        [LocalizedCategory("LC_Appearance")]
        public Color NegativeForeColor
        {
            get
            {
                object obj = ViewState[NegativeForeColorID];
                if (!(obj is Color))
                    return Color.Empty;

                return (Color)obj;
            }
            set
            {
                ViewState[NegativeForeColorID] = value;
            }
        }

        /// <summary>
        /// Sets precision beyond what the NumberFormat Object normally provides.
        /// </summary>
        [System.ComponentModel.DefaultValue(MinDecimalPlaces.None)]
        [LocalizedDescription("LD_NumericEdit_MinDecimalPlaces")]
        [LocalizedCategory("LC_Data")]
        public virtual MinDecimalPlaces MinDecimalPlaces
        {
            // NumberToStringNoLimit and RenderProps cast this enum to int. A positive value raises
            // the number of decimals and pads with zeros up to it, a negative value pads to the
            // format's own decimal count, and zero adds no padding.
            get
            {
                object obj = ViewState[MinimumDecimalsID];
                if (!(obj is MinDecimalPlaces))
                    return Infragistics.WebUI.WebDataInput.MinDecimalPlaces.None;

                return (MinDecimalPlaces)obj;
            }
            set
            {
                ViewState[MinimumDecimalsID] = value;
            }
        }
        /// <summary>
        /// NaN means no upper bound. ValidateRange skips a NaN limit, and RenderProps replaces NaN
        /// with the largest value of the DataMode type. Setting it goes through UpdateDesigner0,
        /// which also refreshes ValueText in the designer.
        /// </summary>
        [LocalizedDescription("LD_NumericEdit_MaxValue")]
        [System.ComponentModel.DefaultValue(double.NaN)]
        [TypeConverter(typeof(StringDoubleConverter))]
        [LocalizedCategory("LC_Data")]
        public double MaxValue
        {
            get
            {
                object obj = ViewState["S"];
                if (!(obj is double))
                    return double.NaN;

                return (double)obj;
            }
            set
            {
                this.ViewState["S"] = value;
                UpdateDesigner0();
            }
        }
        /// <summary>
        /// NaN means no lower bound. If MinValue is above MaxValue, ValidateRange tests the minimum
        /// first, so values below MinValue become MinValue and every other value becomes MaxValue.
        /// </summary>
        [LocalizedDescription("LD_NumericEdit_MinValue")]
        [System.ComponentModel.DefaultValue(double.NaN)]
        [TypeConverter(typeof(StringDoubleConverter))]
        [LocalizedCategory("LC_Data")]
        public double MinValue
        {
            get
            {
                object obj = ViewState["R"];
                if (!(obj is double))
                    return double.NaN;

                return (double)obj;
            }
            set
            {
                this.ViewState["R"] = value;
                UpdateDesigner0();
            }
        }
        /// <summary>
        /// Overridden to default to selecting the whole text, kept under its own ViewState key.
        /// </summary>
        [System.ComponentModel.DefaultValue(SelectionOnFocus.SelectAll)]
        public override SelectionOnFocus SelectionOnFocus
        {
            get
            {
                object obj = ViewState["Z"];
                if (!(obj is SelectionOnFocus))
                    return Infragistics.WebUI.WebDataInput.SelectionOnFocus.SelectAll;

                return (SelectionOnFocus)obj;
            }
            set
            {
                this.ViewState["Z"] = value;
            }
        }
        /// <summary>
        /// Numbers default to right alignment. Only a stored HorizontalAlign value overrides that
        /// default.
        /// </summary>
        [System.ComponentModel.DefaultValue(HorizontalAlign.Right)]
        public override HorizontalAlign HorizontalAlign
        {
            get
            {
                object defalignObj = ViewState["N"];
                if (!(defalignObj is HorizontalAlign))
                    return HorizontalAlign.Right;

                return (HorizontalAlign)defalignObj;
            }
            set
            {
                ViewState["N"] = value;
            }
        }

        /// <summary>
        /// Re-exposed so it shows in the property grid. Nullable decides whether empty or
        /// unparsable text stays without a value or becomes a zero clamped into the range, both in
        /// GetFromCleanText with allowNull false and in NumberToString.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Always)]
        public override bool Nullable
        {
            get
            {
                return base.Nullable;
            }
            set
            {
                base.Nullable = value;
            }
        }

        /// <summary>
        /// Overridden only to change the designer attributes. There is no setter here, so the base
        /// value is returned unchanged.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Always)]
        public override SpinButtons SpinButtons
        {
            get
            {
                return base.SpinButtons;
            }            
        }

        /// <summary>
        /// Always reads false, ignores assignments, and is hidden from the designer and its
        /// serialization.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override bool AllowAltPlusDigits
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        /// <summary>
        /// Hidden from the property grid and editor completion but still forwards to the base
        /// implementation.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
        public override bool PasswordMode
        {
            get
            {
                return base.PasswordMode;
            }
            set
            {
                base.PasswordMode = value;
            }
        }

        /// <summary>
        /// Re-exposed in the designer and forwarded unchanged to the base implementation.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Always)]
        public override bool SpinWrap
        {
            get
            {
                return base.SpinWrap;
            }
            set
            {
                base.SpinWrap = value;
            }
        }

        /// <summary>
        /// Your reference for the value as a double type ignoring the <see cref="Value"/> and <see cref="DataMode"/> properties.
		/// Also you can assign directly to <see cref="ValueText"/> without bothering about allocating new object (boxed).
        /// </summary>
        /// <remarks>
        /// <p class="body">If the NullText property is not String.Empty, getting this property may return a wrong Double value.</p>
        /// </remarks>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public double ValueDouble
        {
            // Parses with allowNull false, so when Nullable is false an empty or unparsable text
            // gives zero clamped into the range and not NaN. If the unboxing cast throws, a boxed
            // float is widened and any other box yields NaN.
            get
            {
                object value = GetFromCleanText(NumericDataMode.Double, false);
                try
                {
                    return (double)value;
                }
                catch (InvalidCastException) { }
                if (value is float)
                    return (float)value;
                return double.NaN;
            }
            set
            {
                // NaN is stored as empty text. Any other value is written with the invariant
                // culture, for example 1234.5 becomes "1234.5", which is the form GetFromCleanText
                // reads back.
                ValueText = double.IsNaN(value) ? string.Empty : value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Your reference for the value as a float type ignoring the <see cref="Value"/> and <see cref="DataMode"/> properties.
		/// Also you can assign directly to <see cref="ValueText"/> without bothering about allocating new object (boxed).
        /// </summary>
        /// <remarks>
        /// <p class="body">If the NullText property is not String.Empty, getting this property may return a wrong Float value.</p>
        /// </remarks>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public float ValueFloat
        {
            // Each Float branch of GetFromCleanText returns a boxed float. NaN comes back when the
            // text is empty or unparsable and either Nullable is true or the text cannot be parsed
            // as a number.
            get
            {
                try
                {
                    return (float)GetFromCleanText(NumericDataMode.Float, false);
                }
                catch (InvalidCastException)
                {
                }
                return float.NaN;
            }
            set
            {
                ValueText = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Your reference for the value as a long type ignoring the <see cref="Value"/> and <see cref="DataMode"/> properties.
		/// Also you can assign directly to <see cref="ValueText"/> without bothering about allocating new object (boxed).
		/// Important there is not value setter for unsigned long (Presentation Level block).
        /// </summary>
        /// <remarks>
        /// <p class="body">If the NullText property is not String.Empty, getting this property may return a wrong Long value.</p>
        /// </remarks>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public long ValueLong
        {
            // Values beyond the long range saturate inside GetFromCleanText. Fractions are
            // truncated toward zero by the cast, so "12.9" gives 12 and "-12.9" gives -12, unless
            // MinValue or MaxValue clamps the value first.
            get
            {
                try
                {
                    return (long)GetFromCleanText(NumericDataMode.Long, false);
                }
                catch (InvalidCastException)
                {
                }
                return 0;
            }
            set
            {
                ValueText = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Your reference for the value as a int type ignoring the <see cref="Value"/> and <see cref="DataMode"/> properties.
		/// Also you can assign directly to <see cref="ValueText"/> without bothering about allocating new object (boxed).
        /// Important there is not value setter for unsigned int (Presentation Level block).
        /// </summary>
        /// <remarks>
        /// <p class="body">If the NullText property is not String.Empty, getting this property may return a wrong Int value.</p>
        /// </remarks>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public int ValueInt
        {
            // For example "3000000000" returns int.MaxValue. With MaxValue set to 100, the decimal
            // branch clamps to 100 before the conversion. A failed unboxing returns 0.
            get
            {
                try
                {
                    return (int)GetFromCleanText(NumericDataMode.Int, false);
                }
                catch (InvalidCastException)
                {
                }
                return 0;
            }
            set
            {
                ValueText = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Your reference for the value as a short type ignoring the <see cref="Value"/> and <see cref="DataMode"/> properties.
        /// Also you can assign directly to <see cref="ValueText"/> without bothering about allocating new object (boxed).
        /// Important there is not value setter for unsigned short (Presentation Level block).
        /// </summary>
        /// <remarks>
        /// <p class="body">If the NullText property is not String.Empty, getting this property may return a wrong Short value.</p>
        /// </remarks>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public short ValueShort
        {
            // Saturates at -32768 and 32767, so "40000" returns 32767. A failed unboxing returns
            // 0.
            get
            {
                try
                {
                    return (short)GetFromCleanText(NumericDataMode.Short, false);
                }
                catch (InvalidCastException)
                {
                }
                return 0;
            }
            set
            {
                ValueText = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Your reference for the value as a byte type ignoring the <see cref="Value"/> and <see cref="DataMode"/> properties.
        /// Also you can assign directly to <see cref="ValueText"/> without bothering about allocating new object (boxed).
        /// Important there is not value setter for signed byte and unsigned byte (Presentation Level block).
        /// </summary>
        /// <remarks>
        /// <p class="body">If the NullText property is not String.Empty, getting this property may return a wrong Byte value.</p>
        /// </remarks>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public byte ValueByte
        {
            // Negative text returns 0 and anything at or above 255 returns 255, so "-5" gives 0
            // and "300" gives 255.
            get
            {
                try
                {
                    return (byte)GetFromCleanText(NumericDataMode.Byte, false);
                }
                catch (InvalidCastException)
                {
                }
                return 0;
            }
            set
            {
                ValueText = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Your reference for the value as a decimal type ignoring the <see cref="Value"/> and <see cref="DataMode"/> properties.
		/// Also you can assign directly to <see cref="ValueText"/> without bothering about allocating new object (boxed).
        /// </summary>
        /// <remarks>
        /// <p class="body">If the NullText property is not String.Empty, getting this property may return a wrong Decimal value.</p>
        /// </remarks>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public decimal ValueDecimal
        {
            // Text with a magnitude between 0.001 and the decimal range is parsed straight to
            // decimal, keeping its exact digits. Zero, tiny values, exponent forms and huge values
            // are converted from the double instead, and values beyond the decimal range saturate
            // to its largest or smallest value.
            get
            {
                try
                {
                    return (decimal)GetFromCleanText(NumericDataMode.Decimal, false);
                }
                catch (InvalidCastException)
                {
                }
                return (decimal)0;
            }
            set
            {
                // The decimal's invariant text keeps every stored digit, so 1.10m is stored as
                // "1.10".
                ValueText = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// String representation of the <see cref="Value"/> property. It can be assigned to a masking input edit.
        /// </summary>
        /// <remarks>
        /// <p class="body"> The string representation of the value as reported in ReadOnly mode.</p>
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DefaultValue("")]
        public string ValueText
        {
            // The raw invariant-culture string that every typed property reads and writes. It is
            // never formatted for display, and an empty string means no value.
            get
            {                
                return PersistantText;
            }
            set
            {
                this.PersistantText = value;
            }
        }
        /// <summary>
        /// The value of the edit for use in server side validation.
        /// </summary>        
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string ValidationValueText
        {
            get
            {
                // Reformats ValueDouble in the thread's current culture, falling back to the
                // invariant culture, so a validator gets text in that culture's form, for example
                // "1234,5" where the comma is the decimal separator. NaN gives an empty string,
                // and the setter discards assignments.
                double d = ValueDouble;
                if (double.IsNaN(d))
                    return string.Empty;

                CultureInfo ci = System.Threading.Thread.CurrentThread == null 
                    ? null : System.Threading.Thread.CurrentThread.CurrentCulture;

                if (ci == null)
                    ci = CultureInfo.InvariantCulture;

                return d.ToString(ci);
            }
            set
            { }
        }
        /// <summary>
        /// The value of the edit with respective type. The type can be int, short, double, float, ulong, byte, decimal or string.
        /// </summary>
        [System.ComponentModel.TypeConverter(typeof(ValueStringConverter))]
        public override object Value
        {
            get
            {
                // Boxes the parsed value as the DataMode type with allowNull false. In Text mode
                // the result is the formatted display string from GetTxt and not a number.
                return GetFromCleanText(DataMode, false);
            }
            set
            {
                // Each recognized numeric type goes to its typed setter, which stores invariant
                // text. The order of the tests does not matter because a boxed value matches
                // exactly one type.
                if (value is double)
                {
                    ValueDouble = (double)value;
                }
                else if (value is float)
                {
                    ValueFloat = (float)value;
                }
                else if (value is long)
                {
                    ValueLong = (long)value;
                }
                else if (value is int)
                {
                    ValueInt = (int)value;
                }
                else if (value is short)
                {
                    ValueShort = (short)value;
                }
                else if (value is byte)
                {
                    ValueByte = (byte)value;
                }
                else if (value is decimal)
                {
                    ValueDecimal = (decimal)value;
                }
                else
                {
                    // null and DBNull both become empty text, which means no value.
                    if (value == null || value is DBNull)
                        value = string.Empty;
                    // Unboxing to decimal succeeds only for a boxed decimal, which was already
                    // handled above. Other types, such as ulong or uint, fall through to ToString.
                    if (!(value is string))
                    {
                        try
                        {
                            ValueDecimal = (decimal)value;
                            return;
                        }
                        catch (InvalidCastException)
                        {
                        }
                    }
                    try
                    {
                        value = value.ToString();
                    }
                    catch (SystemException)
                    {
                        value = string.Empty;
                    }
                    // Goes through the Text setter, so the string is normalized by SetTxt before
                    // it is stored.
                    Text = (string)value;
                }
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected bool ShouldSerializeValue()
        {
            // Component-model serialization hook: the designer persists Value only while some text
            // is stored. ResetValue clears the text and refreshes the designer.
            return ValueText.Length>0;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ResetValue()
        {
            ValueText = string.Empty;
            UpdateDesigner0();
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override string Text 
        { 
            // Reading returns the display form clamped to MinValue and MaxValue. Writing stores
            // SetTxt's invariant form. A round trip can therefore change the text, for example
            // "1234.5" reads back as "1,234.5" under comma grouping, plus any padding from
            // MinDecimalPlaces.
            get { return GetTxt(); }
            set { this.ValueText = SetTxt(value); }
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override bool ShouldSerializeText()
        {
            // Text and Value share one stored string, so both are persisted or omitted together.
            return ShouldSerializeValue();
        }

        /// <summary>
        /// Get or sets the NumberFormat object used for all rendering formatting.
        /// </summary>
        /// <remarks>
        /// <p class="body">The default value is the number format of <see cref="Culture"/>, or of the current thread's culture when no culture is set.</p>
        /// </remarks>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public NumberFormatInfo NumberFormat
        {
            get
            {
                // An assigned format, or one cached earlier, is returned as it is. Otherwise the
                // format comes from Culture or, failing that, the thread culture. It is cached
                // only at run time once a renderer exists, so at design time a changed Culture
                // shows up on the next read.
                if (numberFormat != null)
                    return numberFormat;

                CultureInfo c = Culture;
                if(c==null)
                    c = System.Threading.Thread.CurrentThread==null ? CultureInfo.CurrentCulture : System.Threading.Thread.CurrentThread.CurrentCulture;
                
                NumberFormatInfo nfi = c.NumberFormat;
                if (!IsDesign && this.renderer != null)
                    numberFormat = nfi;
                return nfi;
            }
            set
            {
                numberFormat = value;
            }
        }

        [Editor(typeof(System.Drawing.Design.UITypeEditor), typeof(System.ComponentModel.CultureInfoConverter))]
        [LocalizedDescription("LD_DateEdit_Culture")]
        [LocalizedCategory("LC_Appearance")]
        public CultureInfo Culture
        {
            get
            {
                // Rebuilt lazily from the culture name stored in ViewState. Names shorter than two
                // characters, including the empty name stored for null, leave the property null,
                // and a name CultureInfo rejects is ignored the same way.
                if (this.culture == null)
                {
                    object ciObj = ViewState[CultureID];
                    if (ciObj is string && ((string)ciObj).Length>1)
                    {
                        try
                        {
                            this.culture = new CultureInfo((string)ciObj);
                        }
                        catch (ArgumentException)
                        {
                            // Invalid name
                        }
                    }
                }
                return culture;
            }
            set
            {
                // Neutral cultures throw ArgumentException. At design time an invariant culture
                // counts as none and its ViewState entry is removed, so nothing is persisted. At
                // run time null is stored as an empty name.
                if (value != null)
                {
                    if (value.IsNeutralCulture)
                        throw new ArgumentException(SR.GetString("LE_WebTextEdit_NoNeutralCultureInfo"));

                    if (IsDesign && value.EnglishName.StartsWith("Invariant"))
                        value = null;
                }
                this.culture = value;

                if (IsDesign && value == null)
                {
                    ViewState.Remove(CultureID);
                    return;
                }

                ViewState[CultureID] = value == null ? string.Empty : value.Name;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected bool ShouldSerializeCulture()
        {
            // Uses the same length test as the Culture getter, so only a name that could rebuild a
            // culture is serialized.
            object obj = ViewState[CultureID];
            return (obj is string) && ((string)obj).Length>1;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ResetCulture()
        {
            // Goes through the setter, so at design time the ViewState entry is removed and the
            // designer is refreshed.
            Culture = null;
            UpdateDesigner0();
        }

        /// <summary>
        /// Clamps d into the optional range, treating a NaN bound as absent. With MinValue 0 and
        /// MaxValue 10, -3 gives 0, 12 gives 10 and 7 stays 7.
        /// </summary>
        private double ValidateRange(double d)
        {
            double min;
            min = MinValue;
            if (!double.IsNaN(min) && d < min)
                return min;

            min = MaxValue;
            if (!double.IsNaN(min) && d > min)
                return min;

            return d;
        }

        /// <summary>
        /// Returns the current client string representation of the numeric value.
        /// </summary>
        /// <returns>The current client string representation of the numeric value.</returns>
        /// <remarks>
        /// <div class="alert"><img height=19 width=22 src="images/Alert.gif"/>Use this method only in the client event handling functions.</div>
        /// <p class="body">If the value is NaN then the string is empty. If NullText is not empty it still will return it but as a result the property Value becomes 0.</p> 
        /// </remarks>
        public override string GetClientText()
        {
            // Returns the text GetTxt() formats from ValueText, clamped to the range and using
            // NullText when there is no value.
            return GetTxt();
        }

        /// <summary>
        /// Retrieves the value as text used by the validator when the control is in secure presentation mode.
        /// </summary>
        /// <returns>The value as string (like ValueText). This is defined in the base class EditBase</returns>
        /// <seealso cref="EditBase.GetValidatorValue">EditBase.GetValidatorValue</seealso>
        public override string GetValidatorValue()
        {
            // The raw invariant ValueText, without grouping or culture separators.
            return ValueText;
        }

        /// <summary>
        /// Parses the current value text based on the type.
        /// </summary>
        /// <param name="type">The datamode for conversion.</param>
        /// <returns>The conversion of the value text to the given type. If convertion fails will return the default value for the given datamode.</returns>
        /// <seealso cref="WebTextEdit.Text"/>
        /// <seealso cref="NumericDataMode"/>
        private object GetFromCleanText(NumericDataMode type)
        {
            // The overloads that take no allowNull pass true, so empty text stays NaN or the
            // type's zero and is never replaced by a clamped zero.
            return GetFromCleanText(ValueText, type, true);
        }


        /// <summary>
        /// Parses text based on the type.
        /// </summary>
        /// <param name="text">The text to be converted</param>
        /// <param name="type">The datamode for conversion</param>
        /// <returns>The conversion of the given text to the given type. If convertion fails will return the default value for the given datamode.</returns>
        /// <seealso cref="WebTextEdit.Text"/>
        /// <seealso cref="NumericDataMode"/>
        private object GetFromCleanText(string text, NumericDataMode type)
        {
            return GetFromCleanText(text, type, true);
        }

		/// <summary>
		/// Used by Value and the typed getters, which pass allowNull false so a non-nullable
		/// control never reports no value.
		/// </summary>
		private object GetFromCleanText(NumericDataMode type, bool allowNull)
        {
            return GetFromCleanText(ValueText, type, allowNull);
        }

		/// <summary>
		/// Parses the text as an invariant double first. Magnitudes strictly between 0.001 and the
		/// decimal range are reparsed as decimal, clamped with ValidateRange and converted with
		/// saturation. Everything else converts straight from the double. Example: "1234.567" as
		/// Int with MaxValue 1000 gives d = 1234.567, which is clamped to 1000 and returned as the
		/// int 1000.
		/// </summary>
		private object GetFromCleanText(string text, NumericDataMode type, bool allowNull)
		{		

			double d = double.NaN;

			if (text.Length > 0)
				try
				{
					// 100% culture independent of the thread culture
					d = Convert.ToDouble(text, CultureInfo.InvariantCulture);
				}
				catch (ArgumentException) { }
				catch (FormatException) { }
				catch (InvalidCastException) { }
			// Empty or unparsable text on a non-nullable control becomes zero clamped into the
			// range, so with MinValue 5 an empty text reads as 5.
			if (!allowNull && double.IsNaN(d) && !this.Nullable)
				d = ValidateRange(0);

			// No number. Double and Float give NaN, Text gives the display for empty input
			// (NullText, or a formatted zero when not Nullable), and every other mode gives a zero
			// of its own type.
			if (double.IsNaN(d))
			{
				switch (type)
				{
					case NumericDataMode.Double:
						return double.NaN;
					case NumericDataMode.Float:
						return float.NaN;
					case NumericDataMode.Decimal:
						return default(decimal);
					case NumericDataMode.Text:
						return GetTxt(string.Empty);
					case NumericDataMode.Long:
						return 0L;
					case NumericDataMode.Ulong:
						return 0UL;
					case NumericDataMode.Int:
						return 0;
					case NumericDataMode.Uint:
						return (uint)0;
					case NumericDataMode.Short:
						return (short)0;
					case NumericDataMode.Ushort:
						return (ushort)0;
					case NumericDataMode.Sbyte:
						return (sbyte)0;
					case NumericDataMode.Byte:
						return (byte)0;
					default : 						
						return 0;
				}
			}
			decimal dec = default(decimal);

			// The outer bounds are plus and minus decimal.MaxValue, about 7.92E+28. Parsing the
			// text and not d keeps exact digits, so "0.1" becomes 0.1m. Decimal parsing rejects
			// exponent forms, which leaves dec at zero.
			if (d < 7.922816251426434E+28 && d > 0.001 || d > -7.922816251426434E+28 && d < -0.001)
			{
				try
				{
					dec = Convert.ToDecimal(text, CultureInfo.InvariantCulture);
				}
				catch (ArgumentException) { }
				catch (FormatException) { }
				catch (InvalidCastException) { }
			}

			// A zero dec, whether the value is zero, tiny, huge or failed to parse, skips this
			// block and takes the double conversions below.
			if (dec != default(decimal))
			{
				d = (double)dec;
				// Clamping is done on the double. Only when it changes the value is dec replaced,
				// so unclamped values keep their exact decimal digits.
				double newd = ValidateRange(d);
				if (newd != d)
					dec = (decimal)newd;

				switch (type)
				{
					// Each integral case compares the double against the type's limits before
					// casting, so values saturate and never overflow, for example 40000 as Short
					// gives 32767. Decimal mode has no case here and returns dec after the switch.
					case NumericDataMode.Double:
						return (double)dec;
					case NumericDataMode.Float:
						return (float)dec;
					case NumericDataMode.Long:
						return d >= 9.223372036854776E+18 ? long.MaxValue
							: d <= -9.223372036854776E+18 ? long.MinValue : (long)dec;
					case NumericDataMode.Ulong:
						return d >= 1.8446744073709552E+19 ? ulong.MaxValue
							: d <= 0d ? 0UL : (ulong)dec;
					case NumericDataMode.Int:
						return d >= 2147483647 ? int.MaxValue
							: d <= -2147483648 ? int.MinValue : (int)dec;
					case NumericDataMode.Uint:
						return d >= 4294967295u ? uint.MaxValue
							: d <= 0 ? 0u : (uint)dec;
					case NumericDataMode.Short:
						return d >= 32767 ? (short)32767
							: d <= -32768 ? (short)-32768 : (short)dec;
					case NumericDataMode.Ushort:
						return d >= 65535 ? (ushort)65535
							: d <= 0 ? (ushort)0 : (ushort)dec;
					case NumericDataMode.Sbyte:
						return d >= 127 ? (sbyte)127
							: d <= -128 ? (sbyte)-128 : (sbyte)dec;
					case NumericDataMode.Byte:
						return d >= 255 ? (byte)255
							: d <= 0 ? (byte)0 : (byte)dec;
					case NumericDataMode.Text:
						// Text mode returns the formatted display string of the clamped decimal.
						return GetTxt(dec);
				}
				return dec;
			}
			// floating values have rounding errors due to
			// inexact notation. for example if the c# compares .14 with 
			// .14f it will return false. In fact .14f == .13999999999999998 
			// but when it is printed or converted to decimal it will return .14.
            // But beware not every number has this kind of rounding errors.
			switch (type)
			{
				case NumericDataMode.Decimal:
					// Decimal mode saturates to decimal.MaxValue or decimal.MinValue, built from
					// all-ones bits with scale 0. Float saturates at float's limits. Double and
					// any unlisted mode fall through to return d unchanged.
					return d >= 7.922816251426434E+28 ? new decimal(-1, -1, -1, false, 0)
						: d <= -7.922816251426434E+28 ? new decimal(-1, -1, -1, true, 0)
						: (decimal)d;
				case NumericDataMode.Float:
					return d >= 3.4028234663852886E+38 ? float.MaxValue
						: d <= -3.4028234663852886E+38 ? float.MinValue : (float)d;
				case NumericDataMode.Long:
					return d >= 9.223372036854776E+18 ? long.MaxValue
						: d <= -9.223372036854776E+18 ? long.MinValue : (long)d;
				case NumericDataMode.Ulong:
					return d >= 1.8446744073709552E+19 ? ulong.MaxValue
						: d <= 0d ? 0UL : (ulong)d;
				case NumericDataMode.Int:
					return d >= 2147483647 ? int.MaxValue
						: d <= -2147483648 ? int.MinValue : (int)d;
				case NumericDataMode.Uint:
					return d >= 4294967295u ? uint.MaxValue
						: d <= 0 ? 0u : (uint)d;
				case NumericDataMode.Short:
					return d >= 32767 ? (short)32767
						: d <= -32768 ? (short)-32768 : (short)d;
				case NumericDataMode.Ushort:
					return d >= 65535 ? (ushort)65535
						: d <= 0 ? (ushort)0 : (ushort)d;
				case NumericDataMode.Sbyte:
					return d >= 127 ? (sbyte)127
						: d <= -128 ? (sbyte)-128 : (sbyte)d;
				case NumericDataMode.Byte:
					return d >= 255 ? (byte)255
						: d <= 0 ? (byte)0 : (byte)d;
				case NumericDataMode.Text:
					// Text mode formats the double for display through GetTxt.
					return GetTxt(d);
				default: break;
			}
			return d;
		}

        /// <summary>
        /// When overridden can set/parse the text in the edit control associated to it.
        /// </summary>
        /// <param name="value">Text from asp code</param>
        /// <returns>Parsed text which will be shown on the client.</returns>
        /// <remarks>
        /// <p class="body">The function will return the value of the argument parameter after it is checked against a given NumberFormat.</p>
        /// </remarks>
        protected virtual string SetTxt(string value)
        {
            // Null, empty, or text equal to NullText means no value. Uppercasing lets a lowercase
            // exponent "e" match the 'E' tests below.
            if (value == null || value.Length == 0 || value.Equals(NullText))
                return string.Empty;
            value = value.ToUpper(CultureInfo.InvariantCulture);

            char c;
            // Both characters come from the invariant culture. The decimal point accepted is
            // therefore '.', except in the Text-mode case below, and culture group separators are
            // simply skipped by the copy loop as non-digits.
            char dot = GetDot();
            char minus = GetMinus();
            char dot1 = dot;

            int i;
            NumberFormatInfo format = this.NumberFormat;
            
            // Remove any format specific characters
            if (this.editType == (int)EditType.CurrencyEdit)
            {
                string currSym = format.CurrencySymbol;
                int currSymLen = currSym == null ? 0 : currSym.Length;

                if (currSymLen > 0)
                {
                    i = value.IndexOf(currSym);
                    if (i >= 0)
                        value = value.Remove(i, currSymLen);
                }
            }
            else if (this.editType == (int)EditType.PercentEdit)
            {
                string percentSymbol = format.PercentSymbol;
                int percentSymLen = percentSymbol == null ? 0 : percentSymbol.Length;

                if (percentSymLen > 0)
                {
                    i = value.IndexOf(percentSymbol);
                    if (i >= 0)
                        value = value.Remove(i, percentSymLen);
                }
            }

            // In Text mode a culture decimal separator longer than one character lets its first
            // character act as the decimal point. A single-character separator leaves dot1 equal
            // to the invariant dot.
            if (this.DataMode == NumericDataMode.Text)
            {
                string decimalSeparator = format.NumberDecimalSeparator;

                if (this.editType > 4)
                {
                    decimalSeparator = this.editType == (int)EditType.CurrencyEdit ?
                                        format.CurrencyDecimalSeparator:
                                        format.PercentDecimalSeparator;
                }

                if (decimalSeparator != null &&
                    decimalSeparator.Length > 1)
                    dot1 = decimalSeparator[0];

            }
            // An exponent counts only if 'E' is not the first or last character, follows a digit
            // or decimal point, and is followed by a digit, '+' or minus. Anything from the first
            // non-digit after that is cut off, so "1.5E+3X" becomes "1.5E+3".
            int exp = value.IndexOf('E');
            bool hasvalidexp = exp > 0 && exp + 1 < value.Length;
            if (hasvalidexp)
            {
                // validate exponential factor 
                i = exp;
                c = value[i - 1];
                hasvalidexp = c >= '0' && c <= '9' || c == dot || c == dot1;
                if (hasvalidexp)
                {
                    c = value[++i];
                    hasvalidexp = c >= '0' && c <= '9' || c == '+' || c == minus;
                    while (hasvalidexp && ++i < value.Length)
                    {
                        c = value[i];
                        if (c < '0' || c > '9')
                            value = value.Substring(0, i);
                    }
                }
            }

            // Matching parentheses mark the value negative. Otherwise the first minus does, unless
            // it directly follows a valid 'E', so "-1E-5" is negative while "1E-5" is not.
            bool negative = value.IndexOf('(') >= 0 && value.IndexOf(')') >= 0;
            if (!negative)
            {
                i = value.IndexOf(minus);
                if (i-- >= 0 && (!hasvalidexp || i < 0 || value[i] != 'E'))
                {
                    negative = true;
                }
            }
            // Copies the first decimal point, every digit, the 'E' and its sign, and drops
            // everything else, so "1.2.3" becomes "1.23" and "(1,234.50)" becomes "-1234.50" once
            // the minus is prefixed below.
            StringBuilder sb = new StringBuilder();
            bool gotdot = false;
            for (i = 0; i < value.Length; i++)
            {
                c = value[i];
                if (!gotdot && c == dot1)
                {
                    sb.Append(c);
                    gotdot = true;
                }
                else
                {
                    if (c >= '0' && c <= '9')
                    {
                        sb.Append(c);
                    }
                    else if (hasvalidexp)
                    {
                        if (i == exp || i == exp + 1 && (c == minus || c == '+'))
                            sb.Append(c);
                    }
                }
            }
            if (negative)
                sb.Insert(0, minus);
            return sb.ToString();
        }

        private string GetTxt()
        {
            // The flag makes NumberToString ignore its argument and format ValueDouble clamped to
            // the range. It is cleared afterwards, so other callers of GetTxt(object) see their
            // argument formatted as given.
            validateLimits = true;
            string txt = GetTxt(ValueText);
            validateLimits = false;
            return txt;
        }

        /// <summary>
        /// Creates string representation of an object used for initializing <see cref="WebTextEdit.Text"/>
        /// </summary>
        /// <param name="val">Stored value</param>
        /// <returns>Display version of value</returns>
        protected virtual string GetTxt(object val)
        {
            // When NegativeSign is null, the pattern, decimal count and sign fall back to a
            // leading "-" with two decimals. Missing separators and group sizes fall back to ".",
            // "," and groups of three.
            NumberFormatInfo format = this.NumberFormat;
            int type = format.NumberNegativePattern;
            int minPlaces = format.NumberDecimalDigits;
            string neg = format.NegativeSign;
            if (neg == null)
            {
                neg = "-";
                type = 1;
                minPlaces = 2;
            }
            string dot = format.NumberDecimalSeparator;
            if (dot == null)
                dot = ".";
            string sep = format.NumberGroupSeparator;
            if (sep == null)
                sep = ",";
            int[] groups = format.NumberGroupSizes;
            if (groups == null || groups.Length == 0)
                groups = new int[] { 3 };
            // Returns the digits with the culture decimal separator, or null for no value, in
            // which case NullText is shown. As a side effect it sets endOfInteger, which must be
            // read only after this call.
            StringBuilder intermediate = NumberToString(val, minPlaces, dot);
            if (intermediate == null)
                return NullText;
            int end = endOfInteger;
            // The sign is removed before grouping and end is reduced, so end counts only integer
            // digits. The sign is put back later according to the negative pattern.
            bool negative = intermediate.Length > 0 &&
                ((intermediate[0] == this.GetMinus()) || intermediate[0] == '-');
            if (negative)
            {
                intermediate.Remove(0, 1);
                end--;
            }
            // Walks left from the end of the integer part, inserting a separator each time count
            // reaches zero. With groups {3}, "1234567" becomes "1,234,567". With {3,2}, "1234567"
            // becomes "12,34,567". A later size of zero or less leaves the current size in use.
            int grp = groups[0];
            int g = 0;
            int count = grp;
            if (grp > 0)
            {
                while (--end > 0)
                {
                    if (--count == 0)
                    {
                        intermediate.Insert(end, sep);
                        if (++g < groups.Length)
                        {
                            if (groups[g] > 0)
                                grp = groups[g];
                            else
                                g = 1000;
                        }
                        count = grp;
                        if (count < 1)
                            break;
                    }
                }
            }
            // Negative patterns follow NumberFormatInfo.NumberNegativePattern: 0 wraps the value
            // in parentheses, 2 puts the sign and a space in front, 3 puts the sign after, 4 puts
            // a space and the sign after, and any other value puts the sign directly in front.
            if (negative)
                switch (type)
                {
                    case 0: // (n)	
                        intermediate.Append(')').Insert(0, '(');
                        break;
                    case 2: // - n	
                        intermediate.Insert(0, ' ').Insert(0, format.NegativeSign);
                        break;
                    case 3:// n-	
                        intermediate.Append(format.NegativeSign);
                        break;
                    case 4:// n -	
                        intermediate.Append(' ').Append(format.NegativeSign);
                        break;
                    default: // -n
                        intermediate.Insert(0, format.NegativeSign);
                        break;
                }
            return intermediate.ToString();
        }

        /// <summary>
        /// Creates string representation of an object on the given number of decimals
        /// </summary>
        /// <param name="val">Object value (double, decimal, string etc.)</param>
        /// <param name="decPlaces">Precision from host or client</param>
        /// <param name="dot">Cultural dependent dot</param>
        /// <returns>Parsed and validated string representation of the value provided</returns>
        internal StringBuilder NumberToString(object val, int decPlaces, string dot)
        {
            // Only set by GetTxt(). In that case val is replaced by ValueDouble clamped to the
            // range, with NaN turned into zero when the control is not nullable.
            if (validateLimits)
            {
                double v = ValueDouble;
                if (double.IsNaN(v) && !this.Nullable)
                    v = 0;
                if (!double.IsNaN(v))
                    v = ValidateRange(v);
                val = v;
            }
            StringBuilder sb = this.NumberToStringNoLimit(val, decPlaces, dot);
            if (sb != null)
                return sb;
            // No value. A nullable control returns null so the caller shows NullText, otherwise a
            // formatted zero is returned.
            return this.Nullable ? null : NumberToStringNoLimit(0.0, decPlaces, dot);
        }

        private StringBuilder NumberToStringNoLimit(object val, int decPlaces, string dot)
        {
            // Turns a value into invariant digits with the given decimal separator, expanding
            // exponent notation, and records the integer length (including any leading minus) in
            // endOfInteger for GetTxt. Returns null for no value.
            NumericDataMode mode = DataMode;
            if (val == null)
                return null;
            // Strings are parsed first. In Text mode they are also normalized by SetTxt and parsed
            // as Double so that numeric formatting applies.
            if (val is string)
            {
                if (((string)val).Length == 0) return null;
                if (DataMode == NumericDataMode.Text)
                    val = SetTxt((string)val);
                // use a local variable so we don't impact the original mode
                NumericDataMode mode1 = mode == NumericDataMode.Text ? NumericDataMode.Double : mode;
                val = GetFromCleanText((string)val, mode1);
            }
            // Null or NaN after parsing means no value.
            if (val is double && double.IsNaN((double)val) || val is float && float.IsNaN((float)val) || val == null)
                return null;
            // A positive MinDecimalPlaces above the format's count raises the number of decimals
            // kept.
            int minDec = (int)(this.MinDecimalPlaces);
            if (minDec > decPlaces)
                decPlaces = minDec;
            // Text mode has no formatting branch of its own, so it formats as Double or Float
            // depending on the parsed box.
            if (mode == NumericDataMode.Text)
                mode = val is double ? NumericDataMode.Double : NumericDataMode.Float;
            string v = string.Empty;
            int x = 0;
            // Equals succeeds only for a boxed zero of exactly that type, so zero int, long, short
            // and sbyte values become "0" directly. Other zeros go through the switch.
            if (x.Equals(val))
            {
                v = "0";
            }
            else
            {
                long l = 0;
                if (l.Equals(val))
                {
                    v = "0";
                }
                else
                {
                    short s = 0;
                    if (s.Equals(val))
                    {
                        v = "0";
                    }
                    else
                    {
                        sbyte sbt = 0;
                        if (sbt.Equals(val))
                        {
                            v = "0";
                        }
                        else
                        {
                            try
                            {
                                // Integral modes unbox exactly. A box of another type, such as a
                                // double supplied by the validateLimits path, throws
                                // InvalidCastException, leaves v null and is formatted by the
                                // ToString fallback below.
                                switch (mode)
                                {
                                    case NumericDataMode.Long:
                                        v = ((long)val).ToString(CultureInfo.InvariantCulture);
                                        break;
                                    case NumericDataMode.Ulong:
                                        v = ((ulong)val).ToString(CultureInfo.InvariantCulture);
                                        break;
                                    case NumericDataMode.Int:
                                        v = ((int)val).ToString(CultureInfo.InvariantCulture);
                                        break;
                                    case NumericDataMode.Uint:
                                        v = ((uint)val).ToString(CultureInfo.InvariantCulture);
                                        break;
                                    case NumericDataMode.Short:
                                        v = ((short)val).ToString(CultureInfo.InvariantCulture);
                                        break;
                                    case NumericDataMode.Ushort:
                                        v = ((ushort)val).ToString(CultureInfo.InvariantCulture);
                                        break;
                                    case NumericDataMode.Sbyte:
                                        v = ((sbyte)val).ToString(CultureInfo.InvariantCulture);
                                        break;
                                    case NumericDataMode.Byte:
                                        v = ((byte)val).ToString(CultureInfo.InvariantCulture);
                                        break;
                                    default:
                                        decimal dec = default(decimal);
                                        double dbl = double.NaN;
                                        bool dblop = false;
                                        // Doubles and floats are rounded to decPlaces and written
                                        // through decimal so that no exponent appears. Values at
                                        // or beyond the decimal range, or with a magnitude below
                                        // 0.001, keep the double's own text, such as "1E-05",
                                        // which the exponent expansion below rewrites.
                                        if (dblop = val is float)
                                        {
                                            dbl = (float)val;
                                        }
                                        else if (dblop = val is double)
                                        {
                                            dbl = (double)val;
                                        }
                                        else
                                            try
                                            {
                                                // Values that are neither float nor double must be
                                                // boxed decimals. Any other box throws, sets v to
                                                // null and leaves the switch for the ToString
                                                // fallback. Rounding with more than 28 places, or 15
                                                // for Math.Round, throws an
                                                // ArgumentException-derived error that is caught the
                                                // same way.
                                                dec = decimal.Round((decimal)val, decPlaces);
                                            }
                                            catch (InvalidCastException)
                                            {
                                                v = null;
                                                break;
                                            }
                                        if (dblop)
                                        {
                                            if (double.IsNaN(dbl))
                                                break;
                                            dbl = Math.Round(dbl, decPlaces);
                                            if (dbl >= 7.922816251426434E+28 || dbl <= -7.922816251426434E+28 ||
                                                dbl > -0.001 && dbl < 0.001)
                                            {
                                                v = dbl.ToString(CultureInfo.InvariantCulture);
                                                break;
                                            }
                                            dec = (decimal)dbl;
                                        }
                                        v = dec.ToString(CultureInfo.InvariantCulture);
                                        break;
                                }
                            }
                            catch (ArgumentException)
                            {
                                v = null;
                            }
                            catch (FormatException)
                            {
                                v = null;
                            }
                            catch (InvalidCastException)
                            {
                                v = null;
                            }
                        }
                    }
                }
            }
            // Fallback for values no branch could format. Their culture text has the given
            // separator replaced by the invariant dot so that later steps can find it with GetDot.
            if (v == null)
            {

                try
                {
                    v = val.ToString();
                }
                catch (ArgumentException)
                {
                    return null;
                }
                catch (FormatException)
                {
                    return null;
                }
                if (v == null || v.Length == 0)
                    return null;
                v = v.Replace(dot, GetDot().ToString(CultureInfo.InvariantCulture));
            }
            // When an exponent is present, a leading sign is removed so positions count from the
            // first digit. The sign is restored at the end.
            v = v.ToUpper(CultureInfo.InvariantCulture);
            int exp = v.IndexOf('E');
            bool negative = false;
            if (exp > 0)
            {
                negative = v[0] == '-';
                if (v[0] == '+' || negative)
                {
                    v = v.Substring(1);
                    exp--;
                }
            }
            int dotpos = v.IndexOf(GetDot());
            StringBuilder sb = new StringBuilder(v);
            int len = sb.Length;
            if (exp > 0)
            {

                // A positive exponent above 1 removes the point and the exponent part, then pads
                // with zeros or truncates. For example "1.5E+20" becomes "15" followed by 19
                // zeros, and dotpos is set to -1 because no fraction remains.
                int expFactor = Convert.ToInt32(v.Substring(exp + 1), CultureInfo.InvariantCulture);
                if (expFactor > 1)
                {
                    if (dotpos >= 0)
                    {
                        sb.Remove(dotpos, 1);
                        exp--;
                        len--;
                    }
                    else
                        dotpos = exp;
                    sb.Length = exp;
                    if (dotpos + expFactor < exp)
                    {
                        sb.Length = (dotpos + expFactor);
                    }
                    else
                    {
                        while ((dotpos + expFactor) > exp++)
                            sb.Append('0');
                    }
                    dotpos = -1;
                }
                else
                {
                    // A negative exponent moves the point left one place per step. For example
                    // "1.5E-05" becomes "1.5", then "0.15", then "0.015", and so on to "0.000015"
                    // after five steps, leaving the point at index 1.
                    if (expFactor < 0)
                    {
                        sb.Length = exp;
                        if (dotpos == 0)
                        {
                            sb.Insert(0, '0');
                        }
                        else if (dotpos < 0)
                        {
                            dotpos = sb.Length;
                            sb.Append(GetDot());
                        }
                        while (expFactor++ < 0)
                        {
                            dotpos--;
                            if (dotpos > 0)
                            {
                                sb.Remove(dotpos + 1, 1).Insert(dotpos, GetDot());
                            }
                            else
                            {
                                if (dotpos == 0 && sb[0] != '0')
                                {
                                    sb.Remove(1, 1).Insert(0, GetDot()).Insert(0, '0');
                                }
                                else
                                    sb.Insert(2, '0');
                            }
                        }
                        dotpos = 1;
                    }
                }
            }
            len = sb.Length;
            // Modes whose enum value is above Float, or a decPlaces below 1, drop the whole
            // fraction. Otherwise digits past decPlaces are cut without rounding, so "1234.5678"
            // with 2 places becomes "1234.56". The invariant point is then replaced by the culture
            // separator.
            if (dotpos >= 0)
            {
                if ((int)mode > (int)NumericDataMode.Float || decPlaces < 1)
                {
                    sb.Length = dotpos;
                }
                else
                {
                    if (len > dotpos + decPlaces)
                    {
                        sb.Length = dotpos + decPlaces + 1;
                    }
                }
                if (dotpos < sb.Length)
                    sb.Remove(dotpos, 1).Insert(dotpos, dot);
                len = dotpos;
            }
            // Pads the fraction with zeros up to minDec, adding the separator when none is left.
            // With minDec 2, "12.5" becomes "12.50" and "12" becomes "12" plus the separator and
            // "00".
            if (minDec != 0)
            {
                if (minDec < 0)
                    minDec = decPlaces;
                if (dotpos < 0 && minDec > 0 || sb.Length == dotpos)
                {
                    sb.Append(dot);
                    while (minDec-- > 0)
                        sb.Append('0');
                }
                else
                {
                    while (sb.Length < dotpos + minDec + 1)
                        sb.Append('0');
                }
            }
            // Restores the sign removed for exponent text. len grows with it, because GetTxt
            // subtracts one for a leading minus.
            if (negative)
            {
                sb.Insert(0, '-');
                len++;
            }
            endOfInteger = len;
            return sb;
        }
        internal char GetDot()
        {
            // Cached after the first call, where a zero character means not yet computed. Both
            // characters come from the invariant culture, so they are '.' and '-'.
            if (dotChar != 0)
                return dotChar;
            string s = (2.5).ToString(CultureInfo.InvariantCulture);
            char c;
            if (s.Length > 2 && ((c = s[1]) < '0' || c > '9'))
                return dotChar = c;
            return dotChar = '.';

        }
        internal char GetMinus()
        {
            if (minusChar != 0)
                return minusChar;
            string s = (-2).ToString(CultureInfo.InvariantCulture);
            char c;
            if (s.Length > 1 && ((c = s[0]) < '0' || c > '9'))
                return minusChar = c;
            return minusChar = '-';
        }

        /// <summary>
        /// Zero means not yet computed by GetDot or GetMinus.
        /// </summary>
        private char dotChar, minusChar;

        /// <summary>
        /// endOfInteger carries the integer length from NumberToStringNoLimit to GetTxt.
        /// validateLimits is set only while GetTxt() runs.
        /// </summary>
        internal int endOfInteger;
        internal bool validateLimits;
        /// <summary>
        /// Retrieves the value as a text instead of a string with element to less confussion.
        /// </summary>
        /// <returns>The value as string (like ValueText). </returns>
        /// <seealso cref="WebTextEdit.GetClientText">for more information see WebTextEdit.GetClientText</seealso>
        private string GetString()
        {
            // Returns the same formatted, range-clamped text as GetClientText.
            return GetClientText();
        }
        /// <summary>
        /// Generated client side code including all other properties.
        /// </summary>
        /// <param name="str"></param>
        public override void RenderProps(StringBuilder str)
        {
            // Writes the client initialization arguments in a fixed order. Each argument is
            // separated by a comma, and string arguments are quoted. The client relies on this
            // order, so new fields must be added consistently on both sides.
            NumberFormatInfo format = this.NumberFormat;
            // Decimal separators of the thread culture, used as the second separator sent to the
            // client, falling back to the control's own format.
            NumberFormatInfo defaultFormatSettings = System.Threading.Thread.CurrentThread==null || System.Threading.Thread.CurrentThread.CurrentCulture==null ? format : System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat;
            if(defaultFormatSettings==null)
                defaultFormatSettings = format;

            string ps = "n";
            string ns = "-n";
            string decSep = null;
            string decSep1 = null;
            string grpSep = null;
            string symbol = string.Empty;
            int[] groups = null;
            int minDecPlaces = 2;
            string sign = format.NegativeSign;
            switch (editType)
            {
                // Patterns use 'n' for the number and '$' as the placeholder for the currency
                // symbol, following the CurrencyPositivePattern and CurrencyNegativePattern
                // numbering. Unknown values keep the defaults "n" and "-n".
                case (int)EditType.CurrencyEdit:
                    {
                        decSep = format.CurrencyDecimalSeparator;
                        decSep1 = defaultFormatSettings.CurrencyDecimalSeparator;
                        switch (format.CurrencyPositivePattern)
                        {
                            case 0:
                                ps = "$n";
                                break;
                            case 1:
                                ps = "n$";
                                break;
                            case 2:
                                ps = "$ n";
                                break;
                            case 3:
                                ps = "n $";
                                break;						
                        }
                        switch (format.CurrencyNegativePattern)
                        {
                            case 0:
                                ns = "($n)";
                                break;
                            case 1:
                                ns = "-$n";
                                break;
                            case 2:
                                ns = "$-n";
                                break;
                            case 3:
                                ns = "$n-";
                                break;
                            case 4:
                                ns = "(n$)";
                                break;
                            case 5:
                                ns = "-n$";
                                break;
                            case 6:
                                ns = "n-$";
                                break;
                            case 7:
                                ns = "n$-";
                                break;
                            case 8:
                                ns = "-n $";
                                break;
                            case 9:
                                ns = "-$ n";
                                break;
                            case 10:
                                ns = "n $-";
                                break;
                            case 11:
                                ns = "$ n-";
                                break;
                            case 12:
                                ns = "$ -n";
                                break;
                            case 13:
                                ns = "n- $";
                                break;
                            case 14:
                                ns = "($ n)";
                                break;
                            case 15:
                                ns = "(n $)";
                                break;
                        }
                        minDecPlaces = format.CurrencyDecimalDigits;
                        grpSep = format.CurrencyGroupSeparator;
                        groups = format.CurrencyGroupSizes;
                        if ((symbol = format.CurrencySymbol) == null)
                            symbol = "$";
                    }
                    break;
                // Percent patterns use the same '$' placeholder for the percent symbol. Values
                // other than 1 and 2 map to the pattern with a space before the symbol.
                case (int)EditType.PercentEdit:
                    {
                        switch (format.PercentPositivePattern)
                        {
                            default:
                                ps = "n $";
                                break;
                            case 1:
                                ps = "n$";
                                break;
                            case 2:
                                ps = "$n";
                                break;
                        }
                        switch (format.PercentNegativePattern)
                        {
                            default:
                                ns = "-n $";
                                break;
                            case 1:
                                ns = "-n$";
                                break;
                            case 2:
                                ns = "-$n";
                                break;
                        }
                        minDecPlaces = format.PercentDecimalDigits;
                        decSep = format.PercentDecimalSeparator;
                        decSep1 = defaultFormatSettings.PercentDecimalSeparator;
                        grpSep = format.PercentGroupSeparator;
                        groups = format.PercentGroupSizes;
                        if ((symbol = format.PercentSymbol) == null)
                            symbol = "%";

                    }
                    break;
                default:
                    {
                        // Plain numbers have no symbol. Only NumberNegativePattern values 0, 2, 3
                        // and 4 change the negative pattern, and it changes only when the decimal
                        // separator is present.
                        decSep = format.NumberDecimalSeparator;
                        decSep1 = defaultFormatSettings.NumberDecimalSeparator;
                        if (decSep != null)
                        {
                            switch (format.NumberNegativePattern)
                            {
                                case 0:
                                    ns = "(n)";
                                    break;
                                case 2:
                                    ns = "- n";
                                    break;
                                case 3:
                                    ns = "n-";
                                    break;
                                case 4:
                                    ns = "n -";
                                    break;
                            }
                        }
                        minDecPlaces = format.NumberDecimalDigits;
                        grpSep = format.NumberGroupSeparator;
                        groups = format.NumberGroupSizes;
                    }
                    break;
            }
            // A missing decimal separator falls back to "." and two decimals. A missing
            // thread-culture separator copies the control's own.
            if (decSep == null || decSep.Length == 0)
            {
                decSep = ".";
                minDecPlaces = 2;
            }
            if (decSep1 == null || decSep1.Length == 0)
            {
                decSep1 = decSep;
            }
            // The minus in the negative pattern is replaced by the culture's negative sign, so
            // "-n" becomes, for example, "−n" for a culture that uses a different minus character.
            if (sign == null)
                sign = "-";
            else if (ns.IndexOf('-') >= 0)
                ns = ns.Replace("-", sign);
            if (grpSep == null)
                grpSep = ",";
            if (groups == null || groups.Length == 0)
                groups = new int[] { 3 };

            NumericDataMode display = DataMode;
            // Modes whose enum value is above Float display no decimals by default.
            if ((int)display > (int)NumericDataMode.Float) minDecPlaces = 0;

			// Order of arguments: display text, then both decimal separators joined in one string,
			// group separator, negative sign, symbol, NullText, positive pattern, negative
			// pattern, and the DataMode number.
			str.Append('"').Append(WebTextEdit.ToClientString(GetString())).Append("\",\"");
			str.Append(WebTextEdit.ToClientString(decSep)).Append(WebTextEdit.ToClientString(decSep1)).Append("\",\"");
			str.Append(WebTextEdit.ToClientString(grpSep)).Append("\",\"");
			str.Append(WebTextEdit.ToClientString(sign)).Append("\",\"");
			str.Append(WebTextEdit.ToClientString(symbol)).Append("\",\"");
			str.Append(WebTextEdit.ToClientString(NullText)).Append("\",\"");
			str.Append(ps).Append("\",\"");
			str.Append(ns).Append("\",");
            str.Append((int)display).Append(',');

            // The first number is the larger of the format's decimals and MinDecimalPlaces. The
            // second is MinDecimalPlaces itself, or that larger count when MinDecimalPlaces is
            // negative.
            int minDecs = (int)this.MinDecimalPlaces;
            if (minDecs > minDecPlaces)
                minDecPlaces = minDecs;
            str.Append(minDecPlaces).Append(',');
			str.Append((minDecs>=0 ? minDecs : minDecPlaces)).Append(',');

			// A NaN MinValue becomes the lower limit of the DataMode type, with unsigned types
			// starting at 0. Double mode has no case here and stays NaN.
			double min;
			min = MinValue;
			if (double.IsNaN(min))
			{
				switch (display)
				{
					case NumericDataMode.Float:
						min = float.MinValue;
						break;
					case NumericDataMode.Decimal:
						min = (double)decimal.MinValue;
						break;
					case NumericDataMode.Long:
						min = long.MinValue;
						break;
					case NumericDataMode.Int:
						min = int.MinValue;
						break;
					case NumericDataMode.Short:
						min = short.MinValue;
						break;
					case NumericDataMode.Sbyte:
						min = sbyte.MinValue;
						break;

					case NumericDataMode.Uint:
					case NumericDataMode.Ulong:
					case NumericDataMode.Ushort:
					case NumericDataMode.Byte:
						min = 0;
						break;
				}
			}

			// MaxLength, capped at 17, also bounds the range. The lower bound has one digit fewer
			// than MaxLength, so with MaxLength 4 the minimum is -999 and the maximum computed
			// below is 9999.
			int maxlen = MaxLength;
			if (maxlen > 17) maxlen = 17;
			long mmin = 0;
			if (maxlen > 0)
			{
				if (maxlen > 1)
					mmin = 9;

				for (int i = 2; i < maxlen; i++)
					mmin = mmin * 10 + 9;
				if (double.IsNaN(min) || (min < -mmin))
					min = -mmin;
			}

			// Each bound is written as "1," followed by the value, or as "0" when there is no
			// bound.
			if (!double.IsNaN(min))
				str.Append("1,").Append(min.ToString(CultureInfo.InvariantCulture));
			else
				str.Append('0');
			str.Append(',');

			double max = MaxValue;
			if (double.IsNaN(max))
			{
				switch (display)
				{
					case NumericDataMode.Float:
						max = float.MaxValue;
						break;
					case NumericDataMode.Decimal:
						max = (double)decimal.MaxValue;
						break;
					case NumericDataMode.Long:
						max = long.MaxValue;
						break;
					case NumericDataMode.Ulong:
						max = ulong.MaxValue;
						break;
					case NumericDataMode.Int:
						max = int.MaxValue;
						break;
					case NumericDataMode.Uint:
						max = uint.MaxValue;
						break;
					case NumericDataMode.Short:
						max = short.MaxValue;
						break;
					case NumericDataMode.Ushort:
						max = ushort.MaxValue;
						break;
					case NumericDataMode.Sbyte:
						max = sbyte.MaxValue;
						break;
					case NumericDataMode.Byte:
						max = byte.MaxValue;
						break;
				}
			}
			// The upper bound has MaxLength nines, so MaxLength 1 gives 9 and MaxLength 4 gives
			// 9999. It replaces a NaN or larger MaxValue.
			if (maxlen > 0)
			{
				if (maxlen == 1)
					mmin = 9;
				else
					mmin = mmin * 10 + 9;
				if (double.IsNaN(max) || (max > mmin))
					max = mmin;
			}

			if (!double.IsNaN(max))
				str.Append("1,").Append(max.ToString(CultureInfo.InvariantCulture));
			else
				str.Append('0');
			str.Append(',');

			// Two quoted colors follow the bounds: the negative color and the normal fore color,
			// both empty when no negative color is set.
			Color foreColor = NegativeForeColor;
			if (foreColor.IsEmpty)
				str.Append("\"\",\"\",");
			else
			{
				str.Append('"').Append(ColorTranslator.ToHtml(NegativeForeColor)).Append("\",\"");
				if (!ForeColor.IsEmpty)
					str.Append(ColorTranslator.ToHtml(ForeColor));
				str.Append("\",");
			}
			// Group sizes come last. The list stops at the first size after the first that is zero
			// or less.
			str.Append(groups[0]);
			for (int i = 1; i < groups.Length; i++)
			{
				if (groups[i] < 1)
					return;
				str.Append(',').Append(groups[i]);
			}
        }

#region UpdateDesigner (void)
        /// <summary>
        /// Update Designer with properties that can change.
        /// </summary>
        protected override void UpdateDesigner0()
        {
            // Adds a ValueText notification to the base designer update, so changes that affect
            // formatting refresh the stored text shown in the designer.
            UpdateDesigner("ValueText");
            base.UpdateDesigner0();
        }
#endregion //UpdateDesigner (void)

#region SetPostValue (string)
        /// <summary>
        /// Set WebNumericEdit client state to the value retrieved from the posted forms.
        /// </summary>
        /// <param name="value">Posted value</param>
        /// <param name="old">If the control has focus the value may be destroyed because it may be reset when gets focus</param>
        protected override void SetPostValue(string value, bool old)
        {
            // When old is true the posted value is ignored and ValueText keeps its current value.
            if (old)
                return;
            string[] tokens = null;
            // The posted string can hold several fields separated by the 0x1E character. The first
            // field is always taken as the new ValueText.
            if (value.IndexOf('\x1e') >= 0)
            {
                tokens = value.Split('\x1e');
                value = tokens[0];
            }

            this.ValueText = value;
            if (tokens == null || tokens.Length < 3)
                return;
            // With at least three fields, the second is the rejected text and the third the
            // numeric InvalidValueType. Text that is not a number leaves the type as Invalid.
            InvalidValueType invalidType = InvalidValueType.Invalid;
            try
            {
                invalidType = (InvalidValueType)Convert.ToInt32(tokens[2], CultureInfo.InvariantCulture);
            }
            catch (ArgumentException)
            {
            }
            catch (FormatException)
            {
            }
            // Built after ValueText is stored, so the event data carries the value the control now
            // holds. OnInvalidValue raises the event later from this field.
            this.invalidValue = new InvalidNumberEventArgs(tokens[1], invalidType, ValueDouble);
        }
#endregion //SetPostValue (void)

#region CanEditType
        /// <summary>
        /// Determines if the Value property can be initialized with the argument type. The rendering and post back work fine but the editing may not occur as expected.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public override bool CanEditType(Type type)
        {
            // Only string and the built-in numeric primitives are accepted. A null type returns
            // false.
            if (type == null)
                return false;
            return type.Equals(typeof(string)) || type.Equals(typeof(double)) ||
                type.Equals(typeof(float)) || type.Equals(typeof(decimal)) ||
                type.Equals(typeof(long)) || type.Equals(typeof(ulong)) ||
                type.Equals(typeof(int)) || type.Equals(typeof(uint)) ||
                type.Equals(typeof(short)) || type.Equals(typeof(ushort)) ||
                type.Equals(typeof(sbyte)) || type.Equals(typeof(byte));
        }
#endregion //CanEditType

        /// <summary>
        /// Renders values from a DataSource.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override string RenderValue(object value)
        {
            // Strings from a data source are normalized by SetTxt and parsed in DataMode with
            // allowNull false, so they are clamped and saturated before formatting. Values of
            // other types are formatted as given.
            if (value is string)
                value = this.GetFromCleanText(this.SetTxt((string)value),this.DataMode,false);

            return GetTxt(value);
        }

        /// <summary>
        /// Raises the <see cref="InvalidValue"/> event.
        /// </summary>
        protected override void OnInvalidValue()
        {
            // Raises the event only when there are subscribers and the stored event data is of the
            // numeric kind built by SetPostValue.
            if(this.h == null || !(base.invalidValue is InvalidNumberEventArgs))
                return;
			this.h(this, (InvalidNumberEventArgs)this.invalidValue);
        }

        /// <summary>
        /// Occurs when the numeric edit is unable to convert the posted value to a valid instance of <see cref="Value">Value</see>.
        /// </summary>
        [LocalizedDescription("LD_NumericEdit_InvalidValue")][LocalizedCategory("LC_Action")]
		public event InvalidNumberHandler InvalidValue
		{
			// Handlers are combined into the single delegate field h, which OnInvalidValue
			// invokes.
			add
			{
				this.h = (InvalidNumberHandler)Delegate.Combine(this.h, value);
			}
			remove
			{
				this.h = (InvalidNumberHandler)Delegate.Remove(this.h, value);
			}
		}
    }
}
