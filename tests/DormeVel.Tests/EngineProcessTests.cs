using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Obrozo.ProxyService.Tests
{
    public class EngineProcessTests
    {
        [Fact]
        public async Task EngineRunsWithClientFoldersAndShutsDown()
        {
            // A fresh folder per run keeps parallel or leftover runs from sharing the data folder,
            // and the finally block deletes it.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string data = Path.Combine(root, "rolanet");
            Directory.CreateDirectory(data);
            string script = Path.Combine(root, "engine.sh");
            // The script reports the three folder variables and its working directory on stderr.
            // The exec makes sleep replace the shell, so the process stays alive until the
            // shutdown request.
            File.WriteAllText(script, "echo \"$APPDATA|$LOCALAPPDATA|$USERPROFILE|$(pwd)\" >&2\nexec sleep 60\n");

            // Binding to port 0 asks the OS for a free port, which is released so HttpListener can
            // take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener api = new HttpListener();
            api.Prefixes.Add("http://127.0.0.1:" + port + "/");
            api.Start();
            Task<string> shutdown = api.GetContextAsync().ContinueWith(received =>
            {
                HttpListenerContext context = received.Result;
                context.Response.Close();
                return context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
            });

            using (EngineProcess engine = new EngineProcess("/bin/sh", script, data, root + "/roaming", root + "/local", root + "/profile"))
            {
                try
                {
                    Assert.Equal(root + "/roaming|" + root + "/local|" + root + "/profile|" + data, engine.Error.ReadLine());
                    Broker.ShutdownEngine(engine, port);
                    Assert.Equal("POST /shutdown", await shutdown);
                    // The test expects sleep 60 to be gone by the time ShutdownEngine returns.
                    Assert.True(engine.Process.HasExited);
                }
                finally
                {
                    api.Close();
                    Directory.Delete(root, true);
                }
            }
        }
    }
}
