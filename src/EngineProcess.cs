using System;
using System.Diagnostics;
using System.IO;

namespace Obrozo.ProxyService
{
    /// <summary>
    /// The proxy engine child that the broker starts for its client, reads and stops.
    /// </summary>
    internal sealed class EngineProcess : IDisposable
    {
        internal EngineProcess(string executable, string arguments, string dataDirectory, string appData, string localAppData, string profile)
        {
            ExecutablePath = executable;
            ProcessStartInfo info = new ProcessStartInfo(executable, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = dataDirectory
            };
            // The service runs as LocalSystem, so the engine is handed the client's own folders
            // instead of inheriting the service account's.
            info.EnvironmentVariables["APPDATA"] = appData;
            info.EnvironmentVariables["LOCALAPPDATA"] = localAppData;
            info.EnvironmentVariables["USERPROFILE"] = profile;
            Process = Process.Start(info);
            Error = Process.StandardError;
            Output = Process.StandardOutput;
        }

        internal Process Process { get; private set; }

        internal StreamReader Error { get; private set; }

        internal StreamReader Output { get; private set; }

        internal string ExecutablePath { get; private set; }

        internal void Kill()
        {
            Process current = Process;
            if (current == null || current.HasExited) return;
            current.Kill();
            // The wait is bounded; StopEngine reports an engine that is still running afterwards.
            current.WaitForExit(5000);
        }

        public void Dispose()
        {
            if (Process == null) return;
            Process.Dispose();
            Process = null;
        }
    }
}
