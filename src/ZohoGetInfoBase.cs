namespace BravaLor.Datasources.Zoho.RUS2015
{
    /// <summary>
    /// A GetInfo request read only as far as its Resource, which selects the concrete request type.
    /// </summary>
    public class ZohoGetInfoBase
    {
        public ZohoGetInfoResource Resource { get; set; }
    }
}
