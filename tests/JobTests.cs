/*
 * Drives the program's installer form and backend client through reflection, and starts a separate
 * BetaBackend process on a loopback port when a test needs a server. The static constructor points
 * the program at that port and at a new temporary data folder, and it builds the test package
 * whose SHA-256 later tests compare against. Call, Field and Folder reach private methods, fields
 * and static folders of Setup and its nested SetupForm. Call waits on any returned task, so async
 * methods finish on the test thread. StandIn returns only once the server is listening, and
 * disposing its Stopper kills that server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace LoneCue.Tests
{
    // One test per job of ../shared/JOBS.md, through the program's own classes, against the beta
    // backend stand-in. All of them share one class, so they run one after another.
    public class JobTests
    {
        /// <summary>
        /// Has the LC-XXXX-XXXX-XXXX shape the form checks for; tests pass it to StandIn so that
        /// the server accepts it.
        /// </summary>
        const string Invite = "LC-AB12-CD34-EF56";
        const string NoConnection = "Не удалось связаться с сервером LoneCue. Проверь интернет.";
        /// <summary>
        /// Job4 ends at this message even after a successful redemption, because StandIn passes "-"
        /// and the server then serves an empty signature.
        /// </summary>
        const string Unsigned = "Сервер прислал версию без верной подписи. Установка остановлена.";
        /// <summary>
        /// Package is built from these names plus a Lang folder; Job7 takes the first four to build
        /// an archive that lacks WebView2Loader.dll.
        /// </summary>
        static readonly string[] Needed = { "LoneCue.exe", "LoneCue.exe.config", "Microsoft.Web.WebView2.Core.dll",
                                            "Microsoft.Web.WebView2.Wpf.dll", "WebView2Loader.dll" };
        /// <summary>
        /// A new folder under the temp path for each test run, given to the program as
        /// XDG_DATA_HOME and used for every zip the tests write.
        /// </summary>
        static readonly string Data = Path.Combine(Path.GetTempPath(), "lonecue-tests-" + Guid.NewGuid().ToString("N"));
        static readonly int Port = FreePort();
        /// <summary>
        /// Setup is found by name because it is not public; Backend is used here only to reach the
        /// program's assembly.
        /// </summary>
        static readonly Type Setup = typeof(Backend).Assembly.GetType("LoneCue.Setup");
        static readonly Type SetupForm = Setup.GetNestedType("SetupForm", BindingFlags.NonPublic);
        static readonly string Package, PackageHash;

        // The program's static fields read these once, so they are set before its types are touched.
        static JobTests()
        {
            // With no server on Port, calls to this base URL fail, which Job1 relies on to reach
            // the connection message.
            Environment.SetEnvironmentVariable("LONECUE_API", "http://127.0.0.1:" + Port);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            // Keeps created forms from installing a WindowsFormsSynchronizationContext, which
            // would post async continuations to a message loop these tests never run.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // The trailing "/" makes Lang an empty folder entry, and Job7 expects it to be
            // unpacked as a directory.
            Package = Zip(Needed.Concat(new[] { "Lang/" }).ToArray());
            PackageHash = Hash(Package);
        }

        [Fact]
        public void Job1And2_WindowRejectsMalformedCodesBeforeSending()
        {
            var form = NewForm();
            Assert.True(form.Visible);
            Assert.Equal("Установить", ((Button)form.AcceptButton).Text);
            // No stand-in listens: a code that got past the check would end at the connection message.
            Assert.Equal("Код выглядит так: LC-XXXX-XXXX-XXXX.", Run(form, ""));
            Assert.Equal("Код выглядит так: LC-XXXX-XXXX-XXXX.", Run(form, "LC-AB12-CD34-EF5"));
            // Surrounding spaces and lower case are expected to pass the shape check, so this code
            // goes on to the network and fails there.
            Assert.Equal(NoConnection, Run(form, " lc-ab12-cd34-ef56 "));
        }

        [Fact]
        public void Job3_RefusesWhileTheAppRuns()
        {
            var form = NewForm();
            // Holding this named mutex stands for a running app; after the refusal, the button and
            // the text box must both be enabled again for another try.
            using (new Mutex(false, @"Local\LoneCue.Desktop"))
                Assert.StartsWith("LoneCue сейчас запущен.", Run(form, Invite));
            Assert.True(Field<Button>(form, "install").Enabled && Field<TextBox>(form, "code").Enabled);
        }

        [Fact]
        public void Job4_RedeemsAndStoresTheTokenAndWordsEachRefusal()
        {
            try
            {
                // The second code exists to be refused with 409: once Invite is bound to this
                // machine, the server refuses any other code that the same machine redeems.
                using (StandIn(Invite, "LC-2222-2222-2222"))
                {
                    Assert.Equal(Unsigned, Run(NewForm(), " lc-ab12-cd34-ef56 "));
                    string token;
                    // The token is expected under HKCU Software\LoneCue as DPAPI bytes for the
                    // current user, so Unprotect with no entropy must return the plain token.
                    using (var key = Registry.CurrentUser.OpenSubKey(@"Software\LoneCue"))
                        token = Encoding.UTF8.GetString(ProtectedData.Unprotect((byte[])key.GetValue("BetaToken"), null, DataProtectionScope.CurrentUser));
                    Assert.StartsWith("lcb_", token);
                    Assert.Equal(200, Backend.Check(token));

                    Assert.StartsWith("На этом компьютере уже активирован другой код.", Refused("LC-2222-2222-2222"));
                    // An unknown code gets 400, and the server counts it as a failed try for this
                    // machine.
                    Assert.Equal("Код приглашения не подошёл или уже использован.", Refused("LC-0000-0000-0000"));
                    // The 409 and the 400 above are the first two failures. Three more calls raise
                    // the count to five, and the server checks the count before adding, so the
                    // fourth call in this range gets 429.
                    Assert.Contains("Слишком много попыток. Попробуй через час.",
                        Enumerable.Range(0, 10).Select(i => Refused("LC-0000-0000-0000")));
                }
                // The server process has been killed here, so the same redemption now ends at the
                // connection message.
                Assert.Equal(NoConnection, Refused(Invite));
            }
            finally
            {
                // Removes the stored token so that later runs start without it; DeleteValue with
                // false does not throw when the value is missing, and ?. covers a missing key.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\LoneCue", true))
                    key?.DeleteValue("BetaToken", false);
            }
        }

        [Fact]
        public void Job5_ManifestWithoutAValidSignatureIsRefused()
        {
            using (StandIn(Invite))
            {
                var served = Call(SetupForm, "GetManifest", Backend.Redeem(Invite));
                Func<string, object> value = name => served.GetType().GetProperty(name).GetValue(served);
                Assert.Equal(PackageHash, value("sha256"));
                // The served signature is empty, so verification against the served version, hash
                // and size must fail.
                Assert.False(UpdateSignature.Verify((string)value("version"), (string)value("sha256"), (long)value("size"), (string)value("signature")));
                // A token the server never issued gets 401, which GetManifest is expected to
                // report with this message.
                Assert.Equal("На сервере пока нет версии для установки (HTTP 401).",
                    Fails(() => Call(SetupForm, "GetManifest", "lcb_not-issued")));
            }
            // Text that is not Base64 must give false rather than throw.
            Assert.False(UpdateSignature.Verify("1.4.0", PackageHash, 1, "not Base64!"));
            // 384 bytes from a generator seeded with 7 make the same well-formed Base64 on every
            // run, and that signature still must not verify.
            var wrong = new byte[384];
            new Random(7).NextBytes(wrong);
            Assert.False(UpdateSignature.Verify("1.4.0", PackageHash, 1, Convert.ToBase64String(wrong)));
        }

        [Fact]
        public void Job6_DownloadStreamsTheWholePackageAndChecksItsSize()
        {
            using (StandIn(Invite))
            {
                string token = Backend.Redeem(Invite);
                long size = new FileInfo(Package).Length;
                var form = NewForm();
                string zip = Path.Combine(Data, Guid.NewGuid() + ".zip");
                // The downloaded bytes must equal the package, and the form's progress bar must
                // read 1000 afterwards.
                Call(form, "Download", token, Manifest(PackageHash, size), zip);
                Assert.Equal(File.ReadAllBytes(Package), File.ReadAllBytes(zip));
                Assert.Equal(1000, Field<ProgressBar>(form, "progress").Value);
                // With a size one byte short of the real one, the size mismatch message is
                // expected. With one byte over, the server stops after the real size, so the
                // broken download message is expected. Each call writes to its own file.
                Assert.Equal("Размер загрузки не совпал.",
                    Fails(() => Call(form, "Download", token, Manifest(PackageHash, size - 1), zip + "1")));
                Assert.Equal("Загрузка оборвалась. Попробуй ещё раз.",
                    Fails(() => Call(form, "Download", token, Manifest(PackageHash, size + 1), zip + "2")));
            }
        }

        [Fact]
        public void Job7_UnpackChecksTheHashTheEntriesAndTheNeededFiles()
        {
            // Folder reads Setup's private static path fields, so the test checks the same folders
            // that Unpack and SwapIn use.
            string staging = Folder("Staging");
            // The hash is upper case and must still pass, and a size of 0 is accepted here.
            Call(SetupForm, "Unpack", Package, Manifest(PackageHash.ToUpperInvariant(), 0));
            Assert.True(File.Exists(Path.Combine(staging, "WebView2Loader.dll")) && Directory.Exists(Path.Combine(staging, "Lang")));

            Assert.StartsWith("Скачанные файлы не прошли проверку.", Fails(() => Call(SetupForm, "Unpack", Package, Manifest("00", 0))));
            // The hash of this archive is correct, so only the entry check can refuse
            // ../escaped.txt, an entry that would land outside staging.
            string climbing = Zip(Needed.Concat(new[] { "../escaped.txt" }).ToArray());
            Assert.Equal("Архив повреждён.", Fails(() => Call(SetupForm, "Unpack", climbing, Manifest(Hash(climbing), 0))));
            string partial = Zip(Needed.Take(4).ToArray());
            // The archive has four of the five needed files, so the message is expected to name
            // the missing one.
            Assert.Contains("WebView2Loader.dll", Fails(() => Call(SetupForm, "Unpack", partial, Manifest(Hash(partial), 0))));
            // After the failed unpacks, the staging folder is expected to be gone.
            Assert.False(Directory.Exists(staging));
        }

        [Fact]
        public void Job8_SwapInReplacesTheInstallAndRollsBack()
        {
            string install = Folder("InstallFolder"), staging = Folder("Staging"), previous = Folder("Previous");
            Directory.CreateDirectory(install);
            File.WriteAllText(Path.Combine(install, "old.txt"), "old");
            Directory.CreateDirectory(previous);
            // Nothing staged: the move fails and the old install comes back.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Assert.ThrowsAny<IOException>(() => Call(Setup, "SwapIn"));
            Assert.True(File.Exists(Path.Combine(install, "old.txt")));

            Directory.CreateDirectory(previous);
            Directory.CreateDirectory(staging);
            File.WriteAllText(Path.Combine(staging, "new.txt"), "new");
            Call(Setup, "SwapIn");
            Assert.True(File.Exists(Path.Combine(install, "new.txt")));
            // After a successful swap only the new files remain, and the Previous and Staging
            // folders are expected to be gone.
            Assert.False(File.Exists(Path.Combine(install, "old.txt")) || Directory.Exists(previous) || Directory.Exists(staging));
        }

        [Fact]
        public void Job9_CheckGivesTheStatusOfMe()
        {
            string token;
            using (StandIn(Invite))
            {
                token = Backend.Redeem(Invite);
                Assert.Equal(200, Backend.Check(token));
                Assert.Equal(401, Backend.Check("lcb_not-issued"));
            }
            // With the server stopped, Check returns 0 instead of throwing, which keeps a failed
            // connection apart from any HTTP status.
            Assert.Equal(0, Backend.Check(token));
        }

        [Fact]
        public void Job10_RefusalWordsEachStatus()
        {
            // The service name changes the wording of the same status: for 429, "Fish Audio" and
            // "Gemini" get different messages, and 500 is expected to give null.
            Assert.StartsWith("Доступ к бете LoneCue закрыт", Backend.Refusal(401, "Gemini"));
            Assert.StartsWith("Голосу нужна передышка", Backend.Refusal(429, "Fish Audio"));
            Assert.StartsWith("На сегодня лимит беты исчерпан", Backend.Refusal(429, "Gemini"));
            Assert.StartsWith("Gemini сейчас перегружен", Backend.Refusal(503, "Gemini"));
            Assert.Null(Backend.Refusal(500, "Gemini"));
        }

        static Form NewForm()
        {
            // SetupForm has no public constructor, so Activator is allowed a non-public one; Show
            // makes the form Visible, which Job1 checks.
            var form = (Form)Activator.CreateInstance(SetupForm, true);
            form.Show();
            return form;
        }

        static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        static string Folder(string name)
        {
            return (string)Setup.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        static string Run(Form form, string code)
        {
            // Run takes the code from this text box and reports only through the status label, so
            // the label text is the result.
            Field<TextBox>(form, "code").Text = code;
            Call(form, "Run");
            return Field<Label>(form, "status").Text;
        }

        // Calls a private method; a task is waited for and its result, if any, returned.
        static object Call(object target, string name, params object[] args)
        {
            // A Type target means a static method, which is invoked with a null instance.
            var type = target as Type ?? target.GetType();
            var method = type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            // Clearing the context keeps awaits inside the method from posting back to this
            // thread, which is blocked in GetResult below.
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                var task = method.Invoke(target is Type ? null : target, args) as Task;
                if (task == null) return null;
                task.GetAwaiter().GetResult();
                // A Task<T> has a Result property and a plain Task has none, so methods with no
                // value give null.
                return task.GetType().GetProperty("Result")?.GetValue(task);
            }
            catch (TargetInvocationException failure) { throw failure.InnerException; }
        }

        static string Fails(Action action) => Assert.ThrowsAny<Exception>(action).Message;

        /// <summary>
        /// Redeem is expected to report each refusal as an ArgumentException whose message is the
        /// text shown to the user.
        /// </summary>
        static string Refused(string code) => Assert.Throws<ArgumentException>(() => Backend.Redeem(code)).Message;

        static object Manifest(string sha256, long size)
        {
            // The version is fixed at 1.4.0, the same value StandIn serves; only the hash and the
            // size vary between tests.
            var manifest = Activator.CreateInstance(Setup.GetNestedType("Manifest", BindingFlags.NonPublic));
            foreach (var value in new Dictionary<string, object> { { "version", "1.4.0" }, { "sha256", sha256 }, { "size", size } })
                manifest.GetType().GetProperty(value.Key).SetValue(manifest, value.Value);
            return manifest;
        }

        // A zip in Data whose entries hold their own names; names ending in "/" are folders.
        static string Zip(params string[] entries)
        {
            Directory.CreateDirectory(Data);
            string path = Path.Combine(Data, Guid.NewGuid() + ".zip");
            using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                foreach (string name in entries)
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                        if (!name.EndsWith("/")) writer.Write(name);
            return path;
        }

        static string Hash(string path)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
        }

        static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port, and the probe is stopped so that the
            // server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Starts the stand-in on Port with the test package and these invite codes; disposing stops it.
        static IDisposable StandIn(params string[] codes)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BetaBackend.exe");
            // The arguments follow the server's order: port, version, package, signature file ("-"
            // for none), then the codes. Each argument is quoted so that paths with spaces stay
            // whole.
            var process = Process.Start(new ProcessStartInfo("mono",
                string.Join(" ", new[] { exe, Port.ToString(), "1.4.0", Package, "-" }.Concat(codes).Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading the first line waits until the listener has started, so requests sent right
            // after this do not race the server's startup.
            Assert.StartsWith("listening", process.StandardOutput.ReadLine());
            return new Stopper(process);
        }

        sealed class Stopper : IDisposable
        {
            readonly Process process;
            internal Stopper(Process process) { this.process = process; }
            /// <summary>
            /// Waiting after Kill makes sure the process has ended before the next test starts
            /// another server on the same Port.
            /// </summary>
            public void Dispose() { process.Kill(); process.WaitForExit(); }
        }
    }
}
