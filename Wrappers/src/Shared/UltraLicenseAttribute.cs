/*
 * Declares a class attribute that reports a fixed table of product records through
 * LicensedWithProducts. The static constructor builds the table once, shared by all instances.
 * Each record's code is derived from the major and minor numbers of the shared assembly version,
 * and every record carries that same version pair. The instance constructor only passes the
 * component name to the base class.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.UI;
using System.Web.UI.WebControls;



namespace Infragistics.WebUI.Shared
{
    /// <summary>
    /// Determines the software that the control is licensed with.
    /// <para class="body">
    /// This is an attribute class, which can be added to another class definition
    /// to inform designers, developer tools, and end users, what software package the particular
    /// control or component was designed and licensed to be used with.
    /// </para>
	/// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class UltraLicenseAttribute : UltraLicenseAttributeBase
    {
        /// <summary>
        /// LicensedWithProducts returns this same array reference to every caller and every
        /// attribute instance, without copying it.
        /// </summary>
        static readonly UltraProductInfoBase[] products;

        /// <summary>
        /// Runs once, before the type is first used. An exception here, such as from parsing the
        /// version, makes the type unusable and is raised as a TypeInitializationException.
        /// </summary>
        static UltraLicenseAttribute()
        {
            // The Version constructor throws if the constant is not a version string of two to
            // four numeric parts.
            Version ver = new Version(Infragistics.Shared.ThisAssembly.AssemblyVersion);
            // In an unchecked context the byte cast keeps only the low eight bits, so a major
            // number of 256 would become 0. The same applies to the minor number below.
            byte majorVersion = (byte)ver.Major;
			byte minorVersion = (byte)ver.Minor;
            // The constants -31 + 11 net to -20. For example, Major 11 and Minor 1 give 33 + 1 -
            // 20 = 14.
            int i = majorVersion * 3 + minorVersion - 31 + 11;
            // The "00" format pads to at least two digits, so 5 becomes "05". A value of 100 or
            // more keeps three digits, and a negative value keeps its minus sign.
            string strI = i.ToString("00");
            // m always lags i by 3; in the example above, 14 gives 11 and strM is "11".
            int m = i - 3;
            string strM = m.ToString("00");

            // Every record below is given this same product type.
            ProductType classicType = ProductType.Presentation;

			// The 28 records form five groups by product name. Each group lists one record per
			// runtime folder with a two-digit prefix plus strI, then the same folders again with a
			// different prefix plus strM; in the example, "91" plus "14" gives "9114". The ".NET"
			// group lists only the CLR2x and CLR3x folders, while the others list three. Every
			// Guid is parsed from a constant of a per-runtime licensing class, and a malformed
			// constant would throw here.
			products = new UltraProductInfoBase[]
                {
					//11.1 VERSUS
					new UltraProductInfo("NetAdvantage Ultimate", @"Infragistics\NetAdvantage\CLR2x", "91" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR20.WEBUI_PRODUCT_CLASSIC_ID), true, classicType, majorVersion, minorVersion),
                    new UltraProductInfo("NetAdvantage Ultimate", @"Infragistics\NetAdvantage\CLR3x", "91" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR30.WEBUI_PRODUCT_CLASSIC_ID), true, classicType, majorVersion, minorVersion),
					new UltraProductInfo("NetAdvantage Ultimate", @"Infragistics\NetAdvantage\CLR4x", "91" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR40.WEBUI_PRODUCT_CLASSIC_ID), true, classicType, majorVersion, minorVersion),

					new UltraProductInfo("NetAdvantage Ultimate", @"Infragistics\NetAdvantage\CLR2x", "52" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR20.WEBUI_PRODUCT_CLASSIC_ID), true, classicType, majorVersion, minorVersion),
                    new UltraProductInfo("NetAdvantage Ultimate", @"Infragistics\NetAdvantage\CLR3x", "52" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR30.WEBUI_PRODUCT_CLASSIC_ID), true, classicType, majorVersion, minorVersion),
					new UltraProductInfo("NetAdvantage Ultimate", @"Infragistics\NetAdvantage\CLR4x", "52" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR40.WEBUI_PRODUCT_CLASSIC_ID), true, classicType, majorVersion, minorVersion),

					//11.1 ADV WEB
					new UltraProductInfo("NetAdvantage for ASP.NET", @"Infragistics\NetAdvantage\Net\Self\ASP.NET\CLR2x", "47" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR20.WEBUI_PRODUCT_ID), true, classicType, majorVersion, minorVersion),
                    new UltraProductInfo("NetAdvantage for ASP.NET", @"Infragistics\NetAdvantage\Net\Self\ASP.NET\CLR3x", "47" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR30.WEBUI_PRODUCT_ID), true, classicType, majorVersion, minorVersion),
					new UltraProductInfo("NetAdvantage for ASP.NET", @"Infragistics\NetAdvantage\Net\Self\ASP.NET\CLR4x", "47" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR40.WEBUI_PRODUCT_ID), true, classicType, majorVersion, minorVersion),

					new UltraProductInfo("NetAdvantage for ASP.NET", @"Infragistics\NetAdvantage\Net\Self\ASP.NET\CLR2x", "26" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR20.WEBUI_PRODUCT_ID), true, classicType, majorVersion, minorVersion),
                    new UltraProductInfo("NetAdvantage for ASP.NET", @"Infragistics\NetAdvantage\Net\Self\ASP.NET\CLR3x", "26" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR30.WEBUI_PRODUCT_ID), true, classicType, majorVersion, minorVersion),
					new UltraProductInfo("NetAdvantage for ASP.NET", @"Infragistics\NetAdvantage\Net\Self\ASP.NET\CLR4x", "26" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR40.WEBUI_PRODUCT_ID), true, classicType, majorVersion, minorVersion),

					//11.1 ADV WIN
					new UltraProductInfo("NetAdvantage for .NET", @"Infragistics\NetAdvantage\Net\CLR2x", "92" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR20.DEFAULT_PRODUCT_CLASSIC_ID), true, classicType, majorVersion, minorVersion),
					new UltraProductInfo("NetAdvantage for .NET", @"Infragistics\NetAdvantage\Net\CLR3x", "92" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR30.DEFAULT_PRODUCT_CLASSIC_ID), true, classicType, majorVersion, minorVersion),

					new UltraProductInfo("NetAdvantage for .NET", @"Infragistics\NetAdvantage\Net\CLR2x", "53" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR20.DEFAULT_PRODUCT_CLASSIC_ID), true, classicType, majorVersion, minorVersion),
					new UltraProductInfo("NetAdvantage for .NET", @"Infragistics\NetAdvantage\Net\CLR3x", "53" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR30.DEFAULT_PRODUCT_CLASSIC_ID), true, classicType, majorVersion, minorVersion),										

					//11.1 SELECT
                    new UltraProductInfo("NetAdvantage Select", @"Infragistics\NetAdvantage\Net\Full\CLR2x", "93" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR20.DEFAULT_PRODUCT_CLASSIC_SELECT_ID), true, classicType, majorVersion, minorVersion),
					new UltraProductInfo("NetAdvantage Select", @"Infragistics\NetAdvantage\Net\Full\CLR3x", "93" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR30.DEFAULT_PRODUCT_CLASSIC_SELECT_ID), true, classicType, majorVersion, minorVersion),				
					new UltraProductInfo("NetAdvantage Select", @"Infragistics\NetAdvantage\Net\Full\CLR4x", "93" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR40.DEFAULT_PRODUCT_CLASSIC_SELECT_ID), true, classicType, majorVersion, minorVersion),

					new UltraProductInfo("NetAdvantage Select", @"Infragistics\NetAdvantage\Net\Full\CLR2x", "54" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR20.DEFAULT_PRODUCT_CLASSIC_SELECT_ID), true, classicType, majorVersion, minorVersion),
					new UltraProductInfo("NetAdvantage Select", @"Infragistics\NetAdvantage\Net\Full\CLR3x", "54" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR30.DEFAULT_PRODUCT_CLASSIC_SELECT_ID), true, classicType, majorVersion, minorVersion),		
					new UltraProductInfo("NetAdvantage Select", @"Infragistics\NetAdvantage\Net\Full\CLR4x", "54" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR40.DEFAULT_PRODUCT_CLASSIC_SELECT_ID), true, classicType, majorVersion, minorVersion),

					//11.1 WEB CLIENT
                    new UltraProductInfo("NetAdvantage Web Client", @"Infragistics\NetAdvantage\Net\Full\ASP.NET\CLR2x", "94" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR20.WEBUI_PRODUCT_CLASSIC_SELECT_ID), true, classicType, majorVersion, minorVersion),
                    new UltraProductInfo("NetAdvantage Web Client", @"Infragistics\NetAdvantage\Net\Full\ASP.NET\CLR3x", "94" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR30.WEBUI_PRODUCT_CLASSIC_SELECT_ID), true, classicType, majorVersion, minorVersion),
					new UltraProductInfo("NetAdvantage Web Client", @"Infragistics\NetAdvantage\Net\Full\ASP.NET\CLR4x", "94" + strI, new Guid(Infragistics.Shared.ProductLicensingCLR40.WEBUI_PRODUCT_CLASSIC_SELECT_ID), true, classicType, majorVersion, minorVersion),

					new UltraProductInfo("NetAdvantage Web Client", @"Infragistics\NetAdvantage\Net\Full\ASP.NET\CLR2x", "55" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR20.WEBUI_PRODUCT_CLASSIC_SELECT_ID), true, classicType, majorVersion, minorVersion),
                    new UltraProductInfo("NetAdvantage Web Client", @"Infragistics\NetAdvantage\Net\Full\ASP.NET\CLR3x", "55" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR30.WEBUI_PRODUCT_CLASSIC_SELECT_ID), true, classicType, majorVersion, minorVersion),
					new UltraProductInfo("NetAdvantage Web Client", @"Infragistics\NetAdvantage\Net\Full\ASP.NET\CLR4x", "55" + strM, new Guid(Infragistics.Shared.ProductLicensingCLR40.WEBUI_PRODUCT_CLASSIC_SELECT_ID), true, classicType, majorVersion, minorVersion),
                };
        }

        /// <summary>
        /// Initializes a new instance of UltraLicenseAttribute
        /// </summary>
        /// <param name="componentName">Name of the control (from its class constructor) that has this attribute as part of its class declaration</param>
        internal UltraLicenseAttribute(string componentName)
            : base(componentName)
        {
        }

        /// <summary>
        /// Returns an array containing details of the products that the referenced control is licensed with.
        /// Valid products may be added or removed in future versions.
        /// Clients using this method should anticipate new product IDs with their license checking procedures.
        /// </summary>
        /// <value>Returns an array of Inforgistics.Shared.UltraProductInfo structure containing any relevant details of a product
        /// that its associated control is licensed with.</value>
        public override UltraProductInfoBase[] LicensedWithProducts
        {
            get
            {
                // Returns the shared static array itself.
                return products;
            }
        }

    }
}
