// Stand-in for the host's datasource framework (BravaLor.Datasources.RUS2015), which can't be had
// here: only what the plug-ins and the example host call.
using System;
using System.Collections.Generic;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Interface
{
    /// <summary>
    /// The calls a host makes on a loaded datasource, in the order of a run.
    /// </summary>
    public interface IDatasource
    {
        event EventHandler<DatasourceLogEventArgs> OnLog;
        event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;

        bool FinishedReading { get; }

        string Initialize(string JsonDatasourceSettings, bool FullImport);
        object GetInfo(string JsonDatasourceGetInfoRequest);
        IEnumerable<DatasourceField> AutoCreateFields();
        int GetTotalRecords();
        void PrepareForRead();
        IEnumerable<object> ReadNextData(int Portion);
        void FinalizeDatasource();
    }
}
