/*
 * Downloads Accounts, Contacts and Leads records from the Zoho CRM JSON API page by page and turns
 * each record into several phone-number rows. The abstract base holds paging state for one
 * endpoint at a time. InitializeZohoCrm resets that state, and ReadNextDataFromZohoCrm fetches
 * pages of at most 200 records into a buffer and hands them out in portions.
 * ZohoCrmSimpleDatasource walks the endpoint list in order and moves to the next endpoint when the
 * base reports the current one finished. It expands each record into one row per phone field and
 * adds the per-endpoint progress events into overall progress. DatasourceInitialize and then
 * DatasourcePrepareForRead must run before DatasourceReadNextData.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Web;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2;
using ZohoCrmEndpoint = BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2.ZohoCrm2Endpoint;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm
{
    /// <summary>
    /// Keeps paging state for a single endpoint; derived classes switch endpoints by calling
    /// InitializeZohoCrm again.
    /// </summary>
    public abstract class ZohoCrmDatasourceBase : ZohoDatasourceBase
    {
        ZohoCrmSettings _settings;
        ZohoCrmEndpoint _endpoint;
        /// <summary>
        /// Records downloaded but not yet returned. It can hold more than one portion, because
        /// pages keep being fetched until at least Portion records are buffered.
        /// </summary>
        List<Dictionary<string, string>> _unprocessedData;
        /// <summary>
        /// Number of records already downloaded for the current endpoint. The next request starts
        /// at _offset + 1 because the API index is 1-based.
        /// </summary>
        int _offset;
        /// <summary>
        /// Set once a page comes back shorter than requested; after that no more requests are made
        /// for this endpoint.
        /// </summary>
        bool _finishedDownloading;
        /// <summary>
        /// Set only when downloading has finished and the buffer has been fully handed out.
        /// </summary>
        bool _finishedReadingEndpoint;
        List<ZohoCrmEndpoint> _endpoints;

        /// <summary>
        /// Upper bound on records requested in one API call.
        /// </summary>
        const int constApiLimit = 200;

        #region Constructors

        /// <summary>
        /// Endpoints are read in the order they are added here.
        /// </summary>
        public ZohoCrmDatasourceBase()
        {
            _endpoints = new List<ZohoCrmEndpoint>();
            _endpoints.Add(new ZohoCrmEndpoint() { Name = "Accounts", ApiRequest = "/crm/private/json/Accounts/getRecords" });
            _endpoints.Add(new ZohoCrmEndpoint() { Name = "Contacts", ApiRequest = "crm/private/json/Contacts/getRecords" });
            _endpoints.Add(new ZohoCrmEndpoint() { Name = "Leads", ApiRequest = "crm/private/json/Leads/getRecords" });



        }

        #endregion

        #region Properties

        public IEnumerable<ZohoCrmEndpoint> Endpoints { get { return _endpoints; } }
        protected bool FinishedReadingEndpoint { get { return _finishedReadingEndpoint; } }

        #endregion

        #region DatasourceBase implementation

        /// <summary>
        /// Reads the request twice: first as the base type to find Resource, then as the specific
        /// type for that resource. Info lists the endpoint names. CreateToken passes a null account
        /// URL, so the default accounts host is used. An unknown resource returns a message string
        /// instead of throwing.
        /// </summary>
        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            var baseRequest = JsonConvert.DeserializeObject<ZohoGetInfoBase>(JsonDatasourceGetInfoRequest);
            switch (baseRequest.Resource)
            {
                case ZohoGetInfoResource.Info:
                    return Endpoints.Select(e => e.Name).ToArray();
                case ZohoGetInfoResource.CreateToken:
                    var getInfoCreateToken = JsonConvert.DeserializeObject<ZohoGetInfoCreateToken>(JsonDatasourceGetInfoRequest);
                    return CreateAuthenticationToken(null, "ZohoCRM/crmapi", getInfoCreateToken.Email, getInfoCreateToken.Password);
                default:
                    return "Unknown GetInfo request.";
            }
        }

        /// <summary>
        /// Holds nothing that needs releasing.
        /// </summary>
        protected override void DatasourceFinalize()
        {

        }

        #endregion

        #region Abstract methods

        protected abstract override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract override IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract override int DatasourceGetTotalRecords();
        protected abstract override void DatasourcePrepareForRead();
        protected abstract override IEnumerable<object> DatasourceReadNextData(int Portion);

        #endregion

        #region Common methodes

        protected void PrepareZohoCrmForRead()
        {

        }

        /// <summary>
        /// Must run before ReadNextDataFromZohoCrm for each endpoint. It clears the offset, the
        /// buffer and both finished flags, so a new endpoint starts from record 1.
        /// </summary>
        protected void InitializeZohoCrm(ZohoCrmSettings Settings, ZohoCrmEndpoint Endpoint)
        {
            _offset = 0;
            _unprocessedData = new List<Dictionary<string, string>>();
            _finishedReadingEndpoint = false;
            _finishedDownloading = false;
            _settings = Settings;
            _endpoint = Endpoint;
        }

        #endregion

        /// <summary>
        /// Fills the buffer with pages until it holds Portion records or the endpoint is exhausted,
        /// then returns at most Portion records. Example with Portion 50: the first call asks for 1
        /// to 50 and gets 50, so it returns 50 and the endpoint stays open. The next call asks for
        /// 51 to 100 and gets 20, so downloading ends, _offset becomes 70, those 20 are returned
        /// and the endpoint is marked finished. If the last page is exactly full, one more request
        /// returns no result, adds 0 records and ends downloading.
        /// </summary>
        protected IEnumerable<Dictionary<string, string>> ReadNextDataFromZohoCrm(int Portion)
        {
            var apiPortion = Portion;
            if (apiPortion > constApiLimit) apiPortion = constApiLimit; // Limit the max read to the maximum possible at once.
            // Loops because one call may need several pages when Portion exceeds the API limit;
            // for example, Portion 500 takes three pages of 200 and leaves 100 records buffered.
            while (_unprocessedData.Count < Portion && !_finishedDownloading)
            {
                var uriBuilder = new UriBuilder("https://crm.zoho.com");
                uriBuilder.Scheme = "https";
                uriBuilder.Port = 443;
                uriBuilder.Path = _endpoint.ApiRequest;
                var queryString = HttpUtility.ParseQueryString(uriBuilder.Query);
                queryString["authtoken"] = _settings.Token;
                queryString["scope"] = "crmapi";
                // fromIndex and toIndex form an inclusive range; with _offset 0 and apiPortion 200
                // they are 1 and 200.
                queryString["fromIndex"] = (_offset + 1).ToString();
                queryString["toIndex"] = (_offset + apiPortion).ToString();
                queryString["version"] = "2";
                uriBuilder.Query = queryString.ToString();
                var result = new List<Dictionary<string, string>>();
                // GetLeftPart(UriPartial.Path) leaves out the query string, so the auth token is
                // not written to the log.
                fireLog(DatasourceLogLevel.Debug, string.Format("Request json data from Uri: {0}", uriBuilder.Uri.GetLeftPart(UriPartial.Path)));
                var request = WebRequest.Create(uriBuilder.Uri) as HttpWebRequest;
                request.Accept = "application/json";
                try
                {
                    using (var response = request.GetResponse())
                    {
                        fireLog(DatasourceLogLevel.Trace, string.Concat("Response Uri: ", response.ResponseUri == null ? null : response.ResponseUri.GetLeftPart(UriPartial.Path)));
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            var responseString = reader.ReadToEnd();
                            fireLog(DatasourceLogLevel.Trace, string.Format("Response from json API: {0}", responseString));
                            // Expected shape is response.result.<endpoint name>.row. Each record's
                            // FL is a list of val/content pairs that becomes a field-name to value
                            // dictionary. A duplicate val within one record makes ToDictionary
                            // throw.
                            var responseToken = JObject.Parse(responseString)["response"];
                            var resultToken = responseToken["result"];
                            if (resultToken != null)
                            {
                                var rowsToken = resultToken[_endpoint.Name]["row"];
                                // The API returns an array when there are several records and a
                                // bare object when there is one; anything else is treated as a
                                // failure.
                                switch (rowsToken.Type)
                                {
                                    case JTokenType.Array:
                                        result.AddRange(rowsToken.Select(row => row["FL"]).Select(data => data.ToDictionary(kvp => kvp.Value<string>("val"), kvp => kvp.Value<string>("content"))));
                                        break;
                                    case JTokenType.Object:
                                        result.Add(rowsToken["FL"].ToDictionary(kvp => kvp.Value<string>("val"), kvp => kvp.Value<string>("content")));
                                        break;
                                    default:
                                        fireLog(DatasourceLogLevel.Warning, "Unexpected results from API");
                                        throw new InvalidOperationException(string.Format("The ZohoCRM API responds with unexpected results: {0}", responseToken));
                                }
                            }
                            else
                            {
                                // Without a result, an error object aborts the read with its
                                // message. Otherwise the page counts as empty, which ends
                                // downloading below.
                                var error = responseToken["error"];
                                if (error != null)
                                {
                                    throw new InvalidOperationException(string.Format("The ZohoCRM API responds with error: {0}", error["message"].ToString()));
                                }
                                fireLog(DatasourceLogLevel.Warning, string.Format("The ZohoCRM API responds with no results: {0}", responseToken));
                            }
                        }
                    }
                }
                catch (WebException exc)
                {
                    fireLog(DatasourceLogLevel.Warning, string.Format("WebException: {0}", exc.Message));
                    var httpResponse = exc.Response as HttpWebResponse;
                    if (httpResponse != null)
                        fireLog(DatasourceLogLevel.Warning, string.Concat("HTTP Status Code: ", (int)httpResponse.StatusCode));
                    // The error response is released before the exception leaves; only its status is used.
                    if (exc.Response != null) exc.Response.Close();
                    // ProtocolError, meaning the server answered with an error status, is turned
                    // into AuthorizationFailedException. Other failures are rethrown with their
                    // original stack.
                    switch (exc.Status)
                    {
                        case WebExceptionStatus.ProtocolError:
                            throw new AuthorizationFailedException(exc.Message);
                        default:
                            throw;
                    }
                }
                // A short or empty page means the endpoint has no more records.
                if (result.Count() < apiPortion)
                    _finishedDownloading = true;
                _offset += result.Count();
                // Reports the running record count for the current endpoint after each page.
                fireDatasourceEndpointProgressInfo(_offset);
                _unprocessedData.AddRange(result);
            }

            // The endpoint is marked finished only when downloading is done and this call drains
            // the buffer completely.
            var count = _unprocessedData.Count;
            if (count > Portion)
            {
                count = Portion;
            }
            else
            {
                if (_finishedDownloading)
                    _finishedReadingEndpoint = true;
            }

            var range = _unprocessedData.GetRange(0, count);
            _unprocessedData.RemoveRange(0, count);
            return range;
        }
    }

    /// <summary>
    /// Deserialized from the datasource settings JSON; Token is required by DatasourceInitialize.
    /// </summary>
    public class ZohoCrmSettings
    {
        public string Token { get; set; }
    }

    public class ZohoCrmSimpleDatasource : ZohoCrmDatasourceBase, IDatasource
    {
        /// <summary>
        /// These strings are the field identifiers returned by createDatasourceFields and match the
        /// property names of ZohoCrmSimplePhoneRecord.
        /// </summary>
        const string constIdentifier = "Identifier";
        const string constDisplayName = "DisplayName";
        const string constPhoneNumber = "PhoneNumber";
        const string constPhoneLabel = "PhoneLabel";
        const string constPopUpUri = "PopUpUri";
        const string constType = "Type";

        /// <summary>
        /// Kept separately from the base's private settings and handed to the base each time an
        /// endpoint is initialized.
        /// </summary>
        ZohoCrmSettings _settings;
        IEnumerator<ZohoCrmEndpoint> _endpointEnumerator;
        List<ZohoCrmSimplePhoneRecord> _data;
        bool _endpointsDone;
        /// <summary>
        /// _endpointProgress and _endpointTotalRecords hold the latest event values for the current
        /// endpoint. _progress and _totalRecords are sums over the endpoints already finished.
        /// Because the totals are nullable, one null TotalRecords makes the lifted sums null from
        /// then on.
        /// </summary>
        int _endpointProgress;
        int? _endpointTotalRecords;
        int _progress;
        int? _totalRecords;


        /// <summary>
        /// Rejects settings without a token. It subscribes the progress handler and returns the
        /// settings serialized again.
        /// </summary>
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            _settings = JsonConvert.DeserializeObject<ZohoCrmSettings>(JsonDatasourceSettings);
            if (string.IsNullOrEmpty(_settings.Token))
            {
                throw new ArgumentNullException("Token");
            }

            this.OnEndpointProgressInfo += ZohoCrmSimpleDatasource_OnEndpointProgressInfo;

            return JsonConvert.SerializeObject(_settings);
        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return createDatasourceFields();
        }

        /// <summary>
        /// Returns -1 without asking the API for a count.
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            return -1;
        }

        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The constructor adds three endpoints, so the first MoveNext succeeds and Current refers
        /// to Accounts before initializeEndpoint runs.
        /// </summary>
        protected override void DatasourcePrepareForRead()
        {
            PrepareZohoCrmForRead();

            _data = new List<ZohoCrmSimplePhoneRecord>();
            _endpointProgress = 0;
            _endpointTotalRecords = 0;
            _progress = 0;
            _totalRecords = 0;
            _endpointsDone = false;
            _endpointEnumerator = Endpoints.GetEnumerator();
            _endpointEnumerator.MoveNext();
            initializeEndpoint(_endpointEnumerator.Current);
        }

        /// <summary>
        /// Keeps fetching until Portion rows are buffered or every endpoint is done. Each fetched
        /// record becomes several rows, so one fetch can overshoot. For example, Portion 100 on
        /// Contacts can fetch 100 contacts, giving 600 rows; 100 are returned and the next five
        /// calls are served from _data without any request.
        /// </summary>
        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            while (_data.Count < Portion & !_endpointsDone)
            {
                var newData = ReadNextDataFromZohoCrm(Portion);

                if (newData != null)
                {
                    // An endpoint name not listed here adds no rows, although its records are
                    // still consumed.
                    switch (_endpointEnumerator.Current.Name)
                    {
                        case "Accounts":
                            foreach (var account in newData)
                            {
                                // A row is added for every phone key even when the record lacks
                                // that field; PhoneNumber is then null.
                                _data.Add(new ZohoCrmAccountSimplePhoneRecord(account, "Phone"));
                                _data.Add(new ZohoCrmAccountSimplePhoneRecord(account, "Fax"));
                            }
                            break;
                        case "Contacts":
                            foreach (var contact in newData)
                            {
                                _data.Add(new ZohoCrmContactSimplePhoneRecord(contact, "Phone"));
                                _data.Add(new ZohoCrmContactSimplePhoneRecord(contact, "Home Phone"));
                                _data.Add(new ZohoCrmContactSimplePhoneRecord(contact, "Other Phone"));
                                _data.Add(new ZohoCrmContactSimplePhoneRecord(contact, "Fax"));
                                _data.Add(new ZohoCrmContactSimplePhoneRecord(contact, "Mobile"));
                                _data.Add(new ZohoCrmContactSimplePhoneRecord(contact, "Asst Phone"));
                            }
                            break;
                        case "Leads":
                            foreach (var lead in newData)
                            {
                                _data.Add(new ZohoCrmLeadSimplePhoneRecord(lead, "Phone"));
                                _data.Add(new ZohoCrmLeadSimplePhoneRecord(lead, "Fax"));
                                _data.Add(new ZohoCrmLeadSimplePhoneRecord(lead, "Mobile"));
                            }
                            break;
                    }
                }
                // Checked after every batch, so the switch to the next endpoint happens as soon as
                // the base has drained the current one.
                if (FinishedReadingEndpoint)
                {
                    if (_endpointEnumerator.MoveNext())
                    {
                        initializeEndpoint(_endpointEnumerator.Current);
                    }
                    else
                    {
                        _endpointsDone = true;
                    }
                }
            }

            // Collect output as separate step;
            var count = _data.Count;
            // FinishedReading is set only when all endpoints are done and this call empties the
            // buffer.
            if (count > Portion)
            {
                count = Portion;
            }
            else
            {
                if (_endpointsDone)
                    FinishedReading = true;
            }
            var range = _data.GetRange(0, count);
            _data.RemoveRange(0, count);
            return range;
        }

        /// <summary>
        /// Releases the buffered rows.
        /// </summary>
        protected override void DatasourceFinalize()
        {
            _data = null;
        }

        /// <summary>
        /// Reports overall progress as finished endpoints plus the current endpoint, labelled with
        /// the current endpoint name.
        /// </summary>
        void ZohoCrmSimpleDatasource_OnEndpointProgressInfo(object sender, DatasourceEndpointProgressInfoEventArgs e)
        {
            _endpointProgress = e.Progress;
            _endpointTotalRecords = e.TotalRecords;

            fireProgressInfo("Reading Data from " + _endpointEnumerator.Current.Name, _progress + _endpointProgress,
                _totalRecords + _endpointTotalRecords);
        }

        #region Class ZohoCrmSimplePhoneRecord

        /// <summary>
        /// Shared row shape for all three record kinds. PopUpUri appends "s" to Type to form the
        /// module; Type "Contact" with Identifier "123" gives module=Contacts&amp;id=123.
        /// </summary>
        class ZohoCrmSimplePhoneRecord
        {
            string _identifier;
            string _type;
            string _displayName;
            string _phoneLabel;
            string _phoneNumber;

            const string PopupUrl = "https://crm.zoho.com/crm/EntityInfo.do?module={0}s&id={1}";

            public string Identifier { get { return _identifier; } set { _identifier = value; } }
            public string DisplayName { get { return _displayName; } set { _displayName = value; } }
            public string Type { get { return _type; } set { _type = value; } }
            public string PhoneLabel { get { return _phoneLabel; } set { _phoneLabel = value; } }
            public string PhoneNumber { get { return _phoneNumber; } set { _phoneNumber = value; } }
            public string PopUpUri { get { return string.Format(PopupUrl, Type, Identifier); } }
        }

        /// <summary>
        /// Builds one row for a single phone key of an account; any missing key leaves its property
        /// null.
        /// </summary>
        class ZohoCrmAccountSimplePhoneRecord : ZohoCrmSimplePhoneRecord
        {
            public ZohoCrmAccountSimplePhoneRecord(Dictionary<string, string> Account, string PhoneKey)
            {
                string s;
                if (Account.TryGetValue("ACCOUNTID", out s)) Identifier = s;
                if (Account.TryGetValue("Account Name", out s)) DisplayName = s;
                Type = "Account";
                PhoneLabel = PhoneKey;
                if (Account.TryGetValue(PhoneKey, out s)) PhoneNumber = s;
            }
        }

        class ZohoCrmContactSimplePhoneRecord : ZohoCrmSimplePhoneRecord
        {
            /// <summary>
            /// DisplayName starts null and concatenation treats null as empty. First Name alone
            /// gives a trailing space ("Ann "), and Last Name alone gives just the last name.
            /// </summary>
            public ZohoCrmContactSimplePhoneRecord(Dictionary<string, string> Contact, string PhoneKey)
            {
                string s;
                if (Contact.TryGetValue("CONTACTID", out s)) Identifier = s;
                if (Contact.TryGetValue("First Name", out s)) DisplayName += s + " ";
                if (Contact.TryGetValue("Last Name", out s)) DisplayName += s;
                Type = "Contact";
                PhoneLabel = PhoneKey;
                if (Contact.TryGetValue(PhoneKey, out s)) PhoneNumber = s;
            }
        }

        class ZohoCrmLeadSimplePhoneRecord : ZohoCrmSimplePhoneRecord
        {
            public ZohoCrmLeadSimplePhoneRecord(Dictionary<string, string> Lead, string PhoneKey)
            {
                string s;
                if (Lead.TryGetValue("LEADID", out s)) Identifier = s;
                if (Lead.TryGetValue("First Name", out s)) DisplayName += s + " ";
                if (Lead.TryGetValue("Last Name", out s)) DisplayName += s;
                Type = "Lead";
                PhoneLabel = PhoneKey;
                if (Lead.TryGetValue(PhoneKey, out s)) PhoneNumber = s;
            }
        }

        #endregion

        #region Collection Datasource Methods

        /// <summary>
        /// Six string fields, except PhoneNumber and PopUpUri, which get their own field types.
        /// </summary>
        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            var result = new List<DatasourceField>();


            result.Add(new DatasourceField { Identifier = constIdentifier, FieldLabel = constIdentifier, FieldType = DatasourceFieldType.STRING });
            result.Add(new DatasourceField { Identifier = constDisplayName, FieldLabel = constDisplayName, FieldType = DatasourceFieldType.STRING });
            result.Add(new DatasourceField { Identifier = constType, FieldLabel = constType, FieldType = DatasourceFieldType.STRING });
            result.Add(new DatasourceField { Identifier = constPhoneNumber, FieldLabel = constPhoneNumber, FieldType = DatasourceFieldType.PHONENUMBER });
            result.Add(new DatasourceField { Identifier = constPhoneLabel, FieldLabel = constPhoneLabel, FieldType = DatasourceFieldType.STRING });
            result.Add(new DatasourceField { Identifier = constPopUpUri, FieldLabel = constPopUpUri, FieldType = DatasourceFieldType.POPUPURI });


            return result;
        }
        #endregion



        /// <summary>
        /// Logs the switch, resets the base paging state, and adds the previous endpoint's progress
        /// into the running totals. On the first call from DatasourcePrepareForRead those values
        /// are 0.
        /// </summary>
        void initializeEndpoint(ZohoCrmEndpoint ZohoCrmEndpoint)
        {
            fireLog(DatasourceLogLevel.Info, string.Format("Read data from Endpoint \"{0}\"", ZohoCrmEndpoint.Name));
            base.InitializeZohoCrm(_settings, ZohoCrmEndpoint);
            _progress += _endpointProgress;
            _totalRecords += _endpointTotalRecords;
        }

    }
}
