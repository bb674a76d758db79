/*
 * Supplies a property's caption by looking up its resource key through LocalizedText each time
 * DisplayName is read, so the caption follows the culture set at that moment.
 */
using System.ComponentModel;

internal sealed class LocalizedDisplayNameAttribute : DisplayNameAttribute
{
    private readonly string displayNameKey;

    public LocalizedDisplayNameAttribute(string key)
    {
        displayNameKey = key;
    }

    public override string DisplayName
    {
        get
        {
            return LocalizedText.GetLocalizedString(displayNameKey);
        }
    }
}
