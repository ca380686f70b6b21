namespace NorteNia
{
    /// <summary>
    /// Tags a setting's ConfigDescription. Admin-only settings are the ones synced from the server.
    /// </summary>
    public sealed class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }
}
