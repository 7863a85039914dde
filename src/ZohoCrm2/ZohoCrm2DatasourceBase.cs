using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2
{
    /// <summary>
    /// Shared paging logic for reading CRM modules; subclasses decide how downloaded rows become
    /// output records and when to move to the next endpoint.
    /// </summary>
    public abstract class ZohoCrm2DatasourceBase : ZohoDatasourceBase
    {
        #region Fields

        /// <summary>
        /// Datasource Settings
        /// </summary>
        private ZohoCrm2Settings _settings;

        /// <summary>
        /// Zoho CRM Endpoint to read from
        /// </summary>
        private ZohoCrm2Endpoint _endpoint;

        /// <summary>
        /// Unprocessed Data
        /// </summary>
        List<Dictionary<string, string>> _unprocessedData;

        /// <summary>
        /// Offset for data to read next
        /// </summary>
        private int _offset;

        /// <summary>
        /// Indicates wether all request data has beend downloaded from Zoho CRM
        /// </summary>
        private bool _finishedDownloading;

        /// <summary>
        /// Indicates wether Datasource is ready to proceed with next endpoint
        /// </summary>
        private bool _finishedReadingEndpoint;

        /// <summary>
        /// Zoho CRM Endpoints to read data from
        /// </summary>
        private List<ZohoCrm2Endpoint> _endpoints;

        #endregion

        #region Consts

        /// <summary>
        /// "Backdoor"-API Limit for Records per single Request
        /// </summary>
        /// <remarks>
        /// False documented on <a href="https://www.zoho.com/crm/help/api/backdoor-api.html">Zoho CRM 
        /// API Docs</a>.
        /// Obviously Portions can be something between 1 and 200.
        /// </remarks>
        private const int constApiLimit = 200;

        #endregion

        #region Constructor

        /// <summary>
        /// Endpoints are read in list order: Accounts, then Contacts, then Leads.
        /// </summary>
        public ZohoCrm2DatasourceBase()
        {
            _endpoints = new List<ZohoCrm2Endpoint>();
            _endpoints.Add(new ZohoCrm2Endpoint { Name = "Accounts", ApiRequest = "/crm/private/json/Accounts/getRecords" });
            _endpoints.Add(new ZohoCrm2Endpoint { Name = "Contacts", ApiRequest = "crm/private/json/Contacts/getRecords" });
            _endpoints.Add(new ZohoCrm2Endpoint { Name = "Leads", ApiRequest = "crm/private/json/Leads/getRecords" });
        }

        #endregion

        #region Properties

        /// <summary>
        /// All endpoints this datasource provides
        /// </summary>
        public IEnumerable<ZohoCrm2Endpoint> Endpoints
        {
            // Exposes the live list, so callers iterate the same order the constructor set up.
            get { return _endpoints; }
        }

        /// <summary>
        /// Wether readingfrom an ZohoCrm endpoint finished or not
        /// </summary>
        protected bool FinishedReadingEndpoint
        {
            // Becomes true only after the server returned a short page and the buffer has been
            // handed out completely.
            get { return _finishedReadingEndpoint; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The request is parsed twice: once for the resource kind, then again into the type
        /// carrying that kind's parameters.
        /// </summary>
        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            ZohoGetInfoBase baseRequest = JsonConvert.DeserializeObject<ZohoGetInfoBase>(JsonDatasourceGetInfoRequest);

            switch (baseRequest.Resource)
            {
                case ZohoGetInfoResource.Info:
                    return Endpoints.Select(e => e.Name).ToArray();
                case ZohoGetInfoResource.CreateToken:
                    ZohoGetInfoCreateToken createTokenRequest = JsonConvert.DeserializeObject<ZohoGetInfoCreateToken>(JsonDatasourceGetInfoRequest);
                    return CreateAuthenticationToken(createTokenRequest.AccountUrl, "ZohoCRM/crmapi", createTokenRequest.Email, createTokenRequest.Password);
            }

            // Unrecognised resources return a message string instead of throwing.
            return "Unknown GetInfo request.";
        }

        protected override void DatasourceFinalize()
        { }

        protected abstract override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);

        protected abstract override IEnumerable<DatasourceField> DatasourceAutoCreateFields();

        protected abstract override int DatasourceGetTotalRecords();

        protected abstract override void DatasourcePrepareForRead();

        protected abstract override IEnumerable<object> DatasourceReadNextData(int Portion);

        /// <summary>
        /// Initializes the connection to Zoho CRM by fetching an authentication token
        /// </summary>
        protected void PrepareZohoCrmForRead()
        { }

        /// <summary>
        /// Initializes CTI-Event-Datasource-Extension for reading data from a specific endpoint
        /// of the Zoho CRM
        /// </summary>
        /// <param name="Settings">Settings Object for Zoho CRM connection</param>
        /// <param name="Endpoint">Endpoint to read data from</param>
        protected void InitializeZohoCrm(ZohoCrm2Settings Settings, ZohoCrm2Endpoint Endpoint)
        {
            // Resets all paging state so an endpoint can be read again from its first record.
            _offset = 0;
            _unprocessedData = new List<Dictionary<string, string>>();
            _finishedReadingEndpoint = false;
            _finishedDownloading = false;

            _settings = Settings;
            _endpoint = Endpoint;
        }

        /// <summary>
        /// Reads next x Records from Zoho
        /// </summary>
        /// <param name="Portion">Records to read</param>
        /// <returns>Read records</returns>
        protected IEnumerable<Dictionary<string, string>> ReadNextDataFromZohoCrm(int Portion)
        {
            // The server takes at most constApiLimit rows per call, so larger portions are fetched
            // over several requests.
            int requestPortion = Portion;
            if (requestPortion > constApiLimit) requestPortion = constApiLimit;


            // Keeps requesting until the buffer holds a full portion or the server has no more
            // rows; surplus rows stay buffered for the next call.
            while (_unprocessedData.Count < Portion && !_finishedDownloading)
            {
                // Build Request Uri
                UriBuilder builder = new UriBuilder(_settings.Url);
                // Scheme and port are forced, so a configured http URL or custom port still
                // requests over https on 443.
                builder.Scheme = "https";
                builder.Port = 443;
                builder.Path = _endpoint.ApiRequest;
                var query = HttpUtility.ParseQueryString(builder.Query);
                query["authtoken"] = _settings.Token;
                query["scope"] = "crmapi";
                // The API indexes are 1-based and inclusive: with offset 0 and portion 200 this
                // asks for rows 1 to 200.
                query["fromIndex"] = (_offset + 1).ToString();
                query["toIndex"] = (_offset + requestPortion).ToString();
                query["version"] = "2";
                builder.Query = query.ToString();

                var readData = new List<Dictionary<string, string>>();

                // Only the path is logged, keeping the authtoken in the query out of the log.
                fireLog(DatasourceLogLevel.Debug, $"Request json data from Uri: {builder.Uri.GetLeftPart(UriPartial.Path)}");

                // Build and Configure WebRequest
                var webRequest = WebRequest.Create(builder.Uri) as HttpWebRequest;
                webRequest.Accept = "application/json";

                // Fetch Web Response
                try
                {
                    var webResponse = webRequest.GetResponse();

                    // Read Data of response's steam to string
                    fireLog(DatasourceLogLevel.Trace, $"Response Uri: {webResponse.ResponseUri?.GetLeftPart(UriPartial.Path)}");
                    using (var stream = new System.IO.StreamReader(webResponse.GetResponseStream()))
                    {
                        var result = stream.ReadToEnd();

                        // Log result
                        fireLog(DatasourceLogLevel.Trace, $"Response from json API: {result}");

                        // Parse Json
                        var response = Newtonsoft.Json.Linq.JObject.Parse(result)["response"];
                        // An error in the response is thrown, so the endpoint never ends early as if
                        // complete; one with neither result nor error leaves readData empty, which
                        // ends downloading for this endpoint below.
                        var queryResult = response["result"];
                        if (queryResult != null)
                        {
                            var results = queryResult[_endpoint.Name]["row"];

                            // row can either be a JArray if multiple records are returned or a JObject if
                            // just one record IS returned.
                            switch (results.Type)
                            {
                                // Each row holds an FL array of val/content pairs, turned into
                                // field name to value; a repeated field name in one row makes
                                // ToDictionary throw.
                                case Newtonsoft.Json.Linq.JTokenType.Array:
                                    readData.AddRange(results.Select(row => row["FL"]).Select(data => data.ToDictionary(kvp => kvp.Value<string>("val"), kvp => kvp.Value<string>("content"))));

                                    break;
                                case Newtonsoft.Json.Linq.JTokenType.Object:
                                    // convert record into dictionary
                                    readData.Add(results["FL"].ToDictionary(kvp => kvp.Value<string>("val"), kvp => kvp.Value<string>("content")));
                                    break;
                                default:
                                    fireLog(DatasourceLogLevel.Error, "Unexpected results from API");
                                    throw new InvalidOperationException($"The ZohoCRM API responds with unexpected results: {response}");
                            }
                        }
                        else
                        {
                            var error = response["error"];
                            if (error != null)
                            {
                                fireLog(DatasourceLogLevel.Error, $"The ZohoCRM API responds with error: {error["message"].ToString()}");
                                throw new InvalidOperationException($"The ZohoCRM API responds with error: {error["message"].ToString()}");
                            }
                            else
                                fireLog(DatasourceLogLevel.Error, $"The ZohoCRM API responds with no results: {response}");
                        }
                    }
                }
                catch (WebException webEx)
                {
                    fireLog(DatasourceLogLevel.Error, $"WebException: {webEx.Message}");
                    var webResponse = webEx.Response as HttpWebResponse;
                    if (webResponse != null)
                        fireLog(DatasourceLogLevel.Error, $"HTTP Status Code: {(int)webResponse.StatusCode}");
                    // The error response is released before the exception leaves; only its status is used.
                    webEx.Response?.Close();
                    // Any HTTP error status, not only 401 or 403, is reported as an authorization
                    // failure.
                    switch (webEx.Status)
                    {
                        case WebExceptionStatus.ProtocolError:
                            throw new BravaLor.Datasources.RUS2015.Exceptions.AuthorizationFailedException(webEx.Message);
                    }
                    // Other network failures propagate unchanged.
                    throw;
                }


                // A page shorter than requested marks the end of the data; an exactly full last
                // page costs one more request that returns no rows.
                if (readData.Count() < requestPortion)
                {
                    _finishedDownloading = true;
                }
                // The offset moves by rows actually received, so the next request continues right
                // after them.
                _offset += readData.Count();
                fireDatasourceEndpointProgressInfo(_offset, null);

                _unprocessedData.AddRange(readData);
            }

            var count = _unprocessedData.Count;
            var returnCount = Portion;

            // Once the buffer cannot fill a portion and downloading is over, this call drains it
            // and marks the endpoint finished.
            if (count <= Portion)
            {
                returnCount = count;
                if (_finishedDownloading) _finishedReadingEndpoint = true;
            }

            var returnData = _unprocessedData.GetRange(0, returnCount);
            _unprocessedData.RemoveRange(0, returnCount);

            return returnData;
        }

        #endregion
    }
}
