using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Obrozo.ProxyService.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Main runs in its own mono process, so its exit code and exact stdout and stderr text can
        /// be checked.
        /// </summary>
        private static int RunMain(string arguments, out string output, out string error)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(Broker).Assembly.Location + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEndAsync().Result;
                error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void MainRefusesInstallOutsideProgramFilesAndUnknownArguments()
        {
            string output, error;
            // CI runs as root, so the administrator check passes and Mono's empty Program Files
            // folder stops the install.
            Assert.Equal(1, RunMain("--install", out output, out error));
            // The whole stderr is one line ending in a newline, and the hresult is access denied.
            Assert.Equal("stage=install-directory; code=INSTALL_UNDER_PROGRAM_FILES; hresult=-2147024891" + Environment.NewLine, error);
            // Unknown flags and a malformed session command both exit with 2 and print nothing.
            foreach (string arguments in new[] { "--bogus", "--session 1 obrozo-proxy-session-0123456789abcdef0123456789abcdef" })
            {
                Assert.Equal(2, RunMain(arguments, out output, out error));
                Assert.Equal("", output + error);
            }
        }

        [Fact]
        public void FormatInstallErrorKeepsCodesAndWin32Numbers()
        {
            Assert.Equal("stage=administrator; code=ADMINISTRATOR_REQUIRED; hresult=-2147024891", Program.FormatInstallError("administrator", new UnauthorizedAccessException("ADMINISTRATOR_REQUIRED")));
            // When the message is free text rather than a code, the type name is used instead, so
            // the path never reaches the output. The hresult is IOException's default.
            Assert.Equal("stage=s; code=IOException; hresult=-2146232800", Program.FormatInstallError("s", new IOException("free text from C:\\path")));
            Win32Exception direct = new Win32Exception(1060, "SERVICE_COMMAND_FAILED");
            Assert.Equal("stage=sc-config; code=SERVICE_COMMAND_FAILED; hresult=" + direct.HResult + "; win32=1060", Program.FormatInstallError("sc-config", direct));
            // The win32 number is also taken from a Win32Exception wrapped as the inner exception.
            InvalidOperationException wrapped = new InvalidOperationException("SERVICE_COMMAND_FAILED", new Win32Exception(5));
            Assert.EndsWith("; win32=5", Program.FormatInstallError("sc-create", wrapped));
        }
    }
}
