// Stand-in for the Sentinel RMS SDK core API (SentinelRMSCore): the licence server holds no
// licences, so every seat and commuter call is refused; the usage-log calls do real work on a
// plain-text usage log (13 comma-separated fields a line).
//
// Error codes used here:
//   10   contact server not reachable
//   18   no licence is available for the feature (LSRequest, VLSgetAndInstallCommuterCode)
//   19   invalid licence handle (LSRelease, LSUpdate: no handle is ever granted)
//   20   no commuter licence is checked out (VLSuninstallAndReturnCommuterCode)
//   220  usage file cannot be read (missing or unreadable)
//   221  decrypt options have no "-c <file>"
//   222  decrypt output or summary file cannot be written
//   223  malformed records in usage file (VLSusageAuthenticate)
//   224  no usage records to decrypt (VLSusageFileDecrypt)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using com.sntl.licensing;
using SentinelRMSCore.RMSException;
using SentinelRMSCore.Structs;

namespace SentinelRMSCore
{
    public static class Constants
    {
        public const uint RMS_SUCCESS = 0;
    }

    public class RMSDKCore
    {
        private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");
        private string contactServer = "localhost";

        public RMSDKCore()
        {
        }

        public uint VLSerrorHandle(int flag)
        {
            return Constants.RMS_SUCCESS;
        }

        public uint VLSinitialize()
        {
            return Constants.RMS_SUCCESS;
        }

        public uint VLScleanup()
        {
            return Constants.RMS_SUCCESS;
        }

        public uint VLSsetContactServer(string server)
        {
            contactServer = ContactServer.Normalize(server);
            return Constants.RMS_SUCCESS;
        }

        private void CheckServer()
        {
            if (!ContactServer.IsReachable(contactServer))
            {
                throw new RMSLicenseCoreException(10, "Server not reachable: " + contactServer);
            }
        }

        public uint LSRequest(string licenseSystem, string publisherName, string featureName, string version,
            ref uint unitsReqd, string logComment, ref object challenge, ref int licenseHandle)
        {
            CheckServer();
            throw new RMSLicenseCoreException(18, "No license is available for UNKNOWN");
        }

        public uint LSRelease(int licenseHandle, uint unitsConsumed, string logComment)
        {
            CheckServer();
            throw new RMSLicenseCoreException(19, "Invalid license handle " + licenseHandle);
        }

        public uint LSUpdate(int licenseHandle, string logComment)
        {
            CheckServer();
            throw new RMSLicenseCoreException(19, "Invalid license handle " + licenseHandle);
        }

        public uint VLSgetAndInstallCommuterCode(string featureName, string version, ref uint clProperties,
            ref int durationHours, ref int reserved, string comment, ref object pID)
        {
            CheckServer();
            throw new RMSLicenseCoreException(18, "No license is available for UNKNOWN");
        }

        public uint VLSuninstallAndReturnCommuterCode(string featureName, string version, string comment)
        {
            CheckServer();
            throw new RMSLicenseCoreException(20, "No commuter license is checked out for UNKNOWN");
        }

        public uint VLSusageAuthenticate(string usageFile, ref VLSerrorLine[] errors)
        {
            string[] lines = ReadUsageFile(usageFile);
            var bad = new List<VLSerrorLine>();
            for (int i = 0; i < lines.Length; i++)
            {
                string problem = CheckRecord(lines[i]);
                if (!string.IsNullOrEmpty(problem))
                {
                    bad.Add(new VLSerrorLine { lineNumber = i + 1, line = lines[i], error = problem });
                }
            }
            errors = bad.ToArray();
            if (bad.Count > 0)
            {
                throw new RMSLicenseCoreException(223, bad.Count + " malformed records in usage file");
            }
            return Constants.RMS_SUCCESS;
        }

        public uint VLSusageFileDecrypt(string usageFile, string options, string errorFile)
        {
            Match m = Regex.Match(options ?? "", @"(?:^|\s)-c\s+(?:""([^""]*)""|(\S+))");
            if (!m.Success)
            {
                throw new RMSLicenseCoreException(221, "Missing option -c <output file>");
            }
            string outputFile = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            string[] lines = ReadUsageFile(usageFile);
            var records = new List<string>();
            var skipped = new List<int>();
            int read = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string problem = CheckRecord(lines[i]);
                if (problem == "")
                {
                    continue;
                }
                read++;
                if (problem == null)
                {
                    records.Add(lines[i]);
                }
                else
                {
                    skipped.Add(i + 1);
                }
            }
            var summary = new StringBuilder();
            summary.AppendLine("Usage file: " + usageFile);
            summary.AppendLine("Records read: " + read);
            summary.AppendLine("Records written: " + records.Count);
            summary.AppendLine("Records skipped: " + skipped.Count
                + (skipped.Count > 0 ? " (lines " + string.Join(", ", skipped) + ")" : ""));
            try
            {
                WriteFile(errorFile, summary.ToString());
                WriteFile(outputFile, records.Count > 0 ? string.Join(Environment.NewLine, records) + Environment.NewLine : "");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                throw new RMSLicenseCoreException(222, "Cannot write output: " + e.Message);
            }
            if (records.Count == 0)
            {
                throw new RMSLicenseCoreException(224, "No usage records to decrypt");
            }
            return Constants.RMS_SUCCESS;
        }

        private static string[] ReadUsageFile(string usageFile)
        {
            try
            {
                return File.ReadAllLines(usageFile);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                throw new RMSLicenseCoreException(220, "Cannot read usage file " + usageFile + ": " + e.Message);
            }
        }

        private static void WriteFile(string path, string text)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(path, text);
        }

        // Fields: feature, version, weekday, date, time, transaction, keys, usage time, user, host,
        // library version, licences, comment. Returns null when well formed, "" for an empty line
        // (skipped), else what is wrong.
        private static string CheckRecord(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return "";
            }
            string[] f = line.Split(',');
            if (f.Length != 13)
            {
                return "expected 13 fields, found " + f.Length;
            }
            if (f[0].Trim().Length == 0)
            {
                return "feature is empty";
            }
            if (!DateTime.TryParse(f[3], EnUs, DateTimeStyles.AllowWhiteSpaces, out _))
            {
                return "invalid date '" + f[3] + "'";
            }
            if (!DateTime.TryParse(f[4], EnUs, DateTimeStyles.AllowWhiteSpaces, out _))
            {
                return "invalid time '" + f[4] + "'";
            }
            if (f[5].Trim().Length == 0)
            {
                return "transaction is empty";
            }
            if (!int.TryParse(f[6], NumberStyles.Integer, EnUs, out _))
            {
                return "keys is not an integer";
            }
            if (!int.TryParse(f[7], NumberStyles.Integer, EnUs, out _))
            {
                return "usage time is not an integer";
            }
            if (!int.TryParse(f[11], NumberStyles.Integer, EnUs, out _))
            {
                return "licences is not an integer";
            }
            return null;
        }
    }
}

namespace SentinelRMSCore.RMSException
{
    public class RMSLicenseCoreException : Exception
    {
        private readonly uint errorCode;

        public RMSLicenseCoreException(uint errorCode, string message) : base(message)
        {
            this.errorCode = errorCode;
        }

        public uint getErrorCode()
        {
            return errorCode;
        }

        public string getErrorMessage()
        {
            return Message;
        }
    }
}

namespace SentinelRMSCore.Structs
{
    public class VLSerrorLine
    {
        public int lineNumber;
        public string line;
        public string error;
    }
}
