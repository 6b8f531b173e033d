/*
 * Installs, starts, uninstalls and hosts a Windows service that runs a Broker on a named pipe, all
 * from one executable chosen by its command-line arguments. Main sends each admin verb to Install,
 * StartInstalled or Uninstall, and with no arguments hands control to the service control manager.
 * The service class then runs Broker.Run on a background thread until a stop. The admin paths
 * share the static operationStage field, which each step overwrites so a failure can be reported
 * as the last stage reached. Service settings are applied by running sc.exe through RunSc, with a
 * 30-second limit per command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obrozo.ProxyService
{
    /// <summary>
    /// Hosts one Broker per service start. OnStart sets both fields, and OnStop and the worker's
    /// failure path read them.
    /// </summary>
    internal sealed class ProxyWindowsService : ServiceBase
    {
        private Broker broker;
        private Thread worker;

        /// <summary>
        /// CanShutdown must be true or the service control manager never calls OnShutdown, and the
        /// broker would not be disposed at system shutdown.
        /// </summary>
        internal ProxyWindowsService()
        {
            ServiceName = BrokerBuild.ServiceName;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            // The service passes 0 as the second argument, where development session mode passes a
            // parsed process id that must be positive.
            broker = new Broker(BrokerBuild.PipeName, 0);
            worker = new Thread(delegate()
            {
                try { broker.Run(); }
                catch
                {
                    ExitCode = 1;
                    try { if (broker != null) broker.Dispose(); } catch {}
                    Environment.Exit(1);
                }
            });
            // A background thread does not keep the process alive on its own, so process lifetime
            // stays with the service host.
            worker.IsBackground = true;
            worker.Start();
        }

        protected override void OnStop()
        {
            // The broker is disposed before the wait. The join is skipped when OnStop runs on the
            // worker thread itself, because a thread cannot wait for itself.
            try { if (broker != null) broker.Dispose(); }
            finally
            {
                Thread candidate = worker;
                // The wait is capped at 10 seconds so a Run that does not return cannot hold up
                // the stop indefinitely.
                if (candidate != null && candidate != Thread.CurrentThread) candidate.Join(10000);
            }
        }

        protected override void OnShutdown() { OnStop(); }
    }

    internal static class Program
    {
        private const string ServiceDacl = "D:(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPLOCRRC;;;AU)";

        /// <summary>
        /// Exit codes are 0 for success, 1 for any exception and 2 for rejected arguments. Session
        /// mode needs exactly three arguments and a development build. With Development false, any
        /// arguments other than the three verbs give 2, and only an empty argument list runs the
        /// service.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length == 1 && args[0] == "--install") { Install(); return 0; }
                if (args.Length == 1 && args[0] == "--uninstall") { Uninstall(); return 0; }
                if (args.Length == 1 && args[0] == "--start") { StartInstalled(); return 0; }
                int processId; Broker development;
                if (args.Length == 3 && args[0] == "--session" && BrokerBuild.Development)
                {
                    RequireAdministrator();
                    // The session name must be the fixed prefix followed by exactly 32 lowercase
                    // hex characters.
                    if (!Regex.IsMatch(args[2], "^obrozo-proxy-session-[a-f0-9]{32}$"))
                    {
                        return 2;
                    }
                    if (!int.TryParse(args[1], out processId) || processId <= 0)
                    {
                        return 2;
                    }
                    development = new Broker(args[2], processId);
                    try { development.Run(); } finally { if (development != null) development.Dispose(); }
                    return 0;
                }
                if (args.Length != 0 || BrokerBuild.Development) return 2;
                ServiceBase.Run(new ProxyWindowsService());
                return 0;
            }
            catch (Exception error)
            {
                // Diagnostics go to stderr only for the admin verbs, because service and session
                // runs have no console to read.
                if (args.Length == 1 && (args[0] == "--install" || args[0] == "--uninstall" || args[0] == "--start"))
                {
                    Console.Error.WriteLine(FormatInstallError(operationStage, error));
                }
                return 1;
            }
        }

        /// <summary>
        /// Builds a single-line error report. For example, a sc.exe failure with exit code N at
        /// stage sc-create gives "stage=sc-create; code=SERVICE_COMMAND_FAILED; hresult=...;
        /// win32=N". A message that is not an upper-case token of 3 to 81 characters is replaced by
        /// the exception type name.
        /// </summary>
        internal static string FormatInstallError(string stage, Exception error)
        {
            string code = Regex.IsMatch(error.Message, "^[A-Z][A-Z0-9_]{2,80}$") ? error.Message : error.GetType().Name;
            System.ComponentModel.Win32Exception win32 = error as System.ComponentModel.Win32Exception ?? error.InnerException as System.ComponentModel.Win32Exception;
            return "stage=" + stage + "; code=" + code + "; hresult=" + error.HResult + (win32 == null ? "" : "; win32=" + win32.NativeErrorCode);
        }

        internal static void RequireAdministrator()
        {
            bool elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            if (!elevated) throw new UnauthorizedAccessException("ADMINISTRATOR_REQUIRED");
        }

        /// <summary>
        /// The trailing backslash makes the prefix test reject sibling folders such as "C:\Program
        /// Files (x86)\App". It also rejects a directory that is Program Files itself, since
        /// "C:\Program Files" has no trailing backslash.
        /// </summary>
        internal static void ValidateInstallDirectory(string executable)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(executable));
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd('\\') + "\\";
            if (!directory.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("INSTALL_UNDER_PROGRAM_FILES");
            DirectoryInfo target = new DirectoryInfo(directory);
            DirectoryInfo walk = target;
            // Walks from the install directory up to Program Files and rejects a reparse point at
            // any level, Program Files included. Broker.ValidateProtectedDirectory runs on every
            // level below Program Files, but not on Program Files itself.
            while (walk != null)
            {
                if ((walk.Attributes & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException();
                string path = walk.FullName.TrimEnd('\\');
                if (path.Equals(programFiles.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) break;
                Broker.ValidateProtectedDirectory(walk.FullName);
                walk = walk.Parent;
            }
        }

        /// <summary>
        /// Each checkpoint runs before any sc.exe call. An existing registration must point at this
        /// same executable before it is reconfigured. A service that already existed is stopped and
        /// started again so the new configuration takes effect.
        /// </summary>
        private static void Install()
        {
            operationStage = "administrator";
            RequireAdministrator();
            if (BrokerBuild.Development) throw new InvalidOperationException();
            string current = Process.GetCurrentProcess().MainModule.FileName;
            operationStage = "install-directory";
            ValidateInstallDirectory(current);
            operationStage = "engine-bundle"; Broker.VerifyBundle(AppDomain.CurrentDomain.BaseDirectory);
            operationStage = "existing-service";
            bool exists = Exists();
            if (exists) EnsureOwnedService(current);
            operationStage = "state-identity"; Broker.EnsureIdentity(AppDomain.CurrentDomain.BaseDirectory);
            // sc.exe needs "binPath=" and its value as separate arguments. The path is wrapped in
            // quotes here so that spaces in it survive inside ImagePath.
            RunSc(new string[] { exists ? "config" : "create", BrokerBuild.ServiceName, "binPath=", "\"" + current + "\"", "start=", "auto", "obj=", "LocalSystem", "DisplayName=", "ObrozoProxy Application Proxy" });
            ConfigureRecoveryActions(BrokerBuild.ServiceName);
            ConfigureRecoveryFlag(BrokerBuild.ServiceName);
            RunSc(new string[] { "sdset", BrokerBuild.ServiceName, ServiceDacl });
            RunSc(new string[] { "description", BrokerBuild.ServiceName, "Manages Obrozo application proxy only while its desktop client is connected." });
            // Only a service that existed before is restarted. A new one just moves from stopped
            // to started.
            if (exists) Stop();
            operationStage = "start-service"; StartServiceIfStopped();
        }

        /// <summary>
        /// Starts an existing registration only after the same administrator, directory and
        /// ownership checks as Install. The access list is applied again before the start.
        /// </summary>
        private static void StartInstalled()
        {
            operationStage = "start-administrator";
            RequireAdministrator();
            if (BrokerBuild.Development) throw new InvalidOperationException();
            string current = Process.GetCurrentProcess().MainModule.FileName;
            operationStage = "start-directory";
            ValidateInstallDirectory(current);
            operationStage = "existing-service";
            if (!Exists()) throw new InvalidOperationException("SERVICE_REGISTRATION_MISSING");
            EnsureOwnedService(current);
            operationStage = "start-service-acl";
            RunSc(new string[] { "sdset", BrokerBuild.ServiceName, ServiceDacl });
            operationStage = "start-service"; StartServiceIfStopped();
        }

        /// <summary>
        /// A running service returns at once, and one that is starting is only waited on. One that
        /// is stopping is first allowed to stop, then checked again before Start. WaitForStatus
        /// throws a timeout exception when its limit passes.
        /// </summary>
        private static void StartServiceIfStopped()
        {
            using (ServiceController controller = new ServiceController(BrokerBuild.ServiceName))
            {
                controller.Refresh();
                if (controller.Status == ServiceControllerStatus.Running) return;
                if (controller.Status == ServiceControllerStatus.StartPending)
                {
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                    return;
                }
                if (controller.Status == ServiceControllerStatus.StopPending)
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                controller.Refresh();
                if (controller.Status == ServiceControllerStatus.Running) return;
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            }
        }

        /// <summary>
        /// Uninstalling a service that does not exist succeeds without doing anything. A
        /// registration for another executable is refused before it is stopped or deleted.
        /// </summary>
        private static void Uninstall()
        {
            operationStage = "uninstall-administrator";
            RequireAdministrator();
            operationStage = "uninstall-service";
            if (!Exists()) return;
            EnsureOwnedService(Process.GetCurrentProcess().MainModule.FileName);
            Stop();
            RunSc(new string[] { "delete", BrokerBuild.ServiceName });
        }

        /// <summary>
        /// Every enumerated controller is disposed, including the one that matches. The name
        /// comparison is case-sensitive.
        /// </summary>
        private static bool Exists()
        {
            foreach (ServiceController controller in ServiceController.GetServices())
            {
                using (controller) { if (controller.ServiceName == BrokerBuild.ServiceName) return true; }
            }
            return false;
        }

        private static void Stop()
        {
            using (ServiceController controller = new ServiceController(BrokerBuild.ServiceName))
            {
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    if (controller.Status != ServiceControllerStatus.StopPending) controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                }
            }
        }

        /// <summary>
        /// Reads the executable path from the registry ImagePath. For "\"C:\Program
        /// Files\App\svc.exe\" -x", the quoted branch yields the path between the quotes. For
        /// "C:\App\svc.exe -x", the unquoted branch cuts at the first space. Paths are compared in
        /// full form without regard to case.
        /// </summary>
        private static void EnsureOwnedService(string expectedExecutable)
        {
            string key = "SYSTEM\\CurrentControlSet\\Services\\" + BrokerBuild.ServiceName;
            using (Microsoft.Win32.RegistryKey service = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key, false))
            {
                if (service == null) throw new IOException("SERVICE_REGISTRATION_MISSING");
                string image = service.GetValue("ImagePath") as string;
                if (string.IsNullOrWhiteSpace(image)) throw new UnauthorizedAccessException("SERVICE_IMAGE_INVALID");
                string executable = image.Trim();
                if (executable.StartsWith("\"", StringComparison.Ordinal))
                {
                    int quote = executable.IndexOf('"', 1);
                    if (quote < 0) throw new UnauthorizedAccessException("SERVICE_IMAGE_INVALID");
                    executable = executable.Substring(1, quote - 1);
                }
                else
                {
                    int space = executable.IndexOf(' ');
                    if (space >= 0) executable = executable.Substring(0, space);
                }
                if (!string.Equals(Path.GetFullPath(executable), Path.GetFullPath(expectedExecutable), StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("SERVICE_NAME_CONFLICT");
            }
        }

        internal static void ConfigureRecoveryActions(string serviceName)
        {
            // Reset the failure count after a day and restart with growing delays.
            RunSc(new string[] { "failure", serviceName, "reset=", "86400", "actions=", "restart/1000/restart/5000/restart/30000" });
        }

        internal static void ConfigureRecoveryFlag(string serviceName)
        {
            // SCM performs recovery for any failure exit code.
            RunSc(new string[] { "failureflag", serviceName, "1" });
        }

        /// <summary>
        /// Each argument is wrapped in quotes, and inner quotes are escaped. For example, "C:\P
        /// F\a.exe" in quotes becomes \"C:\P F\a.exe\" inside an outer pair of quotes. Output is
        /// read asynchronously and thrown away so that full pipes cannot block the child process.
        /// </summary>
        private static void RunSc(string[] args)
        {
            operationStage = "sc-" + args[0];
            string[] quoted = Array.ConvertAll(args, delegate(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; });
            using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), string.Join(" ", quoted)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Drain pipes without retaining child diagnostics that may echo configuration paths.
                process.OutputDataReceived += delegate { };
                process.ErrorDataReceived += delegate { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // A timeout kills sc.exe and throws. A non-zero exit becomes a Win32Exception that
                // carries the exit code, which FormatInstallError reports as win32.
                if (!process.WaitForExit(30000)) { process.Kill(); throw new IOException("SERVICE_COMMAND_TIMEOUT"); }
                if (process.ExitCode != 0) throw new System.ComponentModel.Win32Exception(process.ExitCode, "SERVICE_COMMAND_FAILED");
            }
        }

        /// <summary>
        /// Keeps "startup" until an admin path sets a stage, so failures outside those paths report
        /// that value.
        /// </summary>
        private static string operationStage = "startup";
    }

    /// <summary>
    /// Build-time settings shared by the service and installer. When Development is false, session
    /// mode is disabled and a run with no arguments hosts the service.
    /// </summary>
    internal static class BrokerBuild
    {
        internal const string ClientExecutable = "ObrozoApp.exe";
        internal const string ServiceName = "ObrozoProxy";
        internal const string PipeName = "ObrozoProxy-v1";
        internal static readonly bool Development = false;
        internal static readonly bool SkipBundleHashVerification = false;
        internal static readonly Dictionary<string, string> Hashes =
            new Dictionary<string, string>
            {
                 { "rolanet.exe", "a17c0666522cc6583a1d175e007bf6a085f2fc3993d8a2dcd90cac72faf46a64" },
                 { "WinDivert.dll", "c1e060ee19444a259b2162f8af0f3fe8c4428a1c6f694dce20de194ac8d7d9a2" },
                 { "WinDivert64.sys", "8da085332782708d8767bcace5327a6ec7283c17cfb85e40b03cd2323a90ddc2" }
            };
    }
}
