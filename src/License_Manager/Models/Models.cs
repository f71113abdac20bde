/*
 * Data classes of the program. licenseInformation is the one built from server XML: it reads each
 * child element of a feature, and absent elements become null, empty text, zero or false. It also
 * pulls the product key out of the license string. The other classes hold license file lines,
 * activations, activated features, activation worker input and usage log records, filled by their
 * callers. usageInformation adds two computed views of its raw fields for display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using LicensingShared;

namespace License_Manager
{
    /// <summary>
    /// One feature of the license server, read from its feature XML: either a &lt;feature&gt;
    /// element or a reply that holds one.
    /// </summary>
    public class licenseInformation
    {
        public string featureName { get; set; }
        public string featureVersion { get; set; }
        /// <summary>
        /// Zero when the element is missing; the XML conversion throws FormatException on text that
        /// is not an integer.
        /// </summary>
        public int numberOfLicenses { get; set; }
        /// <summary>
        /// CheckForActiveClientsAndRestartService prompts for a server restart only when this is
        /// above zero.
        /// </summary>
        public int licensesInUse { get; set; }
        public bool isCommuterLicense { get; set; }
        public bool isCommutedLicense { get; set; }
        public string expirationDate { get; set; }
        public uint lockingSelectors { get; set; }
        /// <summary>
        /// Empty rather than null when missing, which IsUpdateAvailable treats as not activated
        /// through the activation server.
        /// </summary>
        public string aid { get; set; }
        public string productKey { get; set; }
        /// <summary>
        /// Stays null when missing; DeleteLicenseHelper then sends an empty hash and never queues
        /// it for a retry.
        /// </summary>
        public string licenseHash { get; set; }
        public string licenseString { get; set; }
        public bool licenseInfoVendorGS { get; set; }
        public bool licenseUpdateAvailable { get; set; }
        public bool errorRequesting { get; set; }
        public string errorRequestInfo { get; set; }

        public licenseInformation(XElement feature)
        {
            // A reply wrapping the feature is narrowed to its first <feature> descendant; with
            // none, the element itself is read, so every field falls back to its default.
            if (feature.Name != "feature")
                feature = feature.Descendants("feature").FirstOrDefault() ?? feature;
            featureName = (string)feature.Element("featureName");
            featureVersion = (string)feature.Element("featureVersion");
            numberOfLicenses = (int?)feature.Element("numberOfLicenses") ?? 0;
            licensesInUse = (int?)feature.Element("licensesInUse") ?? 0;
            // The boolean conversion accepts "true", "false", "1" and "0", and throws on other
            // text.
            isCommuterLicense = (bool?)feature.Element("commuterLicense") ?? false;
            isCommutedLicense = (bool?)feature.Element("commuted") ?? false;
            expirationDate = (string)feature.Element("expirationDate");
            lockingSelectors = (uint?)feature.Element("lockingCriteria") ?? 0;
            aid = (string)feature.Element("activationId") ?? "";
            licenseHash = (string)feature.Element("licenseHash");
            licenseString = (string)feature.Element("licenseString") ?? "";
            // The product key travels in the license string, as GetAllLicenseKeys appends it.
            int pkIndex = licenseString.IndexOf("##PKID=");
            // Seven is the length of "##PKID=", so the key is the rest of the line, trimmed; for
            // "... ##PKID=ABC " it is "ABC".
            productKey = pkIndex >= 0 ? licenseString.Substring(pkIndex + 7).Trim() : "";
            // Set only when the license string contains one fixed vendor marker text.
            licenseInfoVendorGS = licenseString.Contains("DrameLia_LLC");
        }
    }

    /// <summary>One license string of the license file.</summary>
    public class licStringInformation
    {
        public string AID { get; set; }
        public string PKID { get; set; }
        public string featureName { get; set; }
        public string featureVersion { get; set; }
        public string licString { get; set; }
    }

    /// <summary>One activation at the activation server with its license strings.</summary>
    public class activationDetails
    {
        public string AID { get; set; }
        public string PKID { get; set; }
        public string productName { get; set; }
        public string productVersion { get; set; }
        public string actDate { get; set; }
        public SharedUtils.ActivationState state { get; set; }
        public List<licStringInformation> licDetails { get; set; }
    }

    /// <summary>One activated feature, listed after an activation.</summary>
    public class lineItemDetails
    {
        public string productName { get; set; }
        public string productVersion { get; set; }
        public string featureName { get; set; }
        public string featureVersion { get; set; }

        /// <summary>
        /// Copies the four names as given; none is checked for null.
        /// </summary>
        public lineItemDetails(string productName, string productVersion, string featureName, string featureVersion)
        {
            this.productName = productName;
            this.productVersion = productVersion;
            this.featureName = featureName;
            this.featureVersion = featureVersion;
        }
    }

    /// <summary>What the activation worker needs; thisComputer is false for another computer.</summary>
    public class activationParameters
    {
        public Utils.lockSelectors lockSelector;
        public string lockingCode;
        public string activationCode;
        public bool thisComputer;

        /// <summary>
        /// Stores the values as given; callers must supply lockingCode and activationCode
        /// themselves.
        /// </summary>
        public activationParameters(Utils.lockSelectors lockSelector, string lockingCode, string activationCode, bool thisComputer)
        {
            this.lockSelector = lockSelector;
            this.lockingCode = lockingCode;
            this.activationCode = activationCode;
            this.thisComputer = thisComputer;
        }
    }

    /// <summary>One record of the usage log; usageTime is in seconds.</summary>
    public class usageInformation
    {
        public string featureName { get; set; }
        public string featureVersion { get; set; }
        public string dayOfWeek { get; set; }
        public DateTime dateOfTransaction { get; set; }
        public DateTime timeOfDay { get; set; }
        public usageTransactionType usageTransaction { get; set; }
        public int keysInUse { get; set; }
        public int usageTime { get; set; }
        public string userName { get; set; }
        public string hostName { get; set; }
        public string lmLibVersion { get; set; }
        public int numberOfLicenses { get; set; }
        public string logComments { get; set; }

        /// <summary>
        /// Divides by 60.0 so partial minutes are kept: 90 seconds give 1.5.
        /// </summary>
        public double usageTimeMinutes => usageTime / 60.0;

        /// <summary>
        /// Reads the Description attribute of the enum member by reflection and falls back to the
        /// member's name when the member has none.
        /// </summary>
        public string usageTransactionDescription =>
            (typeof(usageTransactionType).GetField(usageTransaction.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute)?.Description
            ?? usageTransaction.ToString();
    }
}
