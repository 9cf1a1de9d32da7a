namespace GallusHoldFix
{
    // The settings manager (F1) reads this class by name from a setting's tags: whether the
    // setting is shown at all, and whether it goes under its Advanced settings.
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public bool? IsAdvanced;
    }
}
