namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2
{
    /// <summary>
    /// Connection settings deserialized from the datasource's JSON settings.
    /// </summary>
    public class ZohoCrm2Settings
    {
        #region Properties

        /// <summary>
        /// URL of zoho-account
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Zoho Authentication Token
        /// </summary>
        public string Token { get; set; }

        #endregion
    }
}
