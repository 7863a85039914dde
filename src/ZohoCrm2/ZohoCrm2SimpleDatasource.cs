/*
 * Turns Zoho CRM Accounts, Contacts and Leads records into one flat stream of phone entries, one
 * entry per non-empty phone field. DatasourceInitialize parses the settings and hooks the base
 * class's endpoint progress event, and DatasourcePrepareForRead resets the counters and starts the
 * first endpoint. DatasourceReadNextData then pulls raw records through ReadNextDataFromZohoCrm
 * and expands each into typed phone records. It moves the endpoint enumerator on whenever the base
 * reports the current endpoint finished. Entries wait in the _data buffer and are handed out in
 * portions, so initialize and prepare must run before any read.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Events;
using System.Web;
using BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2
{
    public class ZohoCrm2SimpleDatasource : ZohoCrm2DatasourceBase, IDatasource
    {
        #region Consts

        private const string constIdentifier = "Identifier";
        private const string constDisplayName = "DisplayName";
        private const string constPhoneNumber = "PhoneNumber";
        private const string constPhoneLabel = "PhoneLabel";
        private const string constPopUpUri = "PopUpUri";
        private const string constType = "Type";

        #endregion

        #region Fields

        /// <summary>
        /// Datasource Settings
        /// </summary>
        private ZohoCrm2Settings _settings;

        /// <summary>
        /// Zoho CRM Endpoints to read data from
        /// </summary>
        private System.Collections.Generic.IEnumerator<ZohoCrm2Endpoint> _endpointEnumerator;

        /// <summary>
        /// Unprocessed Data
        /// </summary>
        private List<ZohoCrmSimplePhoneRecord> _data;

        /// <summary>
        /// Indicates wether all endpoints has been read out completely
        /// </summary>
        private bool _endpointsDone;

        /// <summary>
        /// Progress at current endpoint
        /// </summary>
        private int _endpointProgress;

        /// <summary>
        /// Total Records at current endpoint
        /// </summary>
        private int? _endpointTotalRecords;

        /// <summary>
        /// Current Progress of whole datasource
        /// </summary>
        private int _progress;

        /// <summary>
        /// Total Records of whole datasource
        /// </summary>
        private int? _totalRecords;

        #endregion


        #region Methods

        #region Overrides

        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            _settings = JsonConvert.DeserializeObject<ZohoCrm2Settings>(JsonDatasourceSettings);

            // A missing Url falls back to the public Zoho CRM host; scheme, port and path are
            // overwritten later for both API requests and popup links.
            if (string.IsNullOrEmpty(_settings.Url)) _settings.Url = "https://crm.zoho.com";
            // Without a token no request can authenticate, so initialization stops here instead of
            // failing on the first read.
            if (string.IsNullOrEmpty(_settings.Token))
            {
                throw new ArgumentNullException("Token");
            }

            // The handler turns the base's per-endpoint progress into progress for the whole
            // datasource.
            OnEndpointProgressInfo += ZohoCrmSimpleDatasource_OnEndpointProgressInfo;

            // The returned settings include the defaulted Url, so the caller sees the values
            // actually used.
            return JsonConvert.SerializeObject(_settings);
        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return createDatasourceFields();
        }

        protected override int DatasourceGetTotalRecords()
        {
            // No record count is fetched before reading, so -1 is returned instead of a total.
            return -1;
        }

        protected override void DatasourcePrepareForRead()
        {
            PrepareZohoCrmForRead();
            _data = new List<ZohoCrmSimplePhoneRecord>();

            // Totals start at 0 rather than null so the nullable sums in the progress handler
            // start from a number.
            _endpointProgress = 0;
            _endpointTotalRecords = 0;
            _progress = 0;
            _totalRecords = 0;
            _endpointsDone = false;

            // The base constructor fills three endpoints, so this first MoveNext lands on Accounts
            // and Current is valid.
            _endpointEnumerator = this.Endpoints.GetEnumerator();
            _endpointEnumerator.MoveNext();
            // initiate first Endpoint for reading
            initializeEndpoint(_endpointEnumerator.Current);
        }

        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            // One raw record can yield zero to six phone entries, so raw pages keep coming until
            // enough entries are buffered or every endpoint is exhausted. For example, with
            // Portion 10, one Contacts page of 10 records with two phones each buffers 20 entries;
            // 10 are returned and 10 wait for the next call.
            while (_data.Count < Portion && !_endpointsDone)
            {
                // Asks for Portion raw records; the base caps each HTTP request at 200 rows and
                // keeps its own buffer of leftovers.
                var rawEndpointData = this.ReadNextDataFromZohoCrm(Portion);

                if (rawEndpointData != null)
                {
                    // These cases must match the endpoint names set in the base constructor
                    // exactly; records from any other name add no entries.
                    switch (_endpointEnumerator.Current.Name)
                    {
                        case "Accounts":
                            foreach (var rawRecord in rawEndpointData)
                            {
                                // Each field key is both the Zoho field looked up in the raw
                                // record and the PhoneLabel shown for the entry.
                                var phoneRecord = new ZohoCrmAccountSimplePhoneRecord(_settings.Url, rawRecord, "Phone");
                                if (isValid(phoneRecord)) _data.Add(phoneRecord);

                                var faxRecord = new ZohoCrmAccountSimplePhoneRecord(_settings.Url, rawRecord, "Fax");
                                if (isValid(faxRecord)) _data.Add(faxRecord);
                            }
                            break;

                        case "Contacts":
                            foreach (var rawRecord in rawEndpointData)
                            {
                                // Contacts expose six phone fields, so one contact can yield up to
                                // six entries.
                                var workPhoneRecord = new ZohoCrmContactSimplePhoneRecord(_settings.Url, rawRecord, "Phone");
                                if (isValid(workPhoneRecord)) _data.Add(workPhoneRecord);

                                var homePhoneRecord = new ZohoCrmContactSimplePhoneRecord(_settings.Url, rawRecord, "Home Phone");
                                if (isValid(homePhoneRecord)) _data.Add(homePhoneRecord);

                                var otherPhoneRecord = new ZohoCrmContactSimplePhoneRecord(_settings.Url, rawRecord, "Other Phone");
                                if (isValid(otherPhoneRecord)) _data.Add(otherPhoneRecord);

                                var faxRecord = new ZohoCrmContactSimplePhoneRecord(_settings.Url, rawRecord, "Fax");
                                if (isValid(faxRecord)) _data.Add(faxRecord);

                                var cellPhoneRecord = new ZohoCrmContactSimplePhoneRecord(_settings.Url, rawRecord, "Mobile");
                                if (isValid(cellPhoneRecord)) _data.Add(cellPhoneRecord);

                                var assistantPhoneRecord = new ZohoCrmContactSimplePhoneRecord(_settings.Url, rawRecord, "Asst Phone");
                                if (isValid(assistantPhoneRecord)) _data.Add(assistantPhoneRecord);
                            }
                            break;

                        case "Leads":
                            foreach (var rawRecord in rawEndpointData)
                            {
                                var phoneRecord = new ZohoCrmLeadSimplePhoneRecord(_settings.Url, rawRecord, "Phone");
                                if (isValid(phoneRecord)) _data.Add(phoneRecord);

                                var faxRecord = new ZohoCrmLeadSimplePhoneRecord(_settings.Url, rawRecord, "Fax");
                                if (isValid(faxRecord)) _data.Add(faxRecord);

                                var mobileRecord = new ZohoCrmLeadSimplePhoneRecord(_settings.Url, rawRecord, "Mobile");
                                if (isValid(mobileRecord)) _data.Add(mobileRecord);
                            }
                            break;
                    }
                }

                // The base sets this only after its download ended and its buffer is empty. Moving
                // to the next endpoint then resets the base offset and buffer and folds this
                // endpoint's progress into the running total.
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

            var count = _data.Count;
            var returnCount = Portion;

            // When no more than Portion entries are buffered, all of them are returned. The read
            // is marked finished only once every endpoint is done; e.g. 30 left with Portion 50
            // returns 30 and ends reading.
            if (count <= Portion)
            {
                returnCount = count;
                if (_endpointsDone) FinishedReading = true;
            }

            // Entries are copied and then removed from the front, so they come out in the order
            // they were built.
            var returnData = _data.GetRange(0, returnCount);
            _data.RemoveRange(0, returnCount);

            return returnData;
        }

        protected override void DatasourceFinalize()
        {
            // Drops any buffered entries that were never returned.
            _data = null;
        }

        #endregion

        private void ZohoCrmSimpleDatasource_OnEndpointProgressInfo(object sender, DatasourceEndpointProgressInfoEventArgs e)
        {
            _endpointProgress = e.Progress;
            _endpointTotalRecords = e.TotalRecords;
            // Overall progress is the finished endpoints' count plus the current endpoint's
            // offset; e.g. Accounts done at 120 and Contacts at offset 40 reports 160. Adding int?
            // values gives null if either side is null.
            fireProgressInfo($"Reading Data from {_endpointEnumerator.Current.Name}", _progress + _endpointProgress, _totalRecords + _endpointTotalRecords);
        }

        /// <summary>
        /// Each field identifier equals the name of a public property on ZohoCrmSimplePhoneRecord.
        /// </summary>
        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            var fields = new List<DatasourceField>();

            fields.Add(new DatasourceField()
            {
                Identifier = constIdentifier,
                FieldLabel = constIdentifier,
                FieldType = DatasourceFieldType.String
            });

            fields.Add(new DatasourceField()
            {
                Identifier = constDisplayName,
                FieldLabel = constDisplayName,
                FieldType = DatasourceFieldType.Text
            });

            fields.Add(new DatasourceField()
            {
                Identifier = constType,
                FieldLabel = constType,
                FieldType = DatasourceFieldType.String
            });

            fields.Add(new DatasourceField()
            {
                Identifier = constPhoneNumber,
                FieldLabel = constPhoneNumber,
                FieldType = DatasourceFieldType.PhoneNumber
            });

            fields.Add(new DatasourceField()
            {
                Identifier = constPhoneLabel,
                FieldLabel = constPhoneLabel,
                FieldType = DatasourceFieldType.String
            });

            fields.Add(new DatasourceField()
            {
                Identifier = constPopUpUri,
                FieldLabel = constPopUpUri,
                FieldType = DatasourceFieldType.URI
            });

            return fields;
        }

        #region Initialize

        private void initializeEndpoint(ZohoCrm2Endpoint ZohoCrmEndpoint)
        {
            fireLog(DatasourceLogLevel.Notice, $"Read data from Endpoint \"{ZohoCrmEndpoint.Name}\"");
            // InitializeZohoCrm resets the base's offset, buffer and end flags, which must happen
            // before the first read of the new endpoint.
            InitializeZohoCrm(_settings, ZohoCrmEndpoint);
            // Adds the last reported offset of the endpoint just left. On the first call from
            // DatasourcePrepareForRead both values are 0, so nothing is added.
            _progress += _endpointProgress;
            _totalRecords = _totalRecords + _endpointTotalRecords;
        }

        #endregion

        private bool isValid(ZohoCrmSimplePhoneRecord record)
        {
            // A phone key missing from the raw record leaves PhoneNumber null, so such entries are
            // dropped along with empty ones.
            return !String.IsNullOrEmpty(record.PhoneNumber);
        }

        #endregion

        #region Nested Classes

        /// <summary>
        /// Holds one phone entry and builds its CRM popup link from the domain URL given at
        /// construction.
        /// </summary>
        private class ZohoCrmSimplePhoneRecord
        {
            #region Consts

            private const string popupPath = "/crm/EntityInfo.do";

            #endregion

            #region Fields

            private readonly string domainUrl;

            #endregion

            #region Constructor

            public ZohoCrmSimplePhoneRecord(string DomainUrl)
            {
                domainUrl = DomainUrl;
            }

            #endregion

            #region Properties

            public string Identifier { get; set; }
            public string DisplayName { get; set; }
            public string Type { get; set; }
            public string PhoneLabel { get; set; }
            public string PhoneNumber { get; set; }
            public string PopUpUri
            {
                get
                {
                    UriBuilder builder = new UriBuilder(domainUrl);
                    builder.Scheme = "https";
                    builder.Port = 443;
                    builder.Path = popupPath;
                    var query = HttpUtility.ParseQueryString(builder.Query);
                    query["module"] = $"{Type}s";
                    query["id"] = Identifier;
                    builder.Query = query.ToString();
                    return builder.Uri.ToString();
                }
            }

            #endregion

        }

        private class ZohoCrmAccountSimplePhoneRecord : ZohoCrmSimplePhoneRecord
        {
            public ZohoCrmAccountSimplePhoneRecord(string DomainUrl, Dictionary<string, string> Account, string PhoneKey) : base(DomainUrl)
            {
                String identifier;
                // Keys missing from the raw record leave the matching property null.
                if (Account.TryGetValue("ACCOUNTID", out identifier)) Identifier = identifier;
                String name;
                if (Account.TryGetValue("Account Name", out name)) DisplayName = name;
                Type = "Account";
                PhoneLabel = PhoneKey;
                String phone;
                if (Account.TryGetValue(PhoneKey, out phone)) PhoneNumber = phone;
            }
        }

        private class ZohoCrmContactSimplePhoneRecord : ZohoCrmSimplePhoneRecord
        {
            public ZohoCrmContactSimplePhoneRecord(string DomainUrl, Dictionary<string, string> Contact, string PhoneKey) : base(DomainUrl)
            {
                String identifier;
                if (Contact.TryGetValue("CONTACTID", out identifier)) Identifier = identifier;
                String firstname;
                // DisplayName starts null, and += treats null as empty: "Ann" and "Lee" give "Ann
                // Lee", while a first name alone leaves a trailing space, as in "Ann ".
                if (Contact.TryGetValue("First Name", out firstname)) DisplayName += firstname + " ";
                String lastname;
                if (Contact.TryGetValue("Last Name", out lastname)) DisplayName += lastname;
                Type = "Contact";
                PhoneLabel = PhoneKey;
                String phone;
                if (Contact.TryGetValue(PhoneKey, out phone)) PhoneNumber = phone;
            }
        }

        private class ZohoCrmLeadSimplePhoneRecord : ZohoCrmSimplePhoneRecord
        {
            public ZohoCrmLeadSimplePhoneRecord(string DomainUrl, Dictionary<string, string> Lead, string PhoneKey) : base(DomainUrl)
            {
                String identifier;
                if (Lead.TryGetValue("LEADID", out identifier)) Identifier = identifier;
                String firstname;
                // Names are joined as for contacts, with the same trailing space when only a first
                // name exists.
                if (Lead.TryGetValue("First Name", out firstname)) DisplayName += firstname + " ";
                String lastname;
                if (Lead.TryGetValue("Last Name", out lastname)) DisplayName += lastname;
                Type = "Lead";
                PhoneLabel = PhoneKey;
                String phone;
                if (Lead.TryGetValue(PhoneKey, out phone)) PhoneNumber = phone;
            }
        }

        #endregion
    }
}
