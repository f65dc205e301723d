/*
 * Checks the offline activation files of both License and Activate messages. Request and response
 * files round-trip, and a response passes for its code and PC but fails for others and once a
 * time-boxed code's period is over. Edited or incomplete files are refused, and each test works in
 * its own temp folder.
 */
using System;
using System.IO;
using System.Xml;
using License;
using Activate;
using Xunit;

namespace Security.Tests {
    public class OfflineFilesTests : IDisposable {
        private const string CODE = "ABCD-EFGH-T30";
        /// <summary>
        /// xUnit makes a new instance per test and calls Dispose after it, so each test gets a
        /// fresh folder that is deleted with all its files.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() {
            Directory.Delete(_dir, true);
        }

        private string PathOf(string name) {
            return Path.Combine(_dir, name);
        }

        // Rewrites one element of a saved file: a new text, or none to drop it.
        private void Edit(string path, string element, string text) {
            var doc = new XmlDocument();
            doc.Load(path);
            // Only the first element of that name changes; if none exists, node is null and the
            // next use throws NullReferenceException.
            XmlNode node = doc.GetElementsByTagName(element)[0];
            if (text == null) {
                node.ParentNode.RemoveChild(node);
            } else {
                node.InnerText = text;
            }
            doc.Save(path);
        }

        /// <summary>
        /// Saves an answer tied to an ActivationRequest for code and PC1 and reads it back from
        /// disk, so every check goes through the file.
        /// </summary>
        private License.ActivationResponse LicenseAnswer(string code, DateTime firstActivation) {
            new License.ActivationResponse { FirstActivation = firstActivation }
                .SaveAsXML(new License.ActivationRequest(code, "PC1"), PathOf("response.xml"));
            return (License.ActivationResponse)License.OperationResponseToXML.Read(PathOf("response.xml"));
        }

        [Fact]
        public void LicenseOfflineActivationIsAcceptedForItsCodeAndPC() {
            new License.ActivationRequest(CODE, "PC1") { host = "host1" }.SaveAsXML(PathOf("request.xml"));
            var request = Assert.IsType<License.ActivationRequest>(License.OperationRequestToXML.Read(PathOf("request.xml")));
            Assert.Equal((CODE, "PC1", "host1"), (request.code.ToString(), request.PC, request.host));

            new License.ActivationResponse { FirstActivation = DateTime.Now }.SaveAsXML(request, PathOf("response.xml"));
            var response = (License.ActivationResponse)License.OperationResponseToXML.Read(PathOf("response.xml"));
            // Both checks throw on a mismatch, so reaching the end is the pass.
            response.ValidateTheCode(CODE);
            response.ValidatePCID("PC1");
        }

        [Fact]
        public void LicenseResponseRefusesAnotherCodeOrPCAndAnExpiredTimeBoxedLicence() {
            // T30 means 30 days, so an activation 29 days back passes and one 31 days back fails
            // as expired.
            var response = LicenseAnswer(CODE, DateTime.Now.AddDays(-29));
            Assert.Throws<License.IncompatibleCodeError>(() => response.ValidateTheCode("ABCD-EFGH-T31"));
            Assert.Throws<License.IncompatiblePCIDError>(() => response.ValidatePCID("PC2"));
            Assert.Throws<License.LicenseExpiredError>(() => LicenseAnswer(CODE, DateTime.Now.AddDays(-31)).ValidateTheCode(CODE));
            // A code whose last group is not T and a number still passes 400 days on.
            LicenseAnswer("ABCD-EFGH-IJKL", DateTime.Now.AddDays(-400)).ValidateTheCode("ABCD-EFGH-IJKL");
        }

        [Fact]
        public void LicenseEditedOrIncompleteFilesAreRefused() {
            LicenseAnswer(CODE, DateTime.Now);
            // Only the val text changes while the rest of the file stays, and that must read as
            // corrupted; dropping the OH element instead makes the file invalid.
            Edit(PathOf("response.xml"), "val", "Activate;Date:29991231000000;");
            Assert.Throws<License.CorruptedOfflineOperationFile>(() => License.OperationResponseToXML.Read(PathOf("response.xml")));
            Edit(PathOf("response.xml"), "OH", null);
            Assert.Throws<License.InvalidOfflineOperationFile>(() => License.OperationResponseToXML.Read(PathOf("response.xml")));

            new License.ActivationRequest(CODE, "PC1").SaveAsXML(PathOf("request.xml"));
            // A request missing its id element is likewise invalid, not corrupted.
            Edit(PathOf("request.xml"), "id", null);
            Assert.Throws<License.InvalidOfflineOperationFile>(() => License.OperationRequestToXML.Read(PathOf("request.xml")));
        }

        [Fact]
        public void ActivateOfflineActivationIsCheckedForCodePCAndExpiry() {
            new Activate.ActivationRequest(CODE, "PC1", "host1").SaveAsXML(PathOf("request.xml"));
            var request = Assert.IsType<Activate.ActivationRequest>(Activate.OperationRequestToXML.Read(PathOf("request.xml")));
            // The three-argument constructor sets no version, so the request carries
            // DEFAULTVERSION.
            Assert.Equal((CODE, "PC1", "host1", Activate.OperationRequest.DEFAULTVERSION),
                (request.code.ToString(), request.PC, request.host, request.version));

            new Activate.ActivationResponse(Activate.States.Free, DateTime.Now).SaveAsXML(request, PathOf("response.xml"));
            var response = (Activate.ActivationResponse)Activate.OperationResponseToXML.Read(PathOf("response.xml"));
            Assert.Equal(Activate.States.Free, response.LicenseState);
            response.ValidateTheCode(CODE);
            response.ValidatePCID("PC1");
            Assert.Throws<Activate.IncompatibleCodeError>(() => response.ValidateTheCode("ABCD-EFGH-T31"));
            Assert.Throws<Activate.IncompatiblePCIDError>(() => response.ValidatePCID("PC2"));

            // A 31-day-old Free activation of the T30 code is past its period whatever the state.
            new Activate.ActivationResponse(Activate.States.Free, DateTime.Now.AddDays(-31)).SaveAsXML(request, PathOf("response.xml"));
            response = (Activate.ActivationResponse)Activate.OperationResponseToXML.Read(PathOf("response.xml"));
            // Expiry here raises License's LicenseExpiredError, not an Activate type.
            Assert.Throws<License.LicenseExpiredError>(() => response.ValidateTheCode(CODE));
        }

        [Fact]
        public void ActivateEditedOrIncompleteFilesAreRefused() {
            new Activate.ActivationResponse(Activate.States.Free, DateTime.Now)
                .SaveAsXML(new Activate.ActivationRequest(CODE, "PC1"), PathOf("response.xml"));
            // Activate's val also holds a STATE field; the edit keeps that form, yet the file is
            // refused as corrupted.
            Edit(PathOf("response.xml"), "val", "Activate;Date:29991231000000;STATE:Free;");
            Assert.Throws<Activate.CorruptedOfflineOperationFile>(() => Activate.OperationResponseToXML.Read(PathOf("response.xml")));
            // Activate responses name this element CH where License ones use OH.
            Edit(PathOf("response.xml"), "CH", null);
            Assert.Throws<Activate.InvalidOfflineOperationFile>(() => Activate.OperationResponseToXML.Read(PathOf("response.xml")));
        }
    }
}
