/*
 * Provides an abstract base for Zoho datasources with one shared helper. The helper gets an API
 * auth token by posting account credentials to the Zoho accounts service. Its response is read as
 * key=value lines: AUTHTOKEN is returned, and a CAUSE is turned into an authentication or
 * authorization exception. ZohoGetInfoCreateToken carries the credentials sent in a GetInfo
 * request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Web;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BravaLor.Datasources.Zoho.RUS2015.ZohoCrm2
{
    public abstract class ZohoDatasourceBase : DatasourceBase
    {

        #region DatasourceBase implementation

        protected abstract override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        #endregion

        #region Abstract methods

        protected abstract override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract override IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract override int DatasourceGetTotalRecords();
        protected abstract override void DatasourcePrepareForRead();
        protected abstract override IEnumerable<object> DatasourceReadNextData(int Portion);
        protected abstract override void DatasourceFinalize();

        #endregion

        /// <summary>
        /// A null or empty AccountUrl falls back to the default accounts host. MailAddress throws
        /// on a malformed email, and Password.Trim fails on a null password.
        /// </summary>
        protected string CreateAuthenticationToken(string AccountUrl, string Scope, string EmailId, string Password)
        {

            var accountUrl = AccountUrl;
            if (string.IsNullOrEmpty(accountUrl)) accountUrl = "https://accounts.zoho.com";
            var emailId = new MailAddress(EmailId);
            var uriBuilder = new UriBuilder(accountUrl);
            uriBuilder.Path = "/apiauthtoken/nb/create";
            // Scheme and port are forced to https and 443 whatever URL was given.
            uriBuilder.Scheme = "https";
            uriBuilder.Port = 443;
            var queryString = HttpUtility.ParseQueryString(uriBuilder.Query);
            queryString["SCOPE"] = Scope;
            queryString["EMAIL_ID"] = emailId.Address;
            queryString["PASSWORD"] = Password.Trim();
            queryString["DISPLAY_NAME"] = "CTI";
            // Credentials travel in a form-encoded POST body instead of the URL.
            var requestBody = Encoding.UTF8.GetBytes(queryString.ToString());
            var request = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = requestBody.Length;
            try
            {
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(requestBody, 0, requestBody.Length);
                }
                using (var response = request.GetResponse())
                {
                    fireLog(DatasourceLogLevel.Trace, string.Concat("Response Uri: ", response.ResponseUri == null ? null : response.ResponseUri.GetLeftPart(UriPartial.Path)));
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        var responseString = reader.ReadToEnd();
                        // When a token is present, the trace log shows a placeholder instead of
                        // the response.
                        fireLog(DatasourceLogLevel.Trace, string.Format("Response stream: {0}", responseString.Contains("AUTHTOKEN=") ? "[AUTHTOKEN received]" : responseString));
                        // Splits the response into lines and keeps only lines with exactly one
                        // '=', so "AUTHTOKEN=abc" becomes key AUTHTOKEN with value abc. A repeated
                        // key makes ToDictionary throw.
                        var resultDictionary = responseString.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries)
                                                             .Select(row => row.Split(new[] { '=' }))
                                                             .Where(array => array.Count() == 2)
                                                             .ToDictionary(x => x[0], x => x[1]);
                        string authToken;
                        if (resultDictionary.TryGetValue("AUTHTOKEN", out authToken))
                        {
                            return authToken;
                        }

                        string cause;
                        if (resultDictionary.TryGetValue("CAUSE", out cause))
                        {
                            // Credential problems map to AuthenticationFailedException, while the
                            // token limit maps to AuthorizationFailedException.
                            switch (cause)
                            {
                                case "WEB_LOGIN_REQUIRED":
                                    throw new AuthenticationFailedException("Web login required. Go to your Zoho account settings \"Manage Application Specific Passwords\" to create an application login.");
                                case "NO_SUCH_USER":
                                    throw new AuthenticationFailedException("No such user.");
                                case "INVALID_CREDENTIALS":
                                    throw new AuthenticationFailedException("Invalid credentials.");
                                case "INVALID_PASSWORD":
                                    throw new AuthenticationFailedException("Invalid password.");
                                case "EXCEEDED_MAXIMUM_ALLOWED_AUTHTOKENS":
                                    throw new AuthorizationFailedException("Maximum allowed tokens exceeded. Go to your Zoho account settings to review/expand your auth tokens.");
                            }

                            // Any other CAUSE is reported as an authorization failure carrying the
                            // raw value.
                            throw new AuthorizationFailedException(string.Format("Zoho API returned an error: {0}", cause));
                        }
                        // Reached when the response has neither AUTHTOKEN nor CAUSE; the whole
                        // response is included in the message.
                        throw new AuthenticationFailedException(string.Format("Unable to create an AuthenticationToken, Zoho API responded with: \"{0}\"", responseString));
                    }
                }
            }
            catch (WebException exc)
            {
                // Transport and HTTP errors are logged and rethrown unchanged.
                fireLog(DatasourceLogLevel.Warning, string.Format("WebException: {0}", exc.Message));
                throw;
            }
        }
    }

    /// <summary>
    /// Deserialized from the GetInfo request JSON for the CreateToken resource.
    /// </summary>
    public class ZohoGetInfoCreateToken : ZohoGetInfoBase
    {
        public string AccountUrl { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
    }
}
