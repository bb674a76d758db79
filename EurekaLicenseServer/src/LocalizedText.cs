/*
 * Looks up UI strings by key from the EurekaLicenseServer.Properties.Strings resources. A static
 * resource manager and culture are used, and both can be replaced at runtime. The one-argument
 * lookup uses the stored culture, so SetUiCulture or SetStringResources changes every later form
 * caption and grid name.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;

public sealed class LocalizedText
{
    public LocalizedText()
    {

    }

    private static ResourceManager resourceManager = new ResourceManager("EurekaLicenseServer.Properties.Strings", Assembly.Load("EurekaLicenseServer"));

    /// <summary>
    /// Captured once when the class is first used; later changes to the thread's UI culture are
    /// ignored unless SetUiCulture is called.
    /// </summary>
    private static CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;

    public static ResourceManager GetStringResources()
    {
        return resourceManager;
    }

    public static void SetStringResources(ResourceManager manager)
    {
        resourceManager = manager;
    }

    public static CultureInfo GetUiCulture()
    {
        return uiCulture;
    }

    public static void SetUiCulture(CultureInfo culture)
    {
        uiCulture = culture;
    }

    public static string GetLocalizedString(string key, CultureInfo culture)
    {
        return GetStringResources().GetString(key, culture);
    }

    public static string GetLocalizedString(string key)
    {
        return GetLocalizedString(key, uiCulture);
    }
}
