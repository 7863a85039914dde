/*
 * Names the two GetInfo request kinds, which JSON carries as the strings "info" and "createtoken"
 * through the string enum converter.
 */
using BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.Zoho.RUS2015
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ZohoGetInfoResource
    {
        [EnumMember(Value = "info")]
        Info,
        [EnumMember(Value = "createtoken")]
        CreateToken
    }
}
