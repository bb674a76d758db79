using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[DebuggerNonUserCode]
internal sealed class LocalizedStrings
{
    private static ResourceManager resourceManager;
    private static CultureInfo resourceCulture;

    internal LocalizedStrings()
    {

    }

    internal static ResourceManager GetResourceManager()
    {
        if (object.ReferenceEquals(resourceManager, null))
        {
            var manager = new ResourceManager("EurekaLicenseServer.Properties.Strings", typeof(LocalizedStrings).Assembly);

            resourceManager = manager;
        }

        return resourceManager;
    }

    internal static CultureInfo GetCulture()
    {
        return resourceCulture;
    }

    internal static void SetCulture(CultureInfo cultureInfo)
    {
        resourceCulture = cultureInfo;
    }
}
