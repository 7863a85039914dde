// Stand-in for the host's datasource framework (BravaLor.Datasources.RUS2015), which can't be had
// here: only what the plug-ins and the example host call.
using System;
using System.Collections.Generic;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015
{
    /// <summary>
    /// Base of every datasource: the host's public calls go to the protected Datasource... methods,
    /// and the fire... methods raise the events the host listens to.
    /// </summary>
    public abstract class DatasourceBase
    {
        #region Events

        public event EventHandler<DatasourceLogEventArgs> OnLog;
        public event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;
        public event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnEndpointProgressInfo;

        #endregion

        #region Properties

        /// <summary>
        /// Set by the datasource once the last record has been handed out.
        /// </summary>
        public bool FinishedReading { get; protected set; }

        #endregion

        #region Host calls

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return DatasourceInitialize(JsonDatasourceSettings, FullImport);
        }

        public object GetInfo(string JsonDatasourceGetInfoRequest)
        {
            return DatasourceGetInfo(JsonDatasourceGetInfoRequest);
        }

        public IEnumerable<DatasourceField> AutoCreateFields()
        {
            return DatasourceAutoCreateFields();
        }

        public int GetTotalRecords()
        {
            return DatasourceGetTotalRecords();
        }

        public void PrepareForRead()
        {
            DatasourcePrepareForRead();
        }

        public IEnumerable<object> ReadNextData(int Portion)
        {
            return DatasourceReadNextData(Portion);
        }

        public void FinalizeDatasource()
        {
            DatasourceFinalize();
        }

        #endregion

        #region Abstract methods

        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract int DatasourceGetTotalRecords();
        protected abstract void DatasourcePrepareForRead();
        protected abstract IEnumerable<object> DatasourceReadNextData(int Portion);
        protected abstract void DatasourceFinalize();

        protected virtual void DatasourcePrepareForPreview(int PreviewSize)
        { }

        #endregion

        #region Fire events

        protected void fireLog(DatasourceLogLevel LogLevel, string Message)
        {
            OnLog?.Invoke(this, new DatasourceLogEventArgs { LogLevel = LogLevel, Message = Message });
        }

        protected void fireProgressInfo(string Message, int Progress, int? TotalRecords)
        {
            OnProgressInfo?.Invoke(this, new DatasourceProgressInfoEventArgs { Message = Message, Progress = Progress, TotalRecords = TotalRecords });
        }

        protected void fireDatasourceEndpointProgressInfo(int Progress, int? TotalRecords = null)
        {
            OnEndpointProgressInfo?.Invoke(this, new DatasourceEndpointProgressInfoEventArgs { Progress = Progress, TotalRecords = TotalRecords });
        }

        #endregion
    }
}
