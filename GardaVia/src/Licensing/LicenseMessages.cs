namespace GardaVia.Licensing
{
    /// <summary>
    /// Localized responses for license validation requests.
    /// 
    /// Centralize all display messages in one location.
    /// </summary>
    public static class LicenseMessages
    {
        /// <summary>
        /// License file not found
        /// </summary>
        public static string _LICENSE_FILE_NOT_FOUND = "License file not found.";
    }
}
