/*
 * Installs the program for the current user from an invite code typed into a small Windows Forms
 * dialog. Run checks the code and redeems it through Backend for a token, which is stored
 * encrypted in the registry. It then fetches a JSON manifest, checks its signature, and streams
 * the zip to a temp file whose length must equal the manifest size. Unpack verifies the SHA-256,
 * extracts into a sibling staging folder and checks for required files. SwapIn then moves that
 * folder over the install folder, keeping the previous copy aside until the move succeeds.
 * Shortcuts are made and the installed exe is started; Fail turns any caught exception into status
 * text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LoneCue
{
    static class Setup
    {
        /// <summary>
        /// A per-user location under local application data, ending in Programs\LoneCue, so the
        /// install needs nothing outside the user's profile.
        /// </summary>
        static readonly string InstallFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "LoneCue");
        // Соседние папки, не подкаталоги.
        static readonly string Staging = InstallFolder + ".new";
        /// <summary>
        /// The suffixes keep staging, current and previous in one parent folder, e.g.
        /// Programs\LoneCue.new and Programs\LoneCue.old, so every Directory.Move in SwapIn stays
        /// on one volume.
        /// </summary>
        static readonly string Previous = InstallFolder + ".old";

        /// <summary>
        /// Filled by JavaScriptSerializer from the update response; all four values go to
        /// UpdateSignature.Verify together, size then bounds the download and sha256 is compared as
        /// lowercase hex in Unpack.
        /// </summary>
        sealed class Manifest
        {
            public string version { get; set; }
            public string sha256 { get; set; }
            public long size { get; set; }
            public string signature { get; set; }
        }

        /// <summary>
        /// The single-threaded apartment is required by Windows Forms and by the WScript.Shell COM
        /// object used in MakeShortcuts.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }

        // Старое уходит в .old, новое встаёт на место. Если это не получилось, старое возвращается.
        static void SwapIn() {
            // A leftover .old from an earlier run is removed first, because Directory.Move throws
            // when its destination already exists.
            if (Directory.Exists(Previous)) Directory.Delete(Previous, recursive: true);
            bool had = Directory.Exists(InstallFolder);
            if (had) Directory.Move(InstallFolder, Previous);
            // If the staging move throws, the old copy is moved back, but only if one was moved
            // away and nothing now sits in its place; the rethrow lets Run report the error.
            try { Directory.Move(Staging, InstallFolder); }
            catch { if (had && !Directory.Exists(InstallFolder)) Directory.Move(Previous, InstallFolder); throw; }
            // Deleting .old is best effort: the new version is already in place, and any stale
            // folder left behind is cleared at the start of the next SwapIn.
            if (had) { try { Directory.Delete(Previous, recursive: true); } catch { } }
        }

        /// <summary>
        /// One dialog holds the whole flow: code box, progress bar, status label and install
        /// button, with busy guarding the window against closing mid-install.
        /// </summary>
        sealed class SetupForm : Form
        {
            readonly TextBox code = new TextBox();
            readonly Button install = new Button();
            readonly Label status = new Label();
            readonly ProgressBar progress = new ProgressBar();
            /// <summary>
            /// True from the moment inputs are disabled until Fail runs or the launch has started;
            /// FormClosing reads it.
            /// </summary>
            bool busy;

            internal SetupForm()
            {
                Text = "Установка LoneCue";
                ClientSize = new Size(460, 250);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                BackColor = Color.FromArgb(22, 24, 36);
                ForeColor = Color.FromArgb(246, 243, 251);
                Font = new Font("Segoe UI", 10f);
                // If the icon can't be extracted, the form keeps its default icon instead of
                // failing to open.
                try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

                var title = new Label { Text = "LoneCue · закрытая бета",
                    Font = new Font("Segoe UI Semibold", 15f), AutoSize = true,
                    Location = new Point(20, 18) };
                var hint = new Label { Text = "Введи код приглашения. Код привяжется к этому компьютеру, программа скачается и установится сама.",
                    ForeColor = Color.FromArgb(195, 200, 218), Location = new Point(22, 56), Size = new Size(420, 42) };

                code.Location = new Point(22, 104);
                code.Size = new Size(416, 30);
                code.Font = new Font("Segoe UI", 13f);
                // Typed letters are uppercased as entered, matching the upper-case pattern that
                // Run shows when IsInvite rejects the text.
                code.CharacterCasing = CharacterCasing.Upper;
                code.MaxLength = 40;
                code.BackColor = Color.FromArgb(51, 56, 77);
                code.ForeColor = ForeColor;
                code.BorderStyle = BorderStyle.FixedSingle;

                progress.Location = new Point(22, 146);
                progress.Size = new Size(416, 8);
                progress.Visible = false;

                status.Location = new Point(22, 160);
                status.Size = new Size(416, 40);
                status.ForeColor = Color.FromArgb(235, 192, 242);

                install.Text = "Установить";
                install.Location = new Point(318, 204);
                install.Size = new Size(120, 34);
                install.FlatStyle = FlatStyle.Flat;
                install.FlatAppearance.BorderSize = 0;
                install.BackColor = Color.FromArgb(235, 192, 242);
                install.ForeColor = Color.FromArgb(22, 24, 36);
                // Run's main body catches its own exceptions and reports them through Fail, so
                // failures there end up as status text rather than escaping the click handler.
                install.Click += async (s, e) => await Run();
                // Pressing Enter in the code box starts the install too.
                AcceptButton = install;

                Controls.AddRange(new Control[] { title, hint, code, progress, status, install });

                // Closing is refused while busy so the window can't vanish during download or the
                // folder swap.
                FormClosing += (s, e) => { if (busy) e.Cancel = true; };
            }

            void Say(string text) => status.Text = text;

            async Task Run()
            {
                string invite = code.Text.Trim();
                if (!Backend.IsInvite(invite)) { Say("Код выглядит так: LC-XXXX-XXXX-XXXX."); code.Focus(); return; }

                bool ownInstance;
                // Creating and disposing the named mutex at once only probes it: ownInstance comes
                // back false when that name already exists in this session, because another
                // process holds it open.
                using (new Mutex(false, @"Local\LoneCue.Desktop", out ownInstance)) { }
                if (!ownInstance)
                {
                    Say("LoneCue сейчас запущен. Закрой его через значок в трее и нажми «Установить» ещё раз.");
                    return;
                }

                busy = true;
                // Both inputs are disabled before the first await, so a second click or Enter
                // can't start a parallel Run.
                install.Enabled = code.Enabled = false;
                progress.Visible = true;
                progress.Style = ProgressBarStyle.Marquee;

                // The catches below go from specific to general: ArgumentException and
                // InvalidDataException carry messages meant for the user, network, timeout and
                // access errors get fixed texts, and anything else is shown with its own message.
                try
                {
                    Say("Проверяю код…");
                    string token = null;
                    // Redeem is synchronous, so it runs on a pool thread; the token is assigned in
                    // the closure and read only after the await.
                    await Task.Run(() => token = Backend.Redeem(invite));
                    // The token is stored before any download, so it stays saved even if a later
                    // step fails.
                    SaveToken(token);
                    Say("Узнаю последнюю версию…");
                    var manifest = await GetManifest(token);
                    // The signature is checked before any bytes are downloaded; a mismatch ends
                    // the install through the InvalidDataException catch.
                    if (!UpdateSignature.Verify(manifest.version, manifest.sha256, manifest.size, manifest.signature))
                        throw new InvalidDataException("Сервер прислал версию без верной подписи. Установка остановлена.");
                    // A GUID makes the temp name unique, which Download needs because it opens the
                    // file with FileMode.CreateNew.
                    string zip = Path.Combine(Path.GetTempPath(), "LoneCue-" + Guid.NewGuid().ToString("N") + ".zip");
                    try
                    {
                        await Download(token, manifest, zip);
                        Say("Проверяю и распаковываю…");
                        // Download switched the bar to Continuous; hashing and extraction report
                        // no progress, so it goes back to Marquee.
                        progress.Style = ProgressBarStyle.Marquee;
                        await Task.Run(() => Unpack(zip, manifest));
                        Say("Ставлю…");
                        await Task.Run(() => SwapIn());
                    }
                    finally { try { File.Delete(zip); } catch { } }

                    string exe = Path.Combine(InstallFolder, "LoneCue.exe");
                    MakeShortcuts(exe);
                    Say("Готово! Запускаю LoneCue " + manifest.version + "…");
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = InstallFolder });
                    // busy is cleared before Close so FormClosing lets the window shut; the
                    // 1.2-second pause keeps the final message visible.
                    busy = false;
                    await Task.Delay(1200);
                    Close();
                }
                catch (ArgumentException failure) { Fail(failure.Message); }
                catch (InvalidDataException failure) { Fail(failure.Message); }
                catch (HttpRequestException) { Fail("Не удалось связаться с сервером LoneCue. Проверь интернет и попробуй ещё раз."); }
                catch (TaskCanceledException) { Fail("Сервер долго не отвечал. Попробуй ещё раз."); }
                catch (UnauthorizedAccessException) { Fail("Нет доступа к папке установки. Закрой LoneCue и попробуй ещё раз."); }
                catch (IOException failure) { Fail("Не получилось записать файлы: " + failure.Message); }
                catch (Exception failure) { Fail("Что-то пошло не так: " + failure.Message); }
            }

            void Fail(string message) {
                // Hides the progress bar and re-enables the inputs so the user can correct the
                // code or retry from the start.
                busy = false;
                progress.Visible = false;
                install.Enabled = code.Enabled = true;
                Say(message);
            }

            /// <summary>
            /// One shared client with no overall timeout, so a long download isn't cut off;
            /// GetManifest adds its own 30-second limit per request.
            /// </summary>
            static readonly HttpClient Client = Backend.NewClient(Timeout.InfiniteTimeSpan);

            static async Task<Manifest> GetManifest(string token)
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, Backend.Url + "/v1/update"))
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    // The redeemed token authenticates both update requests, sent in the same
                    // header.
                    request.Headers.Add("x-goog-api-key", token);
                    using (var response = await Client.SendAsync(request, cts.Token))
                    {
                        // A non-success status becomes an InvalidDataException so its text, with
                        // the status code, reaches the user.
                        if (!response.IsSuccessStatusCode)
                            throw new InvalidDataException("На сервере пока нет версии для установки (HTTP " + (int)response.StatusCode + ").");
                        return new JavaScriptSerializer().Deserialize<Manifest>(await response.Content.ReadAsStringAsync());
                    }
                }
            }

            async Task Download(string token, Manifest manifest, string zip)
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, Backend.Url + "/v1/update/download"))
                {
                    request.Headers.Add("x-goog-api-key", token);
                    // ResponseHeadersRead returns once headers arrive, so the body is streamed to
                    // disk block by block with progress instead of buffered in memory.
                    using (var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new InvalidDataException("Сервер не отдал файлы (HTTP " + (int)response.StatusCode + ").");
                        progress.Style = ProgressBarStyle.Continuous;
                        // A maximum of 1000 gives steps of a tenth of a percent.
                        progress.Maximum = 1000;
                        using (var source = await response.Content.ReadAsStreamAsync())
                        using (var target = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                        {
                            byte[] block = new byte[81920];
                            int count;
                            while ((count = await source.ReadAsync(block, 0, block.Length)) > 0)
                            {
                                // Checked before writing, so the file never grows past the
                                // declared size, even if the server sends more.
                                if (target.Length + count > manifest.size)
                                    throw new InvalidDataException("Размер загрузки не совпал.");
                                await target.WriteAsync(block, 0, count);
                                // The product is computed in long before dividing, so large files
                                // don't overflow; e.g. 81,920 bytes of 50,000,000 gives
                                // 81,920*1000/50,000,000 = 1.
                                progress.Value = (int)(target.Length * 1000 / manifest.size);
                                // N0 rounds megabytes to whole numbers, e.g. 12.6 MB shows as 13.
                                Say(string.Format("Скачиваю LoneCue {0}… {1:N0} из {2:N0} МБ",
                                    manifest.version, target.Length / 1048576.0, manifest.size / 1048576.0));
                            }
                            // A stream that ends early leaves the file shorter than the manifest
                            // size and is rejected here.
                            if (target.Length != manifest.size) throw new InvalidDataException("Загрузка оборвалась. Попробуй ещё раз.");
                        }
                    }
                }
            }

            static void Unpack(string zip, Manifest manifest)
            {
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(zip))
                {
                    // The hash bytes become lowercase hex without dashes, e.g. "A1-B2" becomes
                    // "a1b2"; the manifest value is lowercased too, so the case it arrives in
                    // doesn't matter.
                    string got = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (got != manifest.sha256.ToLowerInvariant())
                        throw new InvalidDataException("Скачанные файлы не прошли проверку. Попробуй ещё раз.");
                }

                // Any staging folder left by an earlier run is removed so extraction starts from
                // an empty directory.
                if (Directory.Exists(Staging)) Directory.Delete(Staging, recursive: true);
                Directory.CreateDirectory(Staging);
                // The trailing separator keeps the prefix check exact: without it, a path in a
                // sibling such as LoneCue.newer would also start with the staging path.
                string safeRoot = Path.GetFullPath(Staging) + Path.DirectorySeparatorChar;
                using (var archive = ZipFile.OpenRead(zip))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Entry names are resolved to full paths, so a name like "../x" lands
                        // outside staging and is rejected before anything is written.
                        string destination = Path.GetFullPath(Path.Combine(Staging, entry.FullName));
                        if (!destination.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Архив повреждён.");
                        // Zip entries ending in a slash are directories; they are created and have
                        // no content to extract.
                        if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                        {
                            Directory.CreateDirectory(destination);
                            continue;
                        }
                        // Parent folders are created because an archive may hold files without
                        // separate directory entries.
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        // Overwrite is on, so a repeated entry name keeps the last copy.
                        entry.ExtractToFile(destination, true);
                    }
                }

                // Перед подменой проверяем, что в новом каталоге есть всё, без чего программа не запустится.
                foreach (string needed in new[] { "LoneCue.exe", "LoneCue.exe.config",
                                                  "Microsoft.Web.WebView2.Core.dll",
                                                  "Microsoft.Web.WebView2.Wpf.dll",
                                                  "WebView2Loader.dll" })
                    if (!File.Exists(Path.Combine(Staging, needed))) {
                        // The incomplete staging folder is removed before throwing, so SwapIn
                        // never runs on it.
                        try { Directory.Delete(Staging, recursive: true); } catch { }
                        throw new InvalidDataException("В скачанной версии не хватает файла " + needed + ". Установка остановлена, напиши автору.");
                    }
            }

            // Ярлыки кладутся на рабочий стол и в меню «Пуск».
            static void MakeShortcuts(string exe)
            {
                // Programs is the current user's Start menu programs folder.
                string[] folders = { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                     Environment.GetFolderPath(Environment.SpecialFolder.Programs) };
                try
                {
                    // The WScript.Shell COM object is reached through dynamic late binding; any
                    // failure here is swallowed, so missing shortcuts never stop the launch.
                    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                    foreach (string folder in folders)
                    {
                        // GetFolderPath returns an empty string for a folder that doesn't exist on
                        // this machine, and such a folder is skipped.
                        if (string.IsNullOrEmpty(folder)) continue;
                        dynamic link = shell.CreateShortcut(Path.Combine(folder, "LoneCue.lnk"));
                        link.TargetPath = exe;
                        link.WorkingDirectory = Path.GetDirectoryName(exe);
                        // ",0" picks the first icon embedded in the exe.
                        link.IconLocation = exe + ",0";
                        link.Save();
                    }
                }
                catch { }
            }

            static void SaveToken(string token)
            {
                // DPAPI with CurrentUser scope ties the stored bytes to this Windows user; they go
                // under HKCU\Software\LoneCue using the value name from Backend.TokenName.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\LoneCue"))
                    key.SetValue(Backend.TokenName, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
            }
        }
    }
}
