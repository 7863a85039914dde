/*
 * Each test creates a datasource from its class name, hands it settings or a GetInfo request as
 * JSON, and compares the answer with values taken from zoho-data.json, the file the server also
 * answers from. ReadAll makes the host's calls in their order and turns each record into a JSON
 * string. Expected builds the same strings from the file in module, record and label order.
 * Because lists of strings are compared with Assert.Equal, a read passes only if content, property
 * order and record order all match.
 */
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.Zoho.RUS2015.ZohoCrm;
using BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BravaLor.Datasources.Zoho.RUS2015.Tests
{
    /// <summary>
    /// Drives both datasources through IDatasource as a host does, against the stand-in server
    /// that stubs/run-with-zoho starts, and checks them against its data file.
    /// </summary>
    public class DatasourceTests
    {
        /// <summary>
        /// Loaded once from the test output folder; User is the first entry of the file's users,
        /// whose address and password the token tests send.
        /// </summary>
        static readonly JObject Data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "zoho-data.json")));
        static readonly string Token = (string)Data["authtoken"];
        static readonly JToken User = Data["users"][0];

        /// <summary>
        /// Read order, record type, id field and phone field labels of each module.
        /// </summary>
        static readonly (string Module, string Type, string Id, string[] Labels)[] Modules =
        {
            ("Accounts", "Account", "ACCOUNTID", new[] { "Phone", "Fax" }),
            ("Contacts", "Contact", "CONTACTID", new[] { "Phone", "Home Phone", "Other Phone", "Fax", "Mobile", "Asst Phone" }),
            ("Leads", "Lead", "LEADID", new[] { "Phone", "Fax", "Mobile" }),
        };

        /// <summary>
        /// Every name other than ZohoCrmSimpleDatasource yields a ZohoCrm2SimpleDatasource.
        /// </summary>
        static IDatasource Create(string ClassName)
        {
            return ClassName == nameof(ZohoCrmSimpleDatasource) ? new ZohoCrmSimpleDatasource() : new ZohoCrm2SimpleDatasource();
        }

        /// <summary>
        /// Only the second class gets a Url, and that is why its expected PopUpUri host is
        /// localhost while the first class's is crm.zoho.com.
        /// </summary>
        static string Settings(string ClassName)
        {
            return ClassName == nameof(ZohoCrmSimpleDatasource)
                ? JsonConvert.SerializeObject(new { Token })
                : JsonConvert.SerializeObject(new { Url = "https://localhost", Token });
        }

        /// <summary>
        /// Portion is the page size of each ReadNextData call, and the loop ends only when the
        /// datasource sets FinishedReading. The records are kept as serialized JSON so that the
        /// comparison with Expected takes in property order as well as values.
        /// </summary>
        static List<string> ReadAll(IDatasource Datasource, string JsonSettings, int Portion)
        {
            Datasource.Initialize(JsonSettings, true);
            Datasource.PrepareForRead();
            var records = new List<string>();
            while (!Datasource.FinishedReading)
                records.AddRange(Datasource.ReadNextData(Portion).Select(r => JsonConvert.SerializeObject(r)));
            Datasource.FinalizeDatasource();
            return records;
        }

        /// <summary>
        /// The phone records the data file gives: one per record and label, or with KeepEmpty
        /// false, only those with a number.
        /// </summary>
        static List<string> Expected(string Host, bool KeepEmpty)
        {
            var records = new List<string>();
            foreach (var (module, type, id, labels) in Modules)
                foreach (JObject record in Data["modules"][module])
                    foreach (var label in labels)
                    {
                        var number = (string)record[label];
                        // With KeepEmpty true, a label missing from the record still gives a
                        // record whose PhoneNumber is null.
                        if (!KeepEmpty && string.IsNullOrEmpty(number)) continue;
                        // Account Name wins; otherwise the first and last names that are present
                        // are joined by a space, so a record with only Last Name "B" gives "B".
                        var displayName = (string)record["Account Name"] ?? string.Join(" ", new[] { (string)record["First Name"], (string)record["Last Name"] }.Where(n => n != null));
                        // The property order here must be the order in which the datasources'
                        // records serialize, since whole JSON strings are compared.
                        records.Add(JsonConvert.SerializeObject(new
                        {
                            Identifier = (string)record[id],
                            DisplayName = displayName,
                            Type = type,
                            PhoneLabel = label,
                            PhoneNumber = number,
                            PopUpUri = $"https://{Host}/crm/EntityInfo.do?module={module}&id={record[id]}"
                        }));
                    }
            return records;
        }

        #region Jobs

        [Fact]
        public void ZohoCrmReadsEveryPhoneFieldOfAccountsContactsAndLeads()
        {
            var datasource = new ZohoCrmSimpleDatasource();
            var records = ReadAll(datasource, Settings(nameof(ZohoCrmSimpleDatasource)), 100);

            // The first class keeps empty numbers and builds its pop-up links on crm.zoho.com,
            // even though its settings name no host.
            Assert.Equal(Expected("crm.zoho.com", true), records);
            // The fields are asked for after FinalizeDatasource and still give DisplayName as the
            // upper-case STRING member.
            Assert.Equal(DatasourceFieldType.STRING, datasource.AutoCreateFields().Single(f => f.Identifier == "DisplayName").FieldType);
        }

        [Fact]
        public void ZohoCrm2ReadsTheNonEmptyNumbersFromTheConfiguredUrl()
        {
            var records = ReadAll(new ZohoCrm2SimpleDatasource(), Settings(nameof(ZohoCrm2SimpleDatasource)), 100);

            Assert.Equal(Expected("localhost", false), records);
        }

        [Theory]
        [InlineData(nameof(ZohoCrmSimpleDatasource))]
        [InlineData(nameof(ZohoCrm2SimpleDatasource))]
        public void GetInfoListsTheModulesInReadOrder(string ClassName)
        {
            var info = Create(ClassName).GetInfo("{\"Resource\":\"info\"}");

            Assert.Equal(new[] { "Accounts", "Contacts", "Leads" }, info);
        }

        [Theory]
        [InlineData(nameof(ZohoCrmSimpleDatasource), null)]
        [InlineData(nameof(ZohoCrm2SimpleDatasource), "https://localhost")]
        public void GetInfoCreatesTheTokenOfAUser(string ClassName, string AccountUrl)
        {
            // The first class gets a null AccountUrl, while the second gets the server's address.
            // Both must answer the token stored in the data file.
            var request = JsonConvert.SerializeObject(new { Resource = "createtoken", AccountUrl, Email = (string)User["email"], Password = (string)User["password"] });

            Assert.Equal(Token, Create(ClassName).GetInfo(request));
        }

        #endregion

        #region Paging

        /// <summary>
        /// Portions of one and two records split every module over several pages. The result must
        /// still equal the single-read list, so no record may be lost or repeated at a page border.
        /// </summary>
        [Theory]
        [InlineData(nameof(ZohoCrmSimpleDatasource), 1, "crm.zoho.com", true)]
        [InlineData(nameof(ZohoCrm2SimpleDatasource), 2, "localhost", false)]
        public void ASmallPortionReadsEveryRecordOnceOverSeveralPages(string ClassName, int Portion, string Host, bool KeepEmpty)
        {
            var records = ReadAll(Create(ClassName), Settings(ClassName), Portion);

            Assert.Equal(Expected(Host, KeepEmpty), records);
        }

        [Theory]
        [InlineData(nameof(ZohoCrmSimpleDatasource))]
        [InlineData(nameof(ZohoCrm2SimpleDatasource))]
        public void TheProgressAddsTheFinishedModulesToTheCurrentOne(string ClassName)
        {
            var datasource = Create(ClassName);
            var progress = new List<int>();
            // One value is collected for each progress event, which is one event per page of CRM
            // records.
            datasource.OnProgressInfo += (sender, e) => progress.Add(e.Progress);

            ReadAll(datasource, Settings(ClassName), 2);

            // Pages of two CRM records: Accounts 2, 3; Contacts 3 + 2, 3 + 3; Leads 6 + 1.
            Assert.Equal(new[] { 2, 3, 5, 6, 7 }, progress);
        }

        #endregion

        #region Settings

        [Fact]
        public void ZohoCrm2SettingsWithoutUrlGetTheDefault()
        {
            var settings = new ZohoCrm2SimpleDatasource().Initialize(JsonConvert.SerializeObject(new { Token }), true);

            // Initialize answers the settings it uses as JSON, with the missing Url filled in.
            Assert.Equal("https://crm.zoho.com", (string)JObject.Parse(settings)["Url"]);
        }

        [Theory]
        [InlineData(nameof(ZohoCrmSimpleDatasource))]
        [InlineData(nameof(ZohoCrm2SimpleDatasource))]
        public void SettingsWithoutTokenAreRefused(string ClassName)
        {
            var exception = Assert.Throws<ArgumentNullException>(() => Create(ClassName).Initialize("{\"Url\":\"https://localhost\"}", true));

            // The refusal names the missing setting through ParamName.
            Assert.Equal("Token", exception.ParamName);
        }

        #endregion

        #region Errors

        [Theory]
        [InlineData(nameof(ZohoCrmSimpleDatasource))]
        [InlineData(nameof(ZohoCrm2SimpleDatasource))]
        public void AWrongTokenThrowsTheServersMessage(string ClassName)
        {
            // The server answers a wrong token with error 4834 "Invalid Ticket Id". Both classes
            // must turn that answer into an InvalidOperationException that carries the message.
            var exception = Assert.Throws<InvalidOperationException>(() => ReadAll(Create(ClassName), "{\"Url\":\"https://localhost\",\"Token\":\"wrong\"}", 100));

            Assert.Contains("Invalid Ticket Id", exception.Message);
        }

        [Fact]
        public void TokenCreationRefusesAWrongPasswordAndAMalformedAddress()
        {
            var datasource = new ZohoCrm2SimpleDatasource();

            // The server answers a wrong password for a known address with INVALID_PASSWORD, and
            // this must end in AuthenticationFailedException.
            Assert.Throws<AuthenticationFailedException>(() => datasource.GetInfo(JsonConvert.SerializeObject(new { Resource = "createtoken", Email = (string)User["email"], Password = "wrong" })));
            // Sent, a malformed address would be answered NO_SUCH_USER (AuthenticationFailedException).
            Assert.Throws<FormatException>(() => datasource.GetInfo("{\"Resource\":\"createtoken\",\"Email\":\"not an address\",\"Password\":\"x\"}"));
        }

        #endregion
    }
}
