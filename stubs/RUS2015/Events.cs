// Stand-in for the host's datasource framework (BravaLor.Datasources.RUS2015), which can't be had
// here: only what the plug-ins and the example host call.
using System;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceLogEventArgs : EventArgs
    {
        public DatasourceLogLevel LogLevel { get; set; }
        public string Message { get; set; }
    }

    public class DatasourceProgressInfoEventArgs : EventArgs
    {
        public string Message { get; set; }
        public int Progress { get; set; }
        public int? TotalRecords { get; set; }
    }

    public class DatasourceEndpointProgressInfoEventArgs : EventArgs
    {
        public int Progress { get; set; }
        public int? TotalRecords { get; set; }
    }
}
