namespace WelteNex
{
    /// <summary>
    /// The engine configuration used when no configuration file is given: one contacts datastore
    /// served by the Outlook DB plugin, named by its ProgId.
    /// </summary>
    public static class ConfigStringXML
    {
        public static string GetConfigString()
        {
            return "<sysync_config>" +
                   "<client type=\"plugin\">" +
                   "<datastore name=\"contacts\" type=\"plugin\">" +
                   "<plugin_module>SyncMLOutlookDBPlugin</plugin_module>" +
                   "</datastore>" +
                   "</client>" +
                   "</sysync_config>";
        }
    }
}
