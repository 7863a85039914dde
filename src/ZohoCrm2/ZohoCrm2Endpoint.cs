using System;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2
{
    /// <summary>
    /// Names one CRM module; Name must match the module key inside the JSON result.
    /// </summary>
    public class ZohoCrm2Endpoint
    {
        #region Properties

        /// <summary>
        /// Name of the Endpoint
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// URI for Api Request
        /// </summary>
        public String ApiRequest { get; set; }

        #endregion
    }
}
