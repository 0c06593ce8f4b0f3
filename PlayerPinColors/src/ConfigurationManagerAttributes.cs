namespace PlayerPinColors
{
    /// <summary>
    /// Tags a setting for a configuration manager: where it is listed and whether only admins may
    /// change it. A null value means "not given".
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>Settings with a higher Order are listed first.</summary>
        public int? Order;

        public bool? IsAdminOnly;
    }
}
