/*
 * Static helpers shared by the licensing tools. They provide XML templates for activation and
 * revocation requests and map server state strings to ActivationState. They also reorder license
 * key lines around a chosen feature and run a staged reachability check against a public site, the
 * license server and, optionally, a product key. The locking-code helpers build a hardware locking
 * code through the licensing API. GetLockingCodeMakeup calls GetSingleLockingCode for each known
 * selector bit, which uses GetFormattedLockingCode, which in turn queries GetLockingCode with that
 * single bit.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LicensingShared
{
    public class SharedUtils
    {

        /// <summary>
        /// A string.Format template with four placeholders: {0} is the product key id, {1} is the
        /// locking criteria (sent as both the CLIENT and PRIMARY criteria), {2} is the matching
        /// info value for both, and {3} is the host name. It always requests a quantity of one.
        /// </summary>
        public static readonly string activationXMLformatString = @"<?xml version=""1.0"" encoding=""UTF-8""?>
                <bulkActivation>
                    <activationProductKeys>
                        <activationProductKey>
                            <activationQuantity>1</activationQuantity>
                            <pkId>{0}</pkId>
                        </activationProductKey>
                    </activationProductKeys>
                    <activationAttributes>
                        <activationAttribute>
                            <name>CLIENT_1_CRITERIA</name>
                            <value>{1}</value>
                            <associatedAttribute>
                                <name>CLIENT_1_INFO</name>
                                <value>{2}</value>
                                <readOnly>false</readOnly>
                                <mandatory>true</mandatory>
                            </associatedAttribute>
                        </activationAttribute>
                        <activationAttribute>
                            <name>PRIMARY_1_CRITERIA</name>
                            <value>{1}</value>
                            <associatedAttribute>
                                <name>PRIMARY_1_INFO</name>
                                <value>{2}</value>
                                <readOnly>false</readOnly>
                            </associatedAttribute>
                        </activationAttribute>
                    </activationAttributes>
                    <customAttributes>
                        <customAttribute>
                            <name>PC Hostname</name>
                            <value>{3}</value>
                        </customAttribute>
                    </customAttributes>
                </bulkActivation>
                ";

        /// <summary>
        /// A string.Format template that submits one revoke proof as {0}.
        /// </summary>
        public static readonly string submitRevokeProofsXMLformatString = @"<?xml version=""1.0"" encoding=""UTF-8""?>
                <revocation>
                  <revokeProofs>
                    <revokeProof>{0}</revokeProof>
                  </revokeProofs>
                </revocation>
                 ";

        /// <summary>
        /// SharedXmlHelpers.GetAttributeForFeature compares this value against a feature's version
        /// element.
        /// </summary>
        public static readonly string featureVersion = "A";

        /// <summary>
        /// The explicit values pin each state's number. None is also returned for any state string
        /// that is not recognized.
        /// </summary>
        public enum ActivationState
        {
            Activated = 0,
            Expired = 1,
            Renew_Available = 2,
            Renewed = 3,
            Revocation_In_Progress = 4,
            Revoke_Confirmation_Pending = 5,
            Revoke_Confirmed = 6,
            Rehosted = 7,
            None = 8
        }

        /// <summary>
        /// Matching is exact and case-sensitive. For example, "activated" or " ACTIVATED" maps to
        /// None, just as null or blank input does.
        /// </summary>
        public static ActivationState StringToActivationState(string state)
        {
            if (string.IsNullOrWhiteSpace(state))
                return ActivationState.None;

            if (state == "ACTIVATED")
                return ActivationState.Activated;
            if (state == "EXPIRED")
                return ActivationState.Expired;
            if (state == "RENEW_AVAILABLE")
                return ActivationState.Renew_Available;
            if (state == "RENEWED")
                return ActivationState.Renewed;
            if (state == "REVOCATION_IN_PROGRESS")
                return ActivationState.Revocation_In_Progress;
            if (state == "REVOKE_CONFIRMATION_PENDING")
                return ActivationState.Revoke_Confirmation_Pending;
            if (state == "REVOKE_CONFIRMED")
                return ActivationState.Revoke_Confirmed;
            if (state == "REHOSTED")
                return ActivationState.Rehosted;

            return ActivationState.None;
        }

        public static string GetLicenseKeyFeatureFirst(string licenseKey, string firstFeatureAndVersion)
        {
            // The requested feature/version goes first in the key so that it becomes the left-right entry.
            string firstKey = "" ;
            // The separator array holds '\r' and '\n', so any mix of CR and LF splits lines, and
            // empty entries are dropped. Matching below uses Contains, so "F1" also matches a line
            // containing "F10".
            string[] keyLines = licenseKey.Split("\r\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (string key in keyLines)
            {
                if (key.Contains(firstFeatureAndVersion))
                {
                    firstKey += key;
                    break;
                }
            }
            if (string.IsNullOrWhiteSpace(firstKey))
                return ""; // no feature/version found
            // Only the first matching line leads. Any later line that also contains the feature
            // text is skipped here as well, so it is left out of the result. Example: lines "K1
            // F2" and "K2 F1" with "F1" give "K2 F1\r\r\nK1 F2".
            foreach (string key in keyLines)
            {
                if (!key.Contains(firstFeatureAndVersion))
                { // the rest go after it
                    firstKey += "\r\r\n" + key;
                }
            }
            return firstKey;
        }

        /// <summary>
        /// Pairs a URL with the short label used in the log text.
        /// </summary>
        struct InternetSite
        {
            public string Url { get; private set; }
            public string Id { get; private set; }

            public InternetSite(string url, string id)
            {
                this.Url = url;
                this.Id = id;
            }
        }

        /// <summary>
        /// Status is true only when every stage passed. Message holds the accumulated log in either
        /// case.
        /// </summary>
        public struct InternetStatus
        {
            public bool Status;
            public string Message;

            public InternetStatus(bool stat, string message)
            {
                this.Status = stat;
                this.Message = message;
            }
        }

        /// <summary>
        /// Checks the public web site, then the license server address, stopping at the first
        /// failure. Only if both pass and pk is non-blank does it fetch the product key. A full
        /// pass reads "Internet check: Web:Pass EMS:Pass PK:Pass".
        /// </summary>
        public static InternetStatus DoInternetCheck(UriBuilder emsUri, string pk = "")
        {
            var sites = new InternetSite[] { new InternetSite("https://www.vendor.example/", "Web"), new InternetSite(emsUri.ToString(), "EMS") };

            var logMessage = new StringBuilder("Internet check: ");
            foreach (var site in sites)
            {
                using (var client = new HttpClient())
                {
                    // Each site gets its own client with a five-second limit, half that of
                    // EMSsite.
                    client.Timeout = TimeSpan.FromSeconds(5);
                    try
                    {
                        var responseTask = Task.Run(() =>
                        {
                            // ResponseHeadersRead completes once the headers arrive, so the body
                            // is never downloaded.
                            using (var response = client.GetAsync(site.Url, HttpCompletionOption.ResponseHeadersRead).Result)
                            {
                                if ( response.IsSuccessStatusCode )
                                    logMessage.Append(site.Id + ":Pass ");
                                else {
                                    // For example, this logs "EMS:404(Not Found) ". The throw that
                                    // follows only serves to leave the task and reach the HttpEx
                                    // handler below.
                                    logMessage.Append(string.Format("{0}:{1}({2}) ", site.Id, ((int)response.StatusCode), response.ReasonPhrase));
                                    throw new EMSsite.HttpEx();
                                }
                            }
                        });
                        responseTask.GetAwaiter().GetResult(); // wait here so the client is not disposed before the request ends
                    }
                    catch (EMSsite.HttpEx)
                    {
                        return new InternetStatus(false, logMessage.ToString());
                    }
                    catch (AggregateException ae)
                    {
                        logMessage.Append(site.Id + ":Fail(");
                        foreach (var inner in ae.InnerExceptions)
                            logMessage.Append(inner.Message + ";");
                        logMessage.Append(") ");
                        return new InternetStatus(false, logMessage.ToString());
                    }
                }
            }
            if ( !string.IsNullOrWhiteSpace(pk))
            {
                // now check the pk
                var ems = new EMSsite();
                // A copy, so setting Path leaves the caller's emsUri as it was.
                var url = new UriBuilder(emsUri.Uri);
                url.Path = "/ems/api/v5/productKeys/" + pk;
                try
                {
                    // The returned document is ignored, because only a success status matters
                    // here. The pk also serves as the Basic auth password.
                    ems.HttpGet(url, pk);
                    logMessage.Append("PK:Pass");
                }
                catch ( EMSsite.HttpEx httpEx)
                {
                    // For example, this logs "PK:401(Unauthorized)".
                    logMessage.Append(string.Format("PK:{0}({1})", ((int)httpEx.ExceptionCode), httpEx.ExceptionCode));
                    return new InternetStatus(false, logMessage.ToString());
                }
                catch (AggregateException ae)
                {
                    logMessage.Append("PK:Fail(");
                    foreach (var inner in ae.InnerExceptions)
                        logMessage.Append(inner.Message + ";");
                    logMessage.Append(") ");
                    return new InternetStatus(false, logMessage.ToString());
                }
            }
            return new InternetStatus(true, logMessage.ToString());
        }

        /// <summary>
        /// The optional callback configures the attribute before the application context is created
        /// from it. The context is disposed before the attribute. The lock code is the text of the
        /// first "value" element in the reply, and First() throws if there is none.
        /// </summary>
        public static string GetLockingCode(uint lockSelectors, System.Action<com.sntl.licensing.Attribute> SetAppContext)
        {
            using (var attrs = new com.sntl.licensing.Attribute())
            {
                SetAppContext?.Invoke(attrs);
                using (var ctx = new com.sntl.licensing.ApplicationContext(attrs))
                {
                    string scope = "<sentinelScope><lockSelector>" + ((int)lockSelectors).ToString() + "</lockSelector></sentinelScope>";
                    var info = XElement.Parse(ctx.getInfo(scope, com.sntl.licensing.LicensingConstants.SNTL_QUERY_LOCK_CODE_INFO_LATEST));
                    return (string)(info.Descendants("value").First());
                }
            }
        }

        /// <summary>
        /// Produces one "Single code:" line per selected bit, in this fixed order rather than
        /// numeric order. Unselected bits return null, which appends nothing. For example, a mask
        /// of 0x0C yields the Hostname line (0008) before the Disk Id line (0004).
        /// </summary>
        public static string GetLockingCodeMakeup(uint lockSelectors, System.Action<com.sntl.licensing.Attribute> SetAppContext)
        {
            var makeup = "";
            makeup += GetSingleLockingCode(lockSelectors, 8192u, "UUID", SetAppContext);
            makeup += GetSingleLockingCode(lockSelectors, 4096u, "CPU Info string", SetAppContext);
            makeup += GetSingleLockingCode(lockSelectors, 1024u, "CustomEx", SetAppContext);
            makeup += GetSingleLockingCode(lockSelectors, 256u, "Custom", SetAppContext);
            makeup += GetSingleLockingCode(lockSelectors, 128u, "CID Key", SetAppContext);
            makeup += GetSingleLockingCode(lockSelectors, 16u, "MAC Address", SetAppContext);
            makeup += GetSingleLockingCode(lockSelectors, 8u, "Hostname", SetAppContext);
            makeup += GetSingleLockingCode(lockSelectors, 4u, "Disk Id", SetAppContext);
            makeup += GetSingleLockingCode(lockSelectors, 2u, "IP Address", SetAppContext);
            makeup += GetSingleLockingCode(lockSelectors, 1u, "IDProm", SetAppContext);
            makeup += GetSingleLockingCode(lockSelectors, 2048u, "Harddisk serial", SetAppContext);

            return makeup;
        }

        public static string GetFormattedLockingCode(uint lockSelectors, uint lockSelector, string commonName, System.Action<com.sntl.licensing.Attribute> SetAppContext = null)
        {
            // Only the single bit in lockSelector is queried, not the whole mask.
            if ((lockSelectors & lockSelector) != 0)
            {
                string code = "unable to get code";
                try
                {
                    // throws exception if it does not work in this configuration
                    code = GetLockingCode(lockSelector, SetAppContext);
                }
                catch { }
                // The selector is printed as four hex digits, so 8 prints as "0008" and 8192 as
                // "2000". A query that threw leaves the text "unable to get code".
                return string.Format("{0:X4}: {1} ({2})", lockSelector, code, commonName);
            }
            return "";
        }

        /// <summary>
        /// Returns null when the bit is not in the mask, so that string concatenation skips it.
        /// </summary>
        static string GetSingleLockingCode(uint lockSelectors, uint lockSelector, string commonName, System.Action<com.sntl.licensing.Attribute> SetAppContext)
        {
            var single = GetFormattedLockingCode(lockSelectors, lockSelector, commonName, SetAppContext);
            if (!string.IsNullOrWhiteSpace(single))
                return "Single code: " + single + System.Environment.NewLine;
            return null;
        }

    }
}
