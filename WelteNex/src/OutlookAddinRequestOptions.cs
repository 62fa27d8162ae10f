/*
 * Enumerates request kinds; Default, listed first, is the zero value.
 */
namespace WelteNex
{
    public enum OutlookAddinRequestOptions
    {
        Default,
        Sync,
        GoToWebsite,
        OpenStatusTab,
        OpenPreferenceTab,
        ContactUpdated,
        ShutdownApplication
    }
}
