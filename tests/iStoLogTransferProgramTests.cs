/*
 * Runs the program's MainProgram in-process against real servers and checks exit codes, uploaded
 * files and the log it writes. Each test gets a fresh temporary working folder, a clean set of
 * proxy variables and an empty upload home from the constructor, and Dispose removes the folder.
 * WriteAccessCode produces the access_key.code that MainProgram reads. Uploaded and ProxyConnects
 * inspect what the servers received, and tests compare proxy counts taken before and after a run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using iStoLogTransfer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iStoLogTransfer.Tests
{
    // Runs the program as Main does, in a temporary working folder, against the local sshd and tinyproxy
    // that scripts/servers.sh starts, with stubs/ first on PATH.
    public class iStoLogTransferProgramTests : IDisposable
    {
        private const string SftpHome = "/home/istosftp";
        private const string PassPhrase = "isto-pass";
        private const string Proxy = "127.0.0.1:8888";
        /// <summary>
        /// Folder holding the client keys and tinyproxy.log; the ISTO_SERVERS variable overrides
        /// the default.
        /// </summary>
        private static readonly string Servers = Environment.GetEnvironmentVariable("ISTO_SERVERS") ?? "/tmp/isto-servers";
        private static readonly string Stubs = FindStubs();
        /// <summary>
        /// Captured once, so each constructor prepends stubs/ to the same base PATH rather than to
        /// a PATH that grows with every test.
        /// </summary>
        private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH");
        private readonly string work;

        public iStoLogTransferProgramTests()
        {
            work = Path.Combine(Path.GetTempPath(), "isto-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(work, "up"));
            // Relative paths used by the program and the helpers (access_key.code,
            // iStoLogTransfer.log, the ini and up/) resolve inside this test's own folder.
            Environment.CurrentDirectory = work;
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + OriginalPath);
            // Clears every proxy source a test may set, because environment variables outlive the
            // previous test in the same process.
            foreach (var name in new[] { "NETSH_WINHTTP_PROXY", "NETSH_WINHTTP_BYPASS", "HKCU_PROXY_SERVER", "HKCU_PROXY_OVERRIDE", "http_proxy", "HTTP_PROXY", "https_proxy", "HTTPS_PROXY", "all_proxy", "no_proxy" })
            {
                Environment.SetEnvironmentVariable(name, null);
            }
            // Empties the upload home so Uploaded() shows only what this test sent.
            foreach (var file in Uploaded())
            {
                File.Delete(Path.Combine(SftpHome, file));
            }
        }

        public void Dispose()
        {
            // Moves off the folder first, so it is not the current directory when it is deleted.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(work, true);
        }

        private static string FindStubs()
        {
            // Walks up from the test binaries' folder to the first ancestor that contains stubs/.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs");
        }

        private static void WriteAccessCode(string key, params string[] proxy)
        {
            // Arguments are user, host, passphrase and key path, followed by an optional proxy
            // host and port; the stub's standard output becomes the access code.
            var info = new ProcessStartInfo(Path.Combine(Stubs, "make-access-code"),
                string.Join(" ", new[] { "istosftp", "localhost", PassPhrase, Path.Combine(Servers, key) }.Concat(proxy)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                // Reads all of standard output before WaitForExit, because a child blocked on a
                // full pipe would never exit.
                var code = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                File.WriteAllText("access_key.code", code);
            }
        }

        private static string Log()
        {
            return File.ReadAllText("iStoLogTransfer.log");
        }

        private static string[] Uploaded()
        {
            // Hidden dot files are skipped and names are sorted, so the result can be compared
            // with an expected array whatever order the directory lists them in.
            return Directory.GetFiles(SftpHome).Select(Path.GetFileName).Where(f => !f.StartsWith(".")).OrderBy(f => f).ToArray();
        }

        // HOST:PORT where nothing listens
        private static string DeadProxy()
        {
            // Port 0 makes the OS pick a free port, and stopping the listener leaves that port
            // with nothing listening.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "127.0.0.1:" + port;
        }

        private static int ProxyConnects()
        {
            // Counts tunnels tinyproxy opened to the SFTP port; the log is cumulative, so callers
            // compare counts from before and after a run.
            return File.ReadAllLines(Path.Combine(Servers, "tinyproxy.log")).Count(l => l.Contains("CONNECT localhost:22"));
        }

        [Fact]
        public void UploadsEveryFileOfTheFolder()
        {
            WriteAccessCode("client_key");
            File.WriteAllText("up/a.txt", "first file\n");
            File.WriteAllBytes("up/b.bin", new byte[] { 0, 1, 2, 255 });

            // The exit code is 0, and each file then appears under its own name with identical
            // bytes, including the non-text byte 255.
            Assert.Equal(0, iStoLogTransferProgram.MainProgram(new[] { "up" }));

            Assert.Equal(new[] { "a.txt", "b.bin" }, Uploaded());
            Assert.Equal("first file\n", File.ReadAllText(Path.Combine(SftpHome, "a.txt")));
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(SftpHome, "b.bin")));
            Assert.Contains("ファイル名(a.txt)でアップロードしました。", Log());
            Assert.Contains("ファイル名(b.bin)でアップロードしました。", Log());
        }

        [Fact]
        public void ConnectionTestUploadsNothing()
        {
            WriteAccessCode("client_key");
            File.WriteAllText("up/a.txt", "not sent");

            // -C only connects: the exit code is still 0, but a.txt must not reach the server.
            Assert.Equal(0, iStoLogTransferProgram.MainProgram(new[] { "up", "-C" }));

            Assert.Empty(Uploaded());
            Assert.Contains("接続テストが完了しました。", Log());
        }

        [Theory]
        [InlineData(1, "NETSH_WINHTTP_PROXY")]
        [InlineData(2, "http_proxy")]
        [InlineData(3, "HKCU_PROXY_SERVER")]
        [InlineData(4, null)]
        public void ConnectsThroughTheProxyThatEachMethodFinds(int method, string setting)
        {
            // In the null case there is no single setting to check. Method 4 must win even though
            // a dead proxy is set for method 1.
            if (setting == null)
            {
                // access_key.code's proxy lines; a dead WinHTTP proxy that method 1 finds must not replace them
                WriteAccessCode("client_key", "127.0.0.1", "8888");
                Environment.SetEnvironmentVariable("NETSH_WINHTTP_PROXY", DeadProxy());
            }
            else
            {
                WriteAccessCode("client_key");
                Environment.SetEnvironmentVariable(setting, method == 2 ? "http://" + Proxy : Proxy);
            }
            // The count is taken before the run, so the later check only passes if this run went
            // through tinyproxy.
            var connects = ProxyConnects();

            Assert.Equal(0, iStoLogTransferProgram.MainProgram(new[] { "up", "-C" }));

            Assert.Contains(string.Format("方法{0} で、SFTPサーバに接続しました。", method), Log());
            Assert.True(ProxyConnects() > connects, "tinyproxy saw no CONNECT");
        }

        [Fact]
        public async Task ProxyListingsLongerThanAPipeHoldsAreRead()
        {
            // netsh (method 1, a dead proxy) and Get-ItemProperty (method 3, tinyproxy) print bypass lists of about 85 KB
            WriteAccessCode("client_key");
            // Builds 5000 names, host10000.example to host14999.example, each 17 characters plus a
            // separator, for 5000 × 18 − 1 = 89,999 characters.
            var bypass = string.Join(";", Enumerable.Range(10000, 5000).Select(n => "host" + n + ".example"));
            Environment.SetEnvironmentVariable("NETSH_WINHTTP_PROXY", DeadProxy());
            Environment.SetEnvironmentVariable("NETSH_WINHTTP_BYPASS", bypass);
            Environment.SetEnvironmentVariable("HKCU_PROXY_SERVER", Proxy);
            Environment.SetEnvironmentVariable("HKCU_PROXY_OVERRIDE", bypass);

            // MainProgram runs on a task so that a hang can be detected by the 60-second race
            // instead of blocking the test.
            var run = Task.Run(() => iStoLogTransferProgram.MainProgram(new[] { "up", "-C" }));

            // WhenAny returns the run only if it finished before the delay.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(60))));
            Assert.Equal(0, await run);
            // Method 1's proxy is dead, so the connection must come through method 3's tinyproxy.
            Assert.Contains("方法3 で、SFTPサーバに接続しました。", Log());
        }

        [Fact]
        public void BadArgumentsOrNoAccessCodeExitWithOne()
        {
            // The first call runs before any access code exists. The later calls have a valid code
            // but no folder argument, a lowercase -c, or an extra argument.
            Assert.Equal(1, iStoLogTransferProgram.MainProgram(new[] { "up", "-C" }));
            WriteAccessCode("client_key");
            Assert.Equal(1, iStoLogTransferProgram.MainProgram(new string[0]));
            Assert.Equal(1, iStoLogTransferProgram.MainProgram(new[] { "up", "-c" }));
            Assert.Equal(1, iStoLogTransferProgram.MainProgram(new[] { "up", "-C", "x" }));
            Assert.Empty(Uploaded());
        }

        [Theory]
        [InlineData(2, "Proxy=127.0.0.1", "3行目の形式が不正です。'ProxyServer='で始まる必要があります。")]
        [InlineData(3, "ProxyPrt=8888", "4行目の形式が不正です。'ProxyPort='で始まる必要があります。")]
        [InlineData(3, "ProxyPort=port", "4行目の形式が不正です。'ProxyPort='の後ろには数値が必要です。")]
        public void MalformedProxyLinesFail(int line, string text, string message)
        {
            WriteAccessCode("client_key");
            // The access code is split on CRLF, so index 2 is the third line and index 3 the
            // fourth, which the expected messages name.
            var lines = File.ReadAllText("access_key.code").Split(new[] { "\r\n" }, StringSplitOptions.None);
            lines[line] = text;
            File.WriteAllText("access_key.code", string.Join("\r\n", lines));

            // Malformed proxy lines give exit code 2, unlike the argument errors, which give 1.
            Assert.Equal(2, iStoLogTransferProgram.MainProgram(new[] { "up", "-C" }));

            Assert.Contains(message, Log());
        }

        [Fact]
        public void KeyTheServerRefusesFails()
        {
            WriteAccessCode("other_key");
            File.WriteAllText("up/a.txt", "not sent");

            // The server rejects other_key, so the run fails with 2 before any file is sent.
            Assert.Equal(2, iStoLogTransferProgram.MainProgram(new[] { "up" }));

            Assert.Contains("SFTPサーバへの接続に失敗しました。", Log());
            Assert.Empty(Uploaded());
        }

        [Theory]
        [InlineData("level=debug", " DEBUG:", null)]
        [InlineData(null, " INFO :", "実行ログ設定ファイルを開けませんでした")]
        [InlineData("level=verbose", " INFO :", "不正記述")]
        public void LogLevelComesFromTheIni(string ini, string expected, string warning)
        {
            // With a null ini the file is not written at all, which tests the case where the
            // settings file cannot be opened.
            if (ini != null)
            {
                File.WriteAllText("log_config_for_v_gen2.ini", ini + "\r\n");
            }

            // The return value is ignored, because with no arguments only the log written during
            // startup matters here.
            iStoLogTransferProgram.MainProgram(new string[0]);

            Assert.Contains(expected, Log());
            // DEBUG lines appear only for level=debug. A missing file or an unknown level falls
            // back to INFO and adds a WARN line.
            Assert.Equal(ini == "level=debug", Log().Contains(" DEBUG:"));
            if (warning != null)
            {
                Assert.Contains(" WARN :", Log());
                Assert.Contains(warning, Log());
            }
        }
    }
}
