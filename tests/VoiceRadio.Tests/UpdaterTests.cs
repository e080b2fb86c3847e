/*
 * Runs Updater against a folder holding an old VoiceRadio.dll, with the manifest and dll served
 * from a local HttpListener. A newer signed version must be found, then installed with the old
 * file kept; a bad signature, hash or file name must leave the folder as it was. Publish sets what
 * is served, and Run builds an Updater with the public half of the test key and waits for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace VoiceRadio.Tests
{
    // The updater against a folder served by the test, signed with the test's own key: the real
    // key's private half is nowhere here, so only these tests can pass the signature.
    public sealed class UpdaterTests : IDisposable
    {
        private readonly RSA _rsa = RSA.Create(2048);
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly HttpListener _http = new HttpListener();
        private readonly string _url;
        private readonly string _dir = Directory.CreateTempSubdirectory("vr-update").FullName;

        public UpdaterTests()
        {
            // Binding a TcpListener to port 0 finds a free port, which is released for the
            // HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _url = "http://127.0.0.1:" + port + "/mod/";
            _http.Prefixes.Add(_url);
            _http.Start();
            // The serving thread is a background thread, so it does not keep the test process
            // alive.
            new Thread(Serve) { IsBackground = true }.Start();
            File.WriteAllText(Path.Combine(_dir, "VoiceRadio.dll"), "old");
        }

        private void Serve()
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, which ends the loop.
                try { c = _http.GetContext(); } catch { return; }
                string name = c.Request.Url.AbsolutePath.Substring("/mod/".Length);
                // The path after /mod/ picks the file, and unknown names get 404.
                if (_files.TryGetValue(name, out byte[] body)) c.Response.OutputStream.Write(body, 0, body.Length);
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }

        public void Dispose()
        {
            _http.Close();
            Directory.Delete(_dir, true);
        }

        private static string Hash(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

        private void Publish(string version, byte[] dll, string listedName = "VoiceRadio.dll", byte[] listedBytes = null, bool badSignature = false)
        {
            listedBytes = listedBytes ?? dll;
            // The signed text is three lines: a format line, the version, and the file's name,
            // byte length and lower-case SHA-256.
            string signed = "voiceradio-update 1\nversion " + version + "\nfile " + listedName + " " + listedBytes.Length + " " + Hash(listedBytes) + "\n";
            // A bad signature is made over the text with a space added, so it does not match the
            // text that is served.
            byte[] sig = _rsa.SignData(Encoding.UTF8.GetBytes(badSignature ? signed + " " : signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            _files[Updater.ManifestName] = Encoding.UTF8.GetBytes(signed + "sig " + Convert.ToBase64String(sig) + "\n");
            // The dll is always served as VoiceRadio.dll, whatever name the manifest lists.
            _files["VoiceRadio.dll"] = dll;
        }

        private Updater Run(bool install)
        {
            // 0.6.25 is the running version that newer ones are compared with, and only the public
            // key parameters are passed.
            var updater = new Updater(_url, _dir, "0.6.25", _rsa.ExportParameters(false));
            updater.Check(install);
            // Wait returns false if the check has not finished within 30 s.
            Assert.True(updater.Wait(30000));
            return updater;
        }

        private string[] Folder() => Array.ConvertAll(Directory.GetFiles(_dir), Path.GetFileName);

        [Fact]
        public void NewerSignedVersionIsFoundThenInstalled()
        {
            Publish("0.6.26", Encoding.UTF8.GetBytes("new"));
            Updater check = Run(false);
            Assert.Equal(Updater.Status.Available, check.State);
            Assert.Equal("0.6.26", check.Latest);
            Assert.Equal("old", File.ReadAllText(Path.Combine(_dir, "VoiceRadio.dll")));

            Updater install = Run(true);
            Assert.Equal(Updater.Status.Installed, install.State);
            Assert.Equal("0.6.26", install.Installed);
            Assert.Equal("new", File.ReadAllText(Path.Combine(_dir, "VoiceRadio.dll")));
            // Installing keeps the old dll as VoiceRadio.dll.old.
            Assert.Equal("old", File.ReadAllText(Path.Combine(_dir, "VoiceRadio.dll.old")));

        }

        [Theory]
        [InlineData("signature")]
        [InlineData("hash")]
        [InlineData("name")]
        public void RefusedUpdatesWriteNothing(string fault)
        {
            byte[] dll = Encoding.UTF8.GetBytes("new");
            if (fault == "signature") Publish("0.7", dll, badSignature: true);
            if (fault == "hash") Publish("0.7", dll, listedBytes: Encoding.UTF8.GetBytes("other"));
            // Evil.dll is listed, while the served dll is still VoiceRadio.dll with matching
            // bytes.
            if (fault == "name") Publish("0.7", dll, listedName: "Evil.dll");
            Updater updater = Run(true);
            Assert.Equal(Updater.Status.Failed, updater.State);
            Assert.NotEmpty(updater.Error);
            Assert.Equal(new[] { "VoiceRadio.dll" }, Folder());
            Assert.Equal("old", File.ReadAllText(Path.Combine(_dir, "VoiceRadio.dll")));
        }
    }
}
