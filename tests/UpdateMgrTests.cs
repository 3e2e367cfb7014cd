/*
 * Tests UpdateMgr against HTTP servers on loopback that answer a single request. Observer records
 * the result of a check and each progress report, and sets Done on either kind of completion, so
 * each test waits up to ten seconds instead of sleeping. The cases are a newer listed version, a
 * current version listed among other products with CRLF endings, a port where nothing listens, and
 * a full download whose saved bytes are compared with the bytes served.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VallaNex;
using Xunit;

namespace VDAValidationTool.Tests
{
    public class UpdateMgrTests
    {
        class Observer : IUpdateMgrObserver
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public bool UpdateAvailable;
            public readonly List<short> Progress = new List<short>();

            public void UpdateCheckComplete(bool updateAvailable) { UpdateAvailable = updateAvailable; Done.Set(); }
            /// <summary>
            /// Locked because reports arrive on WebClient's threads while the test polls the list.
            /// </summary>
            public void DownloadProgress(short percent) { lock (Progress) Progress.Add(percent); }
            public void DownloadComplete(bool launched) { Done.Set(); }
        }

        static int FreeLoopbackPort()
        {
            // Binding port 0 lets the system choose an unused port, which is read back and
            // released so the caller can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Serves one request on loopback with the given body, then stops.
        static string ServeOnce(byte[] body)
        {
            string prefix = "http://127.0.0.1:" + FreeLoopbackPort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(result =>
            {
                HttpListenerResponse response = listener.EndGetContext(result).Response;
                // Setting the length before writing gives the client a known total, so it can
                // compute percentages up to 100.
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
                listener.Stop();
            }, null);
            return prefix;
        }

        static Observer Check(string listing, out UpdateMgr mgr)
        {
            Observer observer = new Observer();
            // The server answers any path under the prefix, so "versions.txt" is only there to
            // form a file-like address.
            mgr = new UpdateMgr("VVT", ServeOnce(System.Text.Encoding.ASCII.GetBytes(listing)) + "versions.txt", observer);
            mgr.CheckForUpdate();
            Assert.True(observer.Done.Wait(10000));
            return observer;
        }

        [Fact]
        public void NewerListedVersionIsAnUpdateWithItsInstaller()
        {
            UpdateMgr mgr;
            Observer observer = Check("VVT 99.1.0 http://127.0.0.1/VVT-99.1.0.exe\n", out mgr);

            Assert.True(observer.UpdateAvailable);
            Assert.Equal(new Version(99, 1, 0), mgr.UpdateVersion);
            Assert.Equal("http://127.0.0.1/VVT-99.1.0.exe", mgr.UpdateVersionUrl);
        }

        [Fact]
        public void RunningVersionIsUpToDateWhateverOtherProductsList()
        {
            string current = typeof(UpdateMgr).Assembly.GetName().Version.ToString();
            UpdateMgr mgr;
            // The Other line comes first and has to be skipped, and the CRLF endings check that
            // the trailing '\r' does not spoil the VVT line.
            Observer observer = Check("Other 99.0 http://127.0.0.1/other.exe\r\nVVT " + current + " http://127.0.0.1/vvt.exe\r\n", out mgr);

            Assert.False(observer.UpdateAvailable);
            Assert.Contains("up to date", mgr.StatusMessage);
        }

        [Fact]
        public void AddressThatDoesNotAnswerIsNoUpdateWithAReason()
        {
            Observer observer = new Observer();
            // A port that has just been released has no listener, so the connection fails and the
            // completed event carries an error.
            UpdateMgr mgr = new UpdateMgr("VVT", "http://127.0.0.1:" + FreeLoopbackPort() + "/versions.txt", observer);

            mgr.CheckForUpdate();

            Assert.True(observer.Done.Wait(10000));
            Assert.False(observer.UpdateAvailable);
            Assert.StartsWith("Cannot check for updates", mgr.StatusMessage);
        }

        [Fact]
        public void DownloadReportsProgressAndCompletes()
        {
            // The installer lands in the ApplicationData folder, which XDG_CONFIG_HOME sets here.
            string folder = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            // A repeating 0 to 255 pattern, so a truncated or reordered file fails the byte
            // comparison.
            byte[] installer = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            Observer observer = new Observer();
            // The check address is never fetched here; only the download stage runs.
            UpdateMgr mgr = new UpdateMgr("VVT", "http://127.0.0.1/versions.txt", observer);

            mgr.DownloadAndExecute(ServeOnce(installer) + "VVT.exe");

            // DownloadComplete sets Done whether or not the installer started, so this test does
            // not depend on the launch result.
            Assert.True(observer.Done.Wait(10000));
            // Progress and completion are posted apart, so the last report may come just after.
            Assert.True(SpinWait.SpinUntil(() => { lock (observer.Progress) return observer.Progress.Contains(100); }, 5000));
            Assert.Equal(installer, File.ReadAllBytes(Path.Combine(folder, "TempInstaller.exe")));
        }
    }
}
