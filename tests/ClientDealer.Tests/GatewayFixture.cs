/*
 * Runs the gateway program from the stubs folder as a child process for the whole "gateway" test
 * collection and turns its console output into OTPs. The constructor picks a port, starts the
 * process, collects its output lines in a locked list and blocks until the server listens. Login
 * and Authorised then read each OTP from that list through WaitFor.
 */
using ClientDealer.Engines;
using ClientDealer.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace ClientDealer.Tests {
    /// <summary>
    /// Starts the gateway stand-in (stubs/ApiGateway) on a free loopback port, points
    /// CLIENTDEALER_BASEURL at it and reads the OTPs it prints.
    /// </summary>
    public class GatewayFixture : IDisposable {
        private readonly Process gateway;
        private readonly List<string> output = new List<string>();

        public GatewayFixture() {
            // Binding port 0 lets the system choose a free port, which is read and released so the
            // gateway can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The gateway DLL path comes from an AssemblyMetadata entry keyed GatewayDll; without
            // it First throws and no test in the collection runs.
            var dll = typeof(GatewayFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GatewayDll").Value;
            gateway = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{port}") {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The handler is attached before BeginOutputReadLine so no line is missed; a null Data
            // marks the end of the stream and is dropped.
            gateway.OutputDataReceived += (s, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
            gateway.BeginOutputReadLine();
            Environment.SetEnvironmentVariable("CLIENTDEALER_BASEURL", $"http://127.0.0.1:{port}/");
            // "Now listening on" is the line ASP.NET Core logs once the server accepts requests,
            // so no test reaches it earlier.
            WaitFor(lines => lines.FirstOrDefault(l => l.Contains("Now listening on")));
        }

        /// <summary>
        /// Logs in a new WebEngine built from Configurations and returns the OTP that the gateway
        /// sent for it.
        /// </summary>
        public string Login(WebEngine we, string user, string password) {
            // Counting the user's OTP lines first means only a newer one is returned: with two
            // already printed for dealer1, Skip(2) waits for the third.
            int seen = Otps(user).Count;
            Assert.True(we.Login(new NetworkCredential(user, password)));
            return WaitFor(lines => Otps(user).Skip(seen).FirstOrDefault());
        }

        /// <summary>
        /// A WebEngine through login and OTP, ready for the gateway's services.
        /// </summary>
        public WebEngine Authorised(string user, string password) {
            var we = new WebEngine(new Configurations());
            Assert.True(we.VerifyOTP(Login(we, user, password)));
            return we;
        }

        private List<string> Otps(string user) {
            lock (output)
                return output.Where(l => l.StartsWith($"OTP {user}: ")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToList();
        }

        private string WaitFor(Func<List<string>, string> find) {
            // 300 tries 100 ms apart give about 30 seconds before the TimeoutException.
            for (int i = 0; i < 300; i++) {
                string found;
                lock (output)
                    found = find(output);
                if (found != null)
                    return found;
                // Fails at once if the process has died, instead of waiting out the remaining
                // tries.
                Assert.False(gateway.HasExited, "the gateway stand-in stopped");
                Thread.Sleep(100);
            }
            throw new TimeoutException("no answer from the gateway stand-in");
        }

        public void Dispose() {
            gateway.Kill();
            gateway.Dispose();
        }
    }

    /// <summary>
    /// Ties the collection name to GatewayFixture, so xUnit builds one fixture, and one gateway
    /// process, for all classes marked [Collection("gateway")] and disposes it after them.
    /// </summary>
    [CollectionDefinition("gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture> {
    }
}
