// Stand-in for the licensing classes of Infragistics NetAdvantage ASP.NET (Infragistics.Shared product ids,
// Infragistics.WebUI.Shared UltraLicense*): the provider grants no licence, so LicenseManager.Validate
// on a licensed control throws LicenseException. Written from the callers in this repository.
using System;
using System.ComponentModel;
using System.Linq;

namespace Infragistics.Shared
{
    public static class ThisAssembly
    {
        public const string AssemblyVersion = "11.1.20111.2238";
    }

    // Идентификаторы продуктов по версиям CLR
    public static class ProductLicensingCLR20
    {
        public const string WEBUI_PRODUCT_CLASSIC_ID = "16c26efe-7c42-4ad8-acc8-2c84479d6cf1";
        public const string WEBUI_PRODUCT_ID = "9fb0bb3b-c8da-494a-a059-1d43d4d759d3";
        public const string DEFAULT_PRODUCT_CLASSIC_ID = "ded70a30-8424-42ff-8232-27aae4436074";
        public const string DEFAULT_PRODUCT_CLASSIC_SELECT_ID = "d3d62a13-d5da-406d-91f0-a058012bde18";
        public const string WEBUI_PRODUCT_CLASSIC_SELECT_ID = "9854ab32-ab88-4e02-afab-33cdb35f3162";
    }

    public static class ProductLicensingCLR30
    {
        public const string WEBUI_PRODUCT_CLASSIC_ID = "3869a22a-c627-4b11-9279-d6b7fc29c9e4";
        public const string WEBUI_PRODUCT_ID = "4d625dca-378c-463a-bde7-c05325d8cb3c";
        public const string DEFAULT_PRODUCT_CLASSIC_ID = "5a72415f-2bbd-4621-86f8-71a4bd7affe4";
        public const string DEFAULT_PRODUCT_CLASSIC_SELECT_ID = "925a8493-d7d7-404d-983a-3f3363fa4f64";
        public const string WEBUI_PRODUCT_CLASSIC_SELECT_ID = "cd1aad85-3223-42df-bc78-2feeb0c76314";
    }

    public static class ProductLicensingCLR40
    {
        public const string WEBUI_PRODUCT_CLASSIC_ID = "80e640f0-bf0f-4be8-8f10-2ac5dd13feb9";
        public const string WEBUI_PRODUCT_ID = "486a9b16-52d2-476b-a4bb-72b9949e72ca";
        public const string DEFAULT_PRODUCT_CLASSIC_SELECT_ID = "1f892d70-c674-465f-9e56-b6ab36ac226c";
        public const string WEBUI_PRODUCT_CLASSIC_SELECT_ID = "d44969f5-8ba5-4e05-9aaa-cf32097ac977";
    }
}

namespace Infragistics.WebUI.Shared
{
    public enum ProductType
    {
        Presentation
    }

    public abstract class UltraProductInfoBase
    {
        protected UltraProductInfoBase(string productName)
        {
            ProductName = productName;
        }

        public string ProductName { get; }
    }

    public class UltraProductInfo : UltraProductInfoBase
    {
        public UltraProductInfo(string productName, string registryPath, string keyPrefix, Guid productId, bool isClassic, ProductType type, byte majorVersion, byte minorVersion)
            : base(productName)
        {
        }
    }

    // Какой компонент и с какими продуктами лицензируется
    public abstract class UltraLicenseAttributeBase : Attribute
    {
        protected UltraLicenseAttributeBase(string componentName)
        {
            ComponentName = componentName;
        }

        public string ComponentName { get; }

        public abstract UltraProductInfoBase[] LicensedWithProducts { get; }
    }

    public abstract class UltraLicense : License
    {
    }

    public interface IUltraLicensedComponent
    {
        UltraLicense License { get; }
    }

    // Ключей нет: лицензия не выдаётся никогда
    public class UltraLicenseProvider : LicenseProvider
    {
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            if (!allowExceptions)
                return null;
            UltraLicenseAttributeBase a = (UltraLicenseAttributeBase)Attribute.GetCustomAttribute(type, typeof(UltraLicenseAttributeBase));
            string products = a == null ? "" : string.Join(", ", Array.ConvertAll(a.LicensedWithProducts, p => p.ProductName).Distinct());
            throw new LicenseException(type, instance, (a == null ? type.FullName : a.ComponentName) + ": no licence installed for " + products + ".");
        }
    }
}
