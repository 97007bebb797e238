/*
 * Stand-in for the Dynamics sign-in client, whose server can't be had here. It reads Url,
 * Username and Password from the connection string and refuses, as the real client does when it
 * can't sign in, when Url is not an absolute http or https address or a credential is empty. Once
 * signed in, OrganizationWebProxyClient is the in-process StandInOrganization.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System;
using System.Data.Common;

namespace Microsoft.Xrm.Tooling.Connector
{
    public class CrmServiceClient
    {
        public CrmServiceClient(string connectionString)
        {
            DbConnectionStringBuilder settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
            Uri url;
            if (Uri.TryCreate(Setting(settings, "Url"), UriKind.Absolute, out url)
                && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)
                && Setting(settings, "Username") != string.Empty
                && Setting(settings, "Password") != string.Empty)
            {
                OrganizationWebProxyClient = new StandInOrganization();
            }
            else
            {
                LastCrmError = "Unable to Login to Dynamics CRM";
                LastCrmException = new ArgumentException("The connection string has no valid Url, Username and Password.");
            }
        }

        public IOrganizationService OrganizationWebProxyClient { get; }
        public OrganizationServiceProxy OrganizationServiceProxy { get; }
        public string LastCrmError { get; }
        public Exception LastCrmException { get; }

        static string Setting(DbConnectionStringBuilder settings, string key)
        {
            object value;
            return settings.TryGetValue(key, out value) ? Convert.ToString(value).Trim() : string.Empty;
        }
    }
}
