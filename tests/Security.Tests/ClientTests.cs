/*
 * Runs check, activate, lock and return against the local licence server for a code it does not
 * hold and checks each refusal, plus a check where no server listens.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Client;
using License;
using UserPC;
using Xunit;

namespace Security.Tests {
    // Starts the licence server's stand-in once for the client tests.
    public class StandInServer {
        public StandInServer() {
            // Listen starts the listener before the thread does, so connections queue even before
            // Serve first accepts; a background thread lets the test run end without stopping the
            // endless loop.
            TcpListener listener = LicenseServer.Listen();
            new Thread(() => LicenseServer.Serve(listener)) { IsBackground = true }.Start();
        }
    }

    // The only tests that set Client's static server setting; one class, so none runs beside another.
    public class ClientTests : IClassFixture<StandInServer> {
        private const string CODE = "ABCD-EFGH-T30";

        /// <summary>
        /// xUnit builds a fresh instance per test, so this resets the setting after the test that
        /// points it at a dead port.
        /// </summary>
        public ClientTests() {
            Client.Client.Configuration = new TestServer();
        }

        private static CheckRequest Request() {
            return new CheckRequest(CODE, new PCID().ToString());
        }

        [Fact]
        public void CheckOfACodeTheServerDoesNotHoldGivesUnknown() {
            CheckResponse response = new ClientCheck().Run(Request());
            Assert.Null(response.es);
            Assert.Equal(DBStates.Unknown, response._state);
        }

        [Fact]
        public void ActivationOfAnUnknownCodeIsRefusedAsExpired() {
            Assert.IsType<LicenseExpiredError>(new ClientActivate().Run(Request()).es);
        }

        [Fact]
        public void LockOfAnUnknownCodeIsRefused() {
            Assert.IsType<ReturnNotActiveCode>(new ClientLock().Run(Request()).es);
        }

        [Fact]
        public void ReturnOfAnUnknownCodeIsRefused() {
            Assert.IsType<ReturnNotActiveCode>(new ClientReturn().Run(Request()).es);
        }

        [Fact]
        public void CheckWhereNothingListensGivesConectionError() {
            // Port 0 makes the system pick a free port; stopping the probe frees it, so nothing
            // should listen there.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Client.Client.Configuration = new SerwerConfiguaration { Ip = "127.0.0.1", Port = port };
            Assert.IsType<ConectionError>(new ClientCheck().Run(Request()).es);
        }
    }
}
