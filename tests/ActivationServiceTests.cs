/*
 * Runs the activation-service calls of EMSsite and Utils against TestServer listeners. Each test
 * checks what the call sends and how a failure comes back. Tests that go through Utils open their
 * listener on the port of the configured httpsPath, so the program's own address reaches it.
 * Closing that listener turns the same call into an unreachable one. Every reply is a refusal, an
 * empty body or a bare state, so no license is ever received.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Xml.Linq;
using LicensingShared;
using Xunit;

namespace License_Manager.Tests
{
    /// <summary>
    /// The activation service calls, against a listener on 127.0.0.1 that refuses and against
    /// none. No test answers with a license.
    /// </summary>
    public class ActivationServiceTests
    {
        /// <summary>
        /// A feature that counts as activated: each call gives a fresh activation ID, and the
        /// license string carries the product key PK1 after ##PKID=.
        /// </summary>
        static licenseInformation Activated() => new licenseInformation(XElement.Parse(
            "<feature><featureName>FEAT</featureName><activationId>" + Guid.NewGuid() +
            "</activationId><licenseString>v1 FEAT A##PKID=PK1</licenseString></feature>"));

        [Fact]
        public void EmsSiteSendsTheProductKeyAsBasicAuthAndReadsTheReply()
        {
            using (var server = new TestServer(200, "<reply><state>ACTIVATED</state></reply>"))
            {
                var reply = new EMSsite().HttpGet(new UriBuilder(server.Url + "ems/api/v5/productKeys/PK1"), "PK1");
                Assert.Equal("ACTIVATED", (string)reply.Root.Element("state"));
                // The product key goes out as Basic credentials with the user name pkId,
                // ASCII-encoded and then Base64.
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("pkId:PK1")), server.Authorization);
                Assert.Equal("application/xml", server.Accept);
            }
        }

        [Fact]
        public void EmsSitePostsXmlAndGivesNullForAnEmptyReply()
        {
            using (var server = new TestServer(200))
            {
                // An empty second argument sends no credentials, and a reply with no body gives
                // null instead of a parsed document.
                Assert.Null(new EMSsite().HttpPost(new UriBuilder(server.Url + "ems/x"), "", "<revocation/>"));
                Assert.Equal("POST", server.Method);
                Assert.Equal("<revocation/>", server.Body);
                // StartsWith is used because a charset may follow the media type.
                Assert.StartsWith("text/xml", server.ContentType);
                Assert.Null(server.Authorization);
            }
        }

        [Fact]
        public void EmsSiteTurnsAnErrorStatusIntoHttpEx()
        {
            using (var server = new TestServer(404, "no such key"))
            {
                // A 404 comes back as an HttpEx that holds the status and the reply body, not as a
                // document.
                var error = Assert.Throws<EMSsite.HttpEx>(() => new EMSsite().HttpGet(new UriBuilder(server.Url), "PK1"));
                Assert.Equal(HttpStatusCode.NotFound, error.ExceptionCode);
                Assert.Contains("no such key", error.Message);
            }
        }

        [Fact]
        public void ProductKeyLoginReportsRefusalAndAnUnreachableService()
        {
            using (var server = new TestServer(401, port: TestServer.HttpsPathPort()))
            {
                var login = Utils.LoginByPkId("PK1");
                Assert.False(login.Item1);
                // The refusal is reported as false, with a message that carries the status code,
                // once the request has reached the product-key path.
                Assert.Contains("401", login.Item2);
                Assert.Equal("/ems/api/v5/productKeys/PK1", server.Path);
            }
            // The listener is closed by now, so the same login cannot connect.
            var offline = Utils.LoginByPkId("PK1");
            Assert.False(offline.Item1);
            Assert.StartsWith("Cannot communicate", offline.Item2);
        }

        [Fact]
        public void ActivationServerIsValidOnlyWhenItAnswersWithSuccess()
        {
            using (var refusing = new TestServer(503))
                Assert.False(Utils.isValidActServer(refusing.Url + "ems/"));
            // NoServer gives a port that was free a moment ago, so the connection is refused.
            Assert.False(Utils.isValidActServer(TestServer.NoServer() + "ems/"));
            using (var answering = new TestServer(200))
                Assert.True(Utils.isValidActServer(answering.Url + "ems/"));
        }

        [Fact]
        public async System.Threading.Tasks.Task UpdateCheckNeedsAnActivationAndReportsARefusalAsAnError()
        {
            // Without an activation ID nothing is asked of the service: there is no update, and
            // the reason is only informational.
            var notActivated = Utils.IsUpdateAvailable(new licenseInformation(XElement.Parse("<feature><featureName>OTHER</featureName></feature>")));
            Assert.False(notActivated.NeedsUpdate);
            Assert.Equal(Utils.MessageType.Info, notActivated.ReasonMessageType);
            using (var server = new TestServer(403, port: TestServer.HttpsPathPort()))
            {
                var refused = Utils.IsUpdateAvailable(Activated());
                Assert.False(refused.NeedsUpdate);
                Assert.Equal(Utils.MessageType.Error, refused.ReasonMessageType);
                // A refused check leaves the last-checked list empty.
                await Utils.SetLicenseUpdateStatusesAsync(new List<licenseInformation> { Activated() });
                Assert.Empty(Utils.getLastCheckedLicenseUpdateAvailable());
            }
        }
    }
}
