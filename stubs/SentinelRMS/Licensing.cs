// Stand-in for the Sentinel RMS SDK (com.sntl.licensing): an application context talking to a
// licence server that holds no licences. It answers information queries truthfully and refuses
// every install and uninstall.
//
// Status codes used here:
//   210010  contact server not reachable (not NO-NET, not this machine, or cannot be resolved)
//   210051  a locking criterion asked for is not available on this machine (or selector is 0)
//   210052  the scope of a lock-code query has no decimal <lockSelector>
//   210060  unknown query
//   210092  not a valid license string (every install)
//   210140  license not found (every uninstall)
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;

namespace com.sntl.licensing
{
    public class Attribute : IDisposable
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public Attribute()
        {
        }

        public void set(string name, string value)
        {
            values[name] = value;
        }

        internal string get(string name)
        {
            return values.TryGetValue(name, out string value) ? value : null;
        }

        public void Dispose()
        {
            values.Clear();
        }
    }

    public static class LicensingConstants
    {
        public const string SNTL_QUERY_LOCK_CODE_INFO_LATEST = "SNTL_QUERY_LOCK_CODE_INFO_LATEST";
        public const string SNTL_QUERY_FEATURE_INFO_LATEST = "SNTL_QUERY_FEATURE_INFO_LATEST";
        public const string SNTL_QUERY_SERVER_INFO_LATEST = "SNTL_QUERY_SERVER_INFO_LATEST";
        public const string SNTL_ATTR_APPCONTEXT_CONTACT_SERVER = "contact_server";
    }

    public class LicensingException : Exception
    {
        private readonly int statusCode;

        public LicensingException(int statusCode, string message) : base(message)
        {
            this.statusCode = statusCode;
        }

        public int getStatusCode()
        {
            return statusCode;
        }
    }

    public static class LicensingAPI
    {
        public static void cleanup()
        {
            // Nothing is held between calls, so there is nothing to free.
        }
    }

    public class ApplicationContext : IDisposable
    {
        private readonly string server;

        public ApplicationContext(Attribute attr)
        {
            server = ContactServer.Normalize(attr?.get(LicensingConstants.SNTL_ATTR_APPCONTEXT_CONTACT_SERVER));
            if (!ContactServer.IsReachable(server))
            {
                throw new LicensingException(210010, "Licence server not reachable: " + server);
            }
        }

        public string getInfo(string scope, string query)
        {
            if (query == LicensingConstants.SNTL_QUERY_LOCK_CODE_INFO_LATEST)
            {
                Match m = Regex.Match(scope ?? "", @"<lockSelector>\s*(\d+)\s*</lockSelector>");
                if (!m.Success || !long.TryParse(m.Groups[1].Value, out long selector))
                {
                    throw new LicensingException(210052, "The scope has no valid lockSelector");
                }
                string code = LockingCode.Compute(selector);
                return "<lockCodeInfo><lockSelector>" + selector + "</lockSelector><value>" + code
                    + "</value></lockCodeInfo>";
            }
            if (query == LicensingConstants.SNTL_QUERY_FEATURE_INFO_LATEST)
            {
                // The server holds no licences: the list of features is empty.
                return "<sentinelInfo></sentinelInfo>";
            }
            if (query == LicensingConstants.SNTL_QUERY_SERVER_INFO_LATEST)
            {
                Version version = typeof(ApplicationContext).Assembly.GetName().Version;
                return "<serverInfo><version>" + version + "</version><host>"
                    + SecurityElement.Escape(Dns.GetHostName()) + "</host></serverInfo>";
            }
            throw new LicensingException(210060, "Unknown query: " + query);
        }

        public void install(string licenseString)
        {
            throw new LicensingException(210092, "Not a valid license string");
        }

        public string uninstall(string uninstallXml)
        {
            throw new LicensingException(210140, "License not found");
        }

        public void Dispose()
        {
        }
    }
}
