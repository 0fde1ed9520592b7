namespace KL_EXPORT_SP.Utility
{
    /// <summary>
    /// The web proxy from the application settings; an empty address means no proxy.
    /// </summary>
    class ProxyConfig
    {
        public string ProxyAddressAndPort = "";
        public bool ProxyUseDefaultCredentials = false;
        public string ProxyUserName = "";
        public string ProxyPassword = "";
        public string ProxyDomainName = "";
    }
}
