using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Obrozo.ProxyService.Tests
{
    public class BrokerTests
    {
        private static string Refusal(Action action)
        {
            return Assert.Throws<InvalidOperationException>(action).Message;
        }

        private static Dictionary<string, object> Body(params object[] pairs)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) body[(string)pairs[i]] = pairs[i + 1];
            return body;
        }

        [Fact]
        public void ValidateRequestAllowsOnlyTheEngineApi()
        {
            foreach (string path in new[] { "/active_user", "/tun_enabled", "/switch_user?user_id=a-1", "/del_proxy?port=8080", "/list_proxy?ip=10.0.0.1" })
                Broker.ValidateRequest(path, null);
            Assert.Equal("INVALID_REQUEST", Refusal(() => Broker.ValidateRequest("/del_proxy?port=123456", null)));
            Assert.Equal("INVALID_REQUEST", Refusal(() => Broker.ValidateRequest("/shutdown", null)));
            Assert.Equal("INVALID_REQUEST", Refusal(() => Broker.ValidateRequest("/shutdown", Body())));

            foreach (string mode in new[] { "app", "global", "isolate" })
                Broker.ValidateRequest("/set_proxy_mode", Body("mode", mode));
            Assert.Equal("INVALID_PROXY_MODE", Refusal(() => Broker.ValidateRequest("/set_proxy_mode", Body("mode", "direct"))));

            Broker.ValidateRequest("/set_app_proxy_apps", Body("apps", new object[] { "chrome.exe", "C:\\Tools\\a.exe", "\\\\server\\share\\b.exe" }));
            foreach (string app in new[] { "chrome", "*.exe", "tools\\a.exe" })
                Assert.Equal("INVALID_RULES", Refusal(() => Broker.ValidateRequest("/set_app_proxy_apps", Body("apps", new object[] { app }))));

            Broker.ValidateRequest("/set_proxy", Body("addr", "proxy.test:1080", "user_name", "u", "password", "p", "protocol", "socks5"));
            Assert.Equal("INVALID_UPSTREAM", Refusal(() => Broker.ValidateRequest("/set_proxy", Body("addr", "proxy.test:1080", "protocol", "http"))));
            Assert.Equal("INVALID_UPSTREAM", Refusal(() => Broker.ValidateRequest("/set_proxy", Body("addr", "http://proxy.test:1080", "user_name", "u", "password", "p", "protocol", "http"))));
        }

        private static string Sha512(byte[] data)
        {
            using (SHA512 sha = SHA512.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        private static string WriteBundle(string parent, byte[] zip, string folderName)
        {
            string directory = Path.Combine(parent, folderName ?? Sha512(zip));
            Directory.CreateDirectory(directory);
            foreach (string name in new[] { "rolanet.exe", "WinDivert.dll", "WinDivert64.sys" })
                File.WriteAllText(Path.Combine(directory, name), name);
            File.WriteAllBytes(Path.Combine(directory, "rolanet.zip"), zip);
            File.WriteAllText(Path.Combine(directory, "rolanet.zip.sha512"), Sha512(zip) + "\n");
            return directory;
        }

        [Fact]
        public void BundlesAreCheckedAgainstTheirHashes()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                byte[] zip = Encoding.UTF8.GetBytes("engine archive");
                string good = WriteBundle(root, zip, null);
                // A matching archive is not enough: the engine it launches must be the one whose
                // hashes are built into the service.
                Assert.Equal("ENGINE_INTEGRITY_FAILED", Refusal(() => Broker.VerifyDownloadedBundle(good)));

                File.WriteAllText(Path.Combine(good, "rolanet.zip"), "changed");
                Assert.Equal("ENGINE_INTEGRITY_FAILED", Refusal(() => Broker.VerifyDownloadedBundle(good)));
                Assert.Equal("ENGINE_INTEGRITY_FAILED", Refusal(() => Broker.VerifyDownloadedBundle(WriteBundle(root, zip, "renamed"))));
                File.Delete(Path.Combine(good, "WinDivert.dll"));
                Assert.Equal("ENGINE_FILES_MISSING", Refusal(() => Broker.VerifyDownloadedBundle(good)));

                // The shipped bundle must match the hashes built into the service.
                Assert.Equal("ENGINE_FILES_MISSING", Refusal(() => Broker.VerifyBundle(root)));
                Assert.Equal("ENGINE_INTEGRITY_FAILED", Refusal(() => Broker.VerifyBundle(WriteBundle(root, zip, "shipped"))));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void FailureReplyPassesOnlyRequestCodes()
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            Assert.Equal("{\"id\":7,\"success\":false,\"errorMessage\":\"ENGINE_NOT_READY\",\"diagnostics\":null}", json.Serialize(Broker.FailureReply(7, new InvalidOperationException("ENGINE_NOT_READY"))));
            Assert.Equal("{\"id\":\"a\",\"success\":false,\"errorMessage\":\"BACKEND_FAILURE\",\"diagnostics\":null}", json.Serialize(Broker.FailureReply("a", new IOException("C:\\secret"))));
        }

        [Fact]
        public void ReadLineSplitsAndLimitsLines()
        {
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes("{\"id\":1}\nrest"));
            Assert.Equal("{\"id\":1}", Broker.ReadLine(stream, 16));
            Assert.Equal("rest", Broker.ReadLine(stream, 16));
            Assert.Null(Broker.ReadLine(stream, 16));
            IOException tooLarge = Assert.Throws<IOException>(() => Broker.ReadLine(new MemoryStream(new byte[17]), 16));
            Assert.Equal("MESSAGE_TOO_LARGE", tooLarge.Message);
        }
    }
}
