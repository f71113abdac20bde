// Stand-in for the Sentinel RMS SDK initialisation API (SentinelRMSInit): standalone
// initialisation prepares nothing that grants a licence.
using System;

namespace SentinelRMSInit
{
    public class RMSDKInit
    {
        public uint sntlInitStandaloneSystem(string guid, string featureName, string version)
        {
            return 0u;
        }
    }
}

namespace SentinelRMSInit.RMSException
{
    public class RMSLicenseInitializationException : Exception
    {
        private readonly uint errorCode;

        public RMSLicenseInitializationException(uint code, string message) : base(message)
        {
            errorCode = code;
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
