/*
 * Builds assembly-qualified names as compile-time constants for attributes that name types by
 * string, such as Editor. Every name shares one version, culture and public key token suffix.
 */
using System;

internal class AssemblyRef
{
	/// <summary>
	/// This can be a const only because the version it reads is itself a constant. Every name below
	/// is therefore fixed at build time, and a version change needs a rebuild of this assembly.
	/// </summary>
	private const  string AssemblyVersionString =			"Version=" + Infragistics.Shared.ThisAssembly.AssemblyVersion + ", Culture=neutral, PublicKeyToken=7dd5c3163f2cd0cb";

	public const	string Design						= "Infragistics.WebUI.Design.v11.1, " + AssemblyVersionString;
	public const	string DesignDLL					= "Infragistics.WebUI.WebDataInput.v11.1.Design, " + AssemblyVersionString;
	/// <summary>
	/// These type names take DesignDLL, not AssemblyVersionString, as their suffix, so they resolve
	/// into that design assembly.
	/// </summary>
	public const	string Designer						= "Infragistics.WebUI.WebDataInput.Design.WebTextEditDesigner, " + DesignDLL;
	public const	string ImageButtonDesigner			= "Infragistics.WebUI.WebDataInput.Design.WebImageButtonDesigner, " + DesignDLL;
    public const  string StyleEditor					= "Infragistics.WebUI.Design.StyleEditor, " + Design;
	public const  string MaskEditor					= "Infragistics.WebUI.WebDataInput.MaskUITypeEditor, " + DesignDLL;
	public const  string DateFormatEditor				= "Infragistics.WebUI.WebDataInput.DateFormatUITypeEditor, " + DesignDLL;

	public const	string BaseResourceName				= "Infragistics.WebUI.WebDataInput.Strings";

}
