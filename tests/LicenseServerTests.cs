/*
 * Runs Utils' license-server calls against the com.sntl.licensing classes. There the server holds
 * no licenses, refuses every install and uninstall, and throws 210010 for a server it cannot
 * reach. Each test starts from localhost and an empty retry list, because Settings.Default is
 * shared by every test and xUnit builds a new instance per test. Deleting is checked both ways: a
 * license the server does not hold counts as gone, while an unreachable server leaves its hash
 * queued.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using com.sntl.licensing;
using License_Manager.Properties;
using LicensingShared;
using Xunit;

namespace License_Manager.Tests
{
    /// <summary>The license server through Utils, against the SDK stand-in.</summary>
    public class LicenseServerTests
    {
        /// <summary>
        /// Names under the .invalid top-level domain are reserved and never resolve, so this server
        /// cannot be reached.
        /// </summary>
        const string unreachable = "license-server.invalid";

        static licenseInformation License(string hash, int inUse = 0) => new licenseInformation(XElement.Parse(
            "<feature><featureName>FEAT</featureName><featureVersion>A</featureVersion><licensesInUse>" + inUse +
            "</licensesInUse><licenseHash>" + hash + "</licenseHash></feature>"));

        public LicenseServerTests()
        {
            Settings.Default.licenseServerAddress = "localhost";
            Settings.Default.hashesToDelete = "";
        }

        [Fact]
        public void LocalServerRunsHoldsNoLicensesAndIsNotOlderThanTheProgram()
        {
            Assert.True(Utils.licenseManagerRunning("localhost"));
            Assert.Empty(Utils.getFeatures());
            // The server reports its library assembly's version, which must not be below the
            // program's.
            Assert.True(Utils.GetLicManagerVersion() >= Utils.GetLicAdminRMSVersion());
        }

        [Fact]
        public void UnreachableServerIsNotRunningAndGivesNoFeatures()
        {
            Assert.False(Utils.licenseManagerRunning(unreachable));
            Settings.Default.licenseServerAddress = unreachable;
            Assert.Null(Utils.GetLicManagerVersion());
            // The failure comes out as the context's 210010 rather than as an empty list.
            Assert.Equal(210010, Assert.Throws<LicensingException>(() => Utils.getFeatures()).getStatusCode());
        }

        [Fact]
        public void InstallingALicenseStringIsRefusedAsInvalid()
        {
            var server = Utils.InitializeContactServer("localhost");
            var refusal = Assert.Throws<LicensingException>(() => server.install("v1 FEAT A DrameLia_LLC##PKID=x"));
            Assert.Equal(210092, refusal.getStatusCode());
            // The status message shown to the user names the code.
            Assert.Contains("210092", Utils.GetStatusMessage(refusal));
        }

        [Fact]
        public void DeletingALicenseTheServerDoesNotHoldCountsAsDeleted()
        {
            Utils.DeleteLicenseHelper(License("H1"), true);
            // The server's license-not-found answer is taken as deleted, so no hash is kept for a
            // retry.
            Assert.Equal("", Settings.Default.hashesToDelete);
        }

        [Fact]
        public void FailedDeleteKeepsTheHashOnceForTheRetryOrThrows()
        {
            Settings.Default.licenseServerAddress = unreachable;
            Utils.DeleteLicenseHelper(License("H1"), true);
            Utils.DeleteLicenseHelper(License("H1"), true);
            Utils.DeleteLicenseHelper(License("H2"), true);
            // A hash is stored once, and hashes are joined with semicolons: H1 twice and then H2
            // gives H1;H2. With false, the failure is thrown instead of queued.
            Assert.Equal("H1;H2", Settings.Default.hashesToDelete);
            Assert.Throws<LicensingException>(() => Utils.DeleteLicenseHelper(License("H3"), false));
        }

        [Fact]
        public void NoSeatInUseLetsTheDeleteGoOn()
        {
            // With zero licenses in use there are no clients to wait for.
            Assert.True(Utils.CheckForActiveClientsAndRestartService(License("H1"), "text"));
        }

        [Fact]
        public void LockingCodeIsNineteenCharactersInGroupsOfFour()
        {
            string code = Utils.getSpacedOutLockingCode(Utils.lockSelectors.LOCK_HOSTNAME);
            Assert.Matches(new Regex("^[0-9A-F]{4}( [0-9A-F]{4}){3}$"), code);
            // Repeated calls with one selector give the same code, and the code changes when the
            // selector changes.
            Assert.Equal(code, Utils.getSpacedOutLockingCode(Utils.lockSelectors.LOCK_HOSTNAME));
            Assert.NotEqual(code, Utils.getSpacedOutLockingCode(Utils.lockSelectors.LOCK_HOSTNAME | Utils.lockSelectors.LOCK_IP));
        }

        [Fact]
        public void CriterionTheMachineCannotGiveIsUnableToGetCode()
        {
            Assert.Throws<LicensingException>(() => Utils.getSpacedOutLockingCode(Utils.lockSelectors.LOCK_IDPROM));
            Assert.Equal("0001: unable to get code (IDProm)", SharedUtils.GetFormattedLockingCode(15775u, 1u, "IDProm"));
            Assert.Equal("", SharedUtils.GetFormattedLockingCode(15775u, 32u, "not in the mask"));
            var makeup = SharedUtils.GetLockingCodeMakeup(9u, null).Split('\n').Select(line => line.Trim()).ToArray();
            Assert.StartsWith("Single code: 0008: ", makeup[0]);
            Assert.Equal("Single code: 0001: unable to get code (IDProm)", makeup[1]);
        }
    }
}
