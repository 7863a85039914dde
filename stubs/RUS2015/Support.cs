// Stand-in for the host's datasource framework (BravaLor.Datasources.RUS2015), which can't be had
// here: only what the plug-ins and the example host call.
namespace BravaLor.Datasources.RUS2015.Support
{
    public class DatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public DatasourceFieldType FieldType { get; set; }
    }

    public enum DatasourceFieldType
    {
        STRING,
        INT,
        PHONENUMBER,
        POPUPURI,
        String,
        Text,
        PhoneNumber,
        URI
    }

    public enum DatasourceLogLevel
    {
        Trace,
        Debug,
        Info,
        Notice,
        Warning,
        Error
    }
}
