/*
 * Checks that the License and Activate request and response messages survive a round trip through
 * their text and the matching factory, keeping their kind and fields. It also checks that error
 * text yields an ErrorResponse whose es has the right type.
 */
using System;
using Xunit;

namespace Security.Tests {
    public class LicenseMessagesTests {
        private static License.OperationResponse Read(string text) {
            return License.OperationResponseFactory.Create(text);
        }

        [Fact]
        public void RequestsReadBackFromTheirWireText() {
            // Assert.IsType returns the object already cast, so its fields are read straight from
            // it, and the tuple compares three fields in one assert.
            var activation = Assert.IsType<License.ActivationRequest>(License.OperationRequestFactory.Create(
                new License.ActivationRequest("ABCD-T30", "PC1") { host = "host1" }.ToString()));
            Assert.Equal(("ABCD-T30", "PC1", "host1"), (activation.code.ToString(), activation.PC, activation.host));
            Assert.Equal("X", Assert.IsType<License.CheckRequest>(
                License.OperationRequestFactory.Create(new License.CheckRequest("X", "PC1").ToString())).code.ToString());
            Assert.Equal("PC1", Assert.IsType<License.LockRequest>(
                License.OperationRequestFactory.Create(new License.LockRequest("X", "PC1").ToString())).PC);
            Assert.Equal("PC1", Assert.IsType<License.ReturnRequest>(
                License.OperationRequestFactory.Create(new License.ReturnRequest("X", "PC1").ToString())).PC);
            // Text matching none of the request kinds gives a NullRequest rather than an
            // exception.
            Assert.IsType<License.NullRequest>(License.OperationRequestFactory.Create("Z;X;PC1;"));
        }

        [Fact]
        public void ResponsesReadBackFromTheirText() {
            var check = Assert.IsType<License.CheckResponse>(Read(new License.CheckResponse { _state = License.DBStates.Locked }.ToString()));
            Assert.Equal(License.DBStates.Locked, check._state);

            // The value is in whole seconds, so exact equality holds even if the text keeps only
            // seconds.
            var at = new DateTime(2026, 3, 4, 5, 6, 7);
            var activation = Assert.IsType<License.ActivationResponse>(Read(new License.ActivationResponse { FirstActivation = at }.ToString()));
            Assert.Equal(at, activation.FirstActivation);

            var find = new License.FindResponse();
            find.Codes.Add("A-1");
            find.Codes.Add("B-2");
            // The sequence compare also checks that the codes keep their order and their '-'.
            Assert.Equal(new[] { "A-1", "B-2" }, Assert.IsType<License.FindResponse>(Read(find.ToString())).Codes);
        }

        [Fact]
        public void ErrorTextGivesAnErrorResponseHoldingThatError() {
            var error = Assert.IsType<License.ErrorResponse>(Read(new License.ErrorResponse(new License.CodeUnknownError()).ToString()));
            Assert.IsType<License.CodeUnknownError>(error.es);
            // A database exception's type name is read as DBIsNotRuningError, so callers see a
            // License error kind.
            Assert.IsType<License.DBIsNotRuningError>(Read("ERR:MySql.Data.MySqlClient.MySqlException").es);
        }
    }

    /// <summary>
    /// Activate messages carry more than License ones: requests carry a version, and activation
    /// responses carry a licence state and a status.
    /// </summary>
    public class ActivateMessagesTests {
        [Fact]
        public void CheckRequestKeepsItsHostAndVersion() {
            var check = Assert.IsType<Activate.CheckRequest>(Activate.OperationRequestFactory.Create(
                new Activate.CheckRequest("X", "PC1", "2024.2") { host = "myhost" }.ToString()));
            Assert.Equal(("X", "PC1", "myhost", "2024.2"), (check.code.ToString(), check.PC, check.host, check.version));
        }

        [Fact]
        public void ActivationAndReturnResponsesKeepTheirState() {
            var at = new DateTime(2026, 3, 4, 5, 6, 7);
            var activation = Assert.IsType<Activate.ActivationResponse>(Activate.OperationResponseFactory.Create(
                new Activate.ActivationResponse(Activate.States.Activated, at).ToString()));
            Assert.Equal((Activate.States.Activated, at), (activation.LicenseState, activation.FirstActivation));
            // The constructor gets no status, yet an Activated state reads back with
            // eAlreadyActivated.
            Assert.Equal(Activate.DBOperationStatus.eAlreadyActivated, activation.status);

            var unset = (Activate.ActivationResponse)Activate.OperationResponseFactory.Create(new Activate.ActivationResponse().ToString());
            // A response built with no date reads back with default(DateTime) instead of failing
            // to parse.
            Assert.Equal(default(DateTime), unset.FirstActivation);

            var returned = Assert.IsType<Activate.ReturnResponse>(Activate.OperationResponseFactory.Create(
                new Activate.ReturnResponse(Activate.ReturnResponse.ReturnStates.eInvalidPC).ToString()));
            Assert.Equal(Activate.ReturnResponse.ReturnStates.eInvalidPC, returned.State);
        }
    }
}
