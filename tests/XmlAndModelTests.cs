/*
 * Checks how the program turns XML and text into its models. The inputs are feature elements from
 * the license server, the license file named by LSERVRC, the activation service's product-key
 * reply, activation state names, usage records, the start-page enum list and XPath lookups. Every
 * input is built inside the test, so nothing here reaches a server. Most tests pair a full input
 * with one that lacks the element, to pin down what a missing value gives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using License_Manager.Extensions;
using LicensingShared;
using LicensingUI;
using Xunit;

namespace License_Manager.Tests
{
    /// <summary>What the program reads from the license server, the license file, the activation service's replies and the usage log.</summary>
    public class XmlAndModelTests
    {
        /// <summary>
        /// Two fixed activation IDs let the grouping and the parsed values be compared exactly.
        /// </summary>
        const string aid1 = "11111111-2222-3333-4444-555555555555", aid2 = "66666666-7777-8888-9999-000000000000";

        [Fact]
        public void FeatureXmlBecomesLicenseInformation()
        {
            var features = XElement.Parse(@"<sentinelInfo>
                <feature><featureName>FEAT</featureName><featureVersion>A</featureVersion><numberOfLicenses>10</numberOfLicenses>
                  <licensesInUse>3</licensesInUse><commuterLicense>true</commuterLicense><lockingCriteria>8208</lockingCriteria>
                  <activationId>" + aid1 + @"</activationId><licenseHash>H1</licenseHash>
                  <licenseString>v1 FEAT A DrameLia_LLC##PKID=PK1</licenseString></feature>
                <feature><featureName>OTHER</featureName><licenseString>v1 OTHER A Vendor</licenseString></feature>
              </sentinelInfo>").Descendants("feature").Select(f => new licenseInformation(f)).ToList();
            var feat = features[0];
            // Numbers and the commuter flag are parsed from text; a commuter license is not
            // thereby a commuted one.
            Assert.Equal(("FEAT", "A", 10, 3, true, false), (feat.featureName, feat.featureVersion, feat.numberOfLicenses, feat.licensesInUse, feat.isCommuterLicense, feat.isCommutedLicense));
            // The product key is the text after ##PKID= in the license string, and lockingCriteria
            // is read as an unsigned number.
            Assert.Equal((8208u, aid1, "PK1", "H1", true), (feat.lockingSelectors, feat.aid, feat.productKey, feat.licenseHash, feat.licenseInfoVendorGS));
            // A feature that lacks these elements gives empty strings, not null.
            Assert.Equal(("", "", false), (features[1].productKey, features[1].aid, features[1].licenseInfoVendorGS));
            // Revoke passes the whole single-feature reply.
            Assert.Equal("FEAT", new licenseInformation(XElement.Parse("<sentinelInfo><feature><featureName>FEAT</featureName></feature></sentinelInfo>")).featureName);
        }

        [Fact]
        public void LicenseFileIsGroupedByActivationId()
        {
            string file = Path.GetTempFileName();
            // A comment line and a blank line sit among three license lines, to show that only
            // license lines are read.
            File.WriteAllLines(file, new[] {
                "# comment", "v1 FEAT A " + aid1 + " DrameLia_LLC##PKID=PK1", "",
                "v1 FEAT-1 A " + aid1 + " DrameLia_LLC##PKID=PK1", "v1 OTHER B " + aid2 + " DrameLia_LLC##PKID=PK2" });
            // The reader finds the file through LSERVRC; the finally block clears it so that no
            // later test reads this file.
            Environment.SetEnvironmentVariable("LSERVRC", file);
            try
            {
                List<IGrouping<string, licStringInformation>> aIds = null;
                List<licStringInformation> licDetails = null;
                Utils.getAIDListFromLicenseFile(ref aIds, ref licDetails);
                Assert.Equal(new[] { "FEAT", "FEAT-1", "OTHER" }, licDetails.Select(l => l.featureName));
                // Groups keep the order in which they first appear, and the first ID holds both
                // FEAT and FEAT-1.
                Assert.Equal(new[] { aid1, aid2 }, aIds.Select(g => g.Key));
                Assert.Equal(2, aIds[0].Count());
                // Version is the third space-separated field, and PKID comes from the suffix.
                Assert.Equal(("B", "PK2"), (licDetails[2].featureVersion, licDetails[2].PKID));
            }
            finally
            {
                Environment.SetEnvironmentVariable("LSERVRC", null);
                File.Delete(file);
            }
        }

        /// <summary>
        /// Two FEAT entries with different versions and attributes, and a license key that is only
        /// a space.
        /// </summary>
        static readonly XDocument productKeyReply = XDocument.Parse(@"<productKey>
              <commonLicenseAttribute><name>PRIMARY_1_CRITERIA</name><value>2010</value></commonLicenseAttribute>
              <itemProductFeature><nameVersion><name>FEAT</name><version>B</version></nameVersion><attribute><name>END_DATE</name><value>2020-01-01</value></attribute></itemProductFeature>
              <itemProductFeature><nameVersion><name>FEAT</name><version>A</version></nameVersion><attribute><name>END_DATE</name><value>2030-01-01</value></attribute></itemProductFeature>
              <licenseKey><key>v1 FEAT A key1</key></licenseKey><licenseKey><key> </key></licenseKey><licenseKey><key>v1 FEAT-1 A key2</key></licenseKey>
            </productKey>");

        [Fact]
        public void ActivationReplyGivesCriteriaAttributesAndKeys()
        {
            Assert.Equal("2010", SharedXmlHelpers.GetLockingCriteria(productKeyReply));
            // Of the two FEAT entries, the value from the version A entry is expected; an unknown
            // feature gives null.
            Assert.Equal("2030-01-01", SharedXmlHelpers.GetAttributeForFeature(productKeyReply, "FEAT", "END_DATE"));
            Assert.Null(SharedXmlHelpers.GetAttributeForFeature(productKeyReply, "NONE", "END_DATE"));
            // Each non-blank key gets ##PKID= and the product key, then CRLF, and the blank key is
            // dropped. Without a product key, no suffix is added.
            Assert.Equal("v1 FEAT A key1##PKID=PK1\r\nv1 FEAT-1 A key2##PKID=PK1\r\n", SharedXmlHelpers.GetAllLicenseKeys(productKeyReply, "PK1"));
            Assert.Equal("v1 FEAT A key1\r\n", SharedXmlHelpers.GetAllLicenseKeys(XDocument.Parse("<r><licenseKey><key>v1 FEAT A key1</key></licenseKey></r>")));
        }

        [Fact]
        public void LicenseKeyPutsTheChosenFeatureFirstOrGivesNothing()
        {
            string keys = "v1 FEAT-1 A key2\r\nv1 FEAT A key1\r\n";
            // The line that starts with the chosen feature and version comes first, followed by
            // the other line; a feature that is not present gives an empty string.
            Assert.Equal("v1 FEAT A key1\r\r\nv1 FEAT-1 A key2", SharedUtils.GetLicenseKeyFeatureFirst(keys, "FEAT A"));
            Assert.Equal("", SharedUtils.GetLicenseKeyFeatureFirst(keys, "NONE A"));
        }

        [Fact]
        public void ActivationStatesAreReadExactly()
        {
            Assert.Equal(SharedUtils.ActivationState.Renew_Available, SharedUtils.StringToActivationState("RENEW_AVAILABLE"));
            Assert.Equal(SharedUtils.ActivationState.Rehosted, SharedUtils.StringToActivationState("REHOSTED"));
            // Names match only in upper case; lower case and null both give None.
            Assert.Equal(SharedUtils.ActivationState.None, SharedUtils.StringToActivationState("activated"));
            Assert.Equal(SharedUtils.ActivationState.None, SharedUtils.StringToActivationState(null));
        }

        [Fact]
        public void UsageRecordGivesMinutesAndTheTransactionDescription()
        {
            var record = new usageInformation { usageTime = 90, usageTransaction = usageTransactionType.commuterCheckOut };
            // The time is divided by 60, so 90 becomes 1.5 minutes.
            Assert.Equal(1.5, record.usageTimeMinutes);
            Assert.Equal("License checked out", record.usageTransactionDescription);
        }

        [Fact]
        public void StartPageListNamesEveryViewByItsDescription()
        {
            // ProvideValue works with a null service provider and gives the enum's members, each
            // paired with its description text.
            var views = (EnumExt.EnumerationMember[])new EnumExt(typeof(eViews)).ProvideValue(null);
            Assert.Contains(views, v => (eViews)v.Value == eViews.statusNetwork);
            Assert.Equal("Usage information", views.Single(v => (eViews)v.Value == eViews.usage).Description);
            // A type that is not an enum is refused when the extension is built.
            Assert.Throws<ArgumentException>(() => new EnumExt(typeof(string)));
        }

        [Fact]
        public void EmsUtilReadsNodesAndAttributesOrSaysWhatIsMissing()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<entitlement id=\"42\"><state>ACTIVATED</state></entitlement>");
            Assert.Equal("ACTIVATED", EMSutil.GetValueFromXmlNode(doc, "/entitlement/state"));
            Assert.Equal("42", EMSutil.GetValueFromXmlAttribute(doc, "/entitlement", "id"));
            // Missing nodes, missing attributes and a null document give error text instead of
            // null or an exception.
            Assert.Equal("Error getting value from /entitlement/none", EMSutil.GetValueFromXmlNode(doc, "/entitlement/none"));
            Assert.Equal("Error getting attribute from /entitlement", EMSutil.GetValueFromXmlAttribute(doc, "/entitlement", "none"));
            Assert.Equal("Error: xml doc is null", EMSutil.GetValueFromXmlNode(null, "/x"));
        }
    }
}
