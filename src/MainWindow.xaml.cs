/*
 * Drives the launcher window. The constructor disables every action button and then starts three
 * independent jobs: loading the news page into the embedded browser, fetching the server status
 * that fills the external links, and syncing the client files. The sync downloads a JSON manifest
 * and rejects the whole list if any entry fails the path, host, hash-format, executable or
 * protected-file checks. It then hashes each local file against the manifest and fetches the
 * mismatches one by one through a temporary file, which must pass its hash check before it
 * replaces the target. The async void jobs resume on the WPF UI thread, so they update controls
 * directly and share the link fields and the single HttpClient.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using LauncherMU.Methods;
using LauncherMU.Models;
using Microsoft.Win32;

namespace LauncherMU
{
    public partial class MainWindow : Window
    {
        // Lista oficial dos arquivos redistribuidos pelo servidor.
        private const string UpdateListUrl = "https://game-server.example/updates/list.json";
        /// <summary>
        /// Only this exact page may load inside the embedded browser; any other navigation is
        /// cancelled and handed to OpenExternalLink.
        /// </summary>
        private const string WebUrl = "https://game-server.example/updates/teladolauncher/index.php";
        private const string StatusUrl = "https://game-server.example/updates/status.php";
        /// <summary>
        /// Site link used when the status response is missing or unreadable, or when it gives no
        /// valid HTTPS site.
        /// </summary>
        private const string SiteFallback = "https://game-server.example/";
        /// <summary>
        /// Passed to CreateRoundRectRgn as both the ellipse width and the ellipse height of the
        /// window corners.
        /// </summary>
        private const int WindowCornerDiameter = 36;
        /// <summary>
        /// Resolved through the same normalization and root-confinement checks as manifest entries
        /// before it is launched.
        /// </summary>
        private const string MainExeName = "Main.exe";
        /// <summary>
        /// A manifest longer than this aborts the sync before any file is checked.
        /// </summary>
        private const int MaximumManifestFiles = 100000;
        /// <summary>
        /// Each file gets this many tries, with a wait of 750 ms and then 1500 ms between them.
        /// </summary>
        private const int MaximumDownloadAttempts = 3;

        /// <summary>
        /// Manifest entries with an executable extension must match one of these relative paths
        /// exactly, ignoring case and using backslash separators; any other executable aborts the
        /// sync.
        /// </summary>
        private static readonly HashSet<string> AllowedExecutableFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Main.exe",
            "dmosys\\dmoprotect.exe",
            "dmosys\\dmoprotect32.exe",
        };

        /// <summary>
        /// Only entries with one of these extensions go through the allowlist check; all other
        /// files skip it.
        /// </summary>
        private static readonly HashSet<string> ExecutableExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".com", ".bat", ".cmd", ".msi", ".ps1", ".vbs", ".js",
            ".jse", ".wsf", ".scr"
        };

        /// <summary>
        /// Shared by the status, manifest and file requests.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };

        /// <summary>
        /// Client root: every manifest path is resolved and confined under this folder.
        /// </summary>
        readonly string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Full path of the running launcher, which IsProtected always treats as protected so the
        /// manifest cannot overwrite it.
        /// </summary>
        readonly string launcherExe;
        /// <summary>
        /// Read once at startup; it supplies AllowHttp to EnsureAllowedUrl and ProtectedFiles to
        /// IsProtected.
        /// </summary>
        readonly LauncherConfig config;
        /// <summary>
        /// The link fields start at their fallbacks and are replaced only by LoadRemoteStatus; the
        /// button click handlers read them.
        /// </summary>
        string linkSite = SiteFallback;
        string linkDiscord = string.Empty;
        string linkWhatsapp = string.Empty;

        #region "Metodos"
        /// <summary>
        /// The buttons start disabled and are enabled by LoadRemoteStatus and StartSync as their
        /// data arrives. config must be set before the three calls, because EnsureAllowedUrl reads
        /// config.AllowHttp. None of the calls is awaited: the two async void methods return at
        /// their first await, so the window shows while they run.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            launcherExe = Process.GetCurrentProcess().MainModule.FileName;
            config = IniConfig.Load(System.IO.Path.Combine(baseDirectory, "Launcher.ini"));
            btnJogar.IsEnabled = false;
            btnConfiguracoes.IsEnabled = false;
            btnDiscord.IsEnabled = false;
            btnWhatsapp.IsEnabled = false;
            btnSite.IsEnabled = false;

            Browser();
            LoadRemoteStatus();
            StartSync();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StartAnimatedBackground();
        }

        private void StartAnimatedBackground()
        {
            try
            {
                // A missing video is not an error: the element is hidden and the black frame
                // border shows instead.
                string videoPath = System.IO.Path.Combine(baseDirectory, "Images", "LauncherBackground.mp4");
                if (!File.Exists(videoPath))
                {
                    videoBackground.Visibility = Visibility.Collapsed;
                    return;
                }

                // The XAML sets LoadedBehavior to Manual, so playback starts only with this
                // explicit Play.
                videoBackground.Source = new Uri(videoPath, UriKind.Absolute);
                videoBackground.Play();
            }
            catch
            {
                videoBackground.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Rewinds to zero and plays again so the muted background video loops.
        /// </summary>
        private void videoBackground_MediaEnded(object sender, RoutedEventArgs e)
        {
            videoBackground.Position = TimeSpan.Zero;
            videoBackground.Play();
        }

        /// <summary>
        /// Failures reported after playback starts arrive here rather than in
        /// StartAnimatedBackground's catch; hiding the element leaves the black background.
        /// </summary>
        private void videoBackground_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            videoBackground.Stop();
            videoBackground.Visibility = Visibility.Collapsed;
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // SourceInitialized is the first point at which a window handle exists, so the region
            // is applied here.
            ApplyRoundedWindowRegion();
        }

        private void ApplyRoundedWindowRegion()
        {
            IntPtr windowHandle = new WindowInteropHelper(this).Handle;
            if (windowHandle == IntPtr.Zero)
                return;

            // Sizes are rounded up and kept at least 1; for example, a width of 1000.4 becomes
            // 1001.
            int width = Math.Max(1, (int)Math.Ceiling(ActualWidth));
            int height = Math.Max(1, (int)Math.Ceiling(ActualHeight));
            // CreateRoundRectRgn leaves the right and bottom edges outside the region, so the +1
            // keeps the last pixel column and row visible.
            IntPtr region = CreateRoundRectRgn(0, 0, width + 1, height + 1, WindowCornerDiameter, WindowCornerDiameter);
            if (region == IntPtr.Zero)
                return;

            // After a successful SetWindowRgn the system owns the region and it must not be
            // deleted; only when the call returns 0 does this code still own it and free it.
            if (SetWindowRgn(windowHandle, region, true) == 0)
                DeleteObject(region);
        }

        private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            try
            {
                // DragMove returns when the button is released, moving the borderless window with
                // the mouse.
                DragMove();
            }
            catch
            {
                // O usuario pode soltar o botao antes da janela iniciar o arraste.
            }
        }

        /// <summary>
        /// The handlers are attached before the first Navigate so that the page's own navigation
        /// also passes through the filter. Any failure, including EnsureAllowedUrl rejecting a
        /// non-HTTPS address, leaves the panel blank instead of crashing the window.
        /// </summary>
        void Browser()
        {
            try
            {
                myWebBrowser.Navigating += new NavigatingCancelEventHandler(myWebBrowser_Navigating);
                myWebBrowser.LoadCompleted += new LoadCompletedEventHandler(myWebBrowser_LoadCompleted);
                EnsureAllowedUrl(WebUrl);
                myWebBrowser.Navigate(WebUrl);
            }
            catch
            {
                try { myWebBrowser.Navigate("about:blank"); }
                catch { }
            }
        }

        void myWebBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // Done on each completed load, before the link script below is injected.
            SuppressBrowserScriptErrors();

            // Garante que links dentro do noticias abram no proprio painel.
            try
            {
                // Setting every link's target to _self makes a click navigate this control, so the
                // click passes through myWebBrowser_Navigating.
                myWebBrowser.InvokeScript("eval", new object[] { "(function(){var a=document.getElementsByTagName('a');for(var i=0;i<a.length;i++){a[i].target='_self';}})();" });
            }
            catch
            {
                // Ignora sites sem scripts compativeis.
            }
        }

        void myWebBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // "about:blank" e usado internamente pelo WebBrowser e nao deve
            // ser tratado como link externo.
            if (e.Uri == null || e.Uri.AbsoluteUri == "about:blank")
                return;

            // Only a request for WebUrl itself stays in the panel. HttpRequestUrl compares scheme,
            // host, port, path and query but not the fragment, so WebUrl plus a #fragment stays,
            // while WebUrl with a different query is sent out.
            Uri officialUrl;
            if (Uri.TryCreate(WebUrl, UriKind.Absolute, out officialUrl) &&
                Uri.Compare(e.Uri, officialUrl, UriComponents.HttpRequestUrl, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return;
            }

            // Cancelling first keeps the foreign page out of the panel; OpenExternalLink then
            // refuses anything that is not HTTPS.
            e.Cancel = true;
            OpenExternalLink(e.Uri.AbsoluteUri);
        }

        void SuppressBrowserScriptErrors()
        {
            try
            {
                // Reads a private field of the WPF WebBrowser to reach the underlying ActiveX
                // browser, then sets its Silent property by late binding; if the field is absent,
                // nothing is changed.
                FieldInfo axField = typeof(System.Windows.Controls.WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
                object axWebBrowser = axField != null ? axField.GetValue(myWebBrowser) : null;
                if (axWebBrowser != null)
                    axWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, axWebBrowser, new object[] { true });
            }
            catch
            {
                // Em alguns ambientes, o WebBrowser pode nao expor o controle ActiveX.
            }
        }
        /// <summary>
        /// Every failure lands in the catch: network errors, an HTTP error status, unreadable JSON
        /// or a rejected URL. The catch shows the server as offline, falls back to SiteFallback and
        /// disables the chat buttons. Only a fully parsed status replaces the links.
        /// </summary>
        async void LoadRemoteStatus()
        {
            try
            {
                // O cache-buster impede que um CDN/proxy reexiba status antigo como se fosse novo.
                string statusRequestUrl = StatusUrl + "?nocache=" + DateTime.UtcNow.Ticks;
                // Checked after the query is appended; HTTPS always passes, while plain HTTP needs
                // AllowHttp or a loopback host.
                EnsureAllowedUrl(statusRequestUrl);
                LauncherStatus status;
                using (HttpResponseMessage response = await Http.GetAsync(statusRequestUrl))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                        status = new DataContractJsonSerializer(typeof(LauncherStatus)).ReadObject(stream) as LauncherStatus;
                }
                // A JSON null, or content that does not deserialize to LauncherStatus, gives null
                // here and is treated like a network failure.
                if (status == null)
                    throw new InvalidDataException("status.php retornou dados invalidos.");

                labelStatusServidor.Content = status.Online ? "Servidor online" : "Servidor Offline";
                labelStatusServidor.Foreground = new SolidColorBrush(status.Online
                    ? Color.FromRgb(0x54, 0xE6, 0x7D)
                    : Color.FromRgb(0xFF, 0x70, 0x80));

                // Each link is kept only if it is an absolute HTTPS address. Otherwise the site
                // falls back to SiteFallback and the chat links fall back to empty, which leaves
                // their buttons disabled.
                linkSite = ValidateExternalLink(status.Site, SiteFallback);
                linkDiscord = ValidateExternalLink(status.Discord, string.Empty);
                linkWhatsapp = ValidateExternalLink(status.Whatsapp, string.Empty);
                btnSite.IsEnabled = !string.IsNullOrWhiteSpace(linkSite);
                btnDiscord.IsEnabled = !string.IsNullOrWhiteSpace(linkDiscord);
                btnWhatsapp.IsEnabled = !string.IsNullOrWhiteSpace(linkWhatsapp);
            }
            catch
            {
                labelStatusServidor.Content = "Servidor Offline";
                labelStatusServidor.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x70, 0x80));
                linkSite = SiteFallback;
                btnSite.IsEnabled = true;
                btnDiscord.IsEnabled = false;
                btnWhatsapp.IsEnabled = false;
            }
        }

        /// <summary>
        /// Trims the value and returns the normalized absolute form of the parsed Uri; a blank
        /// value, a relative address, an http address or any other scheme returns the fallback.
        /// </summary>
        static string ValidateExternalLink(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            Uri uri;
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri))
                return fallback;
            if (uri.Scheme != Uri.UriSchemeHttps)
                return fallback;

            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Repeats the HTTPS check because the browser's Navigating handler also calls it with
        /// arbitrary page URLs. It first tries the browser executable found on disk, launched
        /// directly with the URL as one quoted argument; otherwise it hands the URL to the shell.
        /// Every failure, including a rejected scheme, ends in a warning box.
        /// </summary>
        void OpenExternalLink(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;
            try
            {
                Uri uri;
                if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) ||
                    uri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new InvalidOperationException("O endereco do link nao e valido.");
                }

                string chromeExe = FindChromeExecutable();
                if (!string.IsNullOrWhiteSpace(chromeExe))
                {
                    // Double quotes in the URL become %22, so a quote inside the URL cannot end
                    // the quoted argument early and add extra command-line switches.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = chromeExe,
                        Arguments = "--new-tab \"" + uri.AbsoluteUri.Replace("\"", "%22") + "\"",
                        WorkingDirectory = System.IO.Path.GetDirectoryName(chromeExe),
                        UseShellExecute = false
                    });
                    return;
                }

                // With UseShellExecute on, the system opens the https address with its registered
                // default handler.
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nao foi possivel abrir o link.\n\n" + ex.Message,
                    "DalbeLix Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Abre o Chrome da rota solicitada e usa registro/pastas comuns como fallback
        // caso a instalacao nao crie um alias em App Paths.
        static string FindChromeExecutable()
        {
            // Candidates are tried in order: the per-user App Paths key, the machine key, the
            // 32-bit registry view, then the usual install folders under LocalAppData and both
            // Program Files folders. The first candidate that exists as a file wins, and null
            // means none was found.
            var candidates = new List<string>();

            AddChromeRegistryPath(candidates, @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe");
            AddChromeRegistryPath(candidates, @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe");
            AddChromeRegistryPath(candidates, @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe");

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            if (!string.IsNullOrWhiteSpace(localAppData))
                candidates.Add(System.IO.Path.Combine(localAppData, "Google", "Chrome", "Application", "chrome.exe"));
            if (!string.IsNullOrWhiteSpace(programFiles))
                candidates.Add(System.IO.Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe"));
            if (!string.IsNullOrWhiteSpace(programFilesX86))
                candidates.Add(System.IO.Path.Combine(programFilesX86, "Google", "Chrome", "Application", "chrome.exe"));

            return candidates.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));
        }

        static void AddChromeRegistryPath(List<string> candidates, string registryKey)
        {
            try
            {
                // Reads the key's default value; a missing key yields null and is skipped, and
                // registry errors are swallowed. Surrounding quotes are stripped so that
                // File.Exists can test the bare path.
                string value = Registry.GetValue(registryKey, string.Empty, null) as string;
                if (!string.IsNullOrWhiteSpace(value))
                    candidates.Add(value.Trim().Trim('"'));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The click handlers pass whatever LoadRemoteStatus last stored; an empty link makes
        /// OpenExternalLink return at once.
        /// </summary>
        private void btnDiscord_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalLink(linkDiscord);
        }

        private void btnWhatsapp_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalLink(linkWhatsapp);
        }

        private void btnSite_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalLink(linkSite);
        }

        /// <summary>
        /// Works in two passes. The first pass hashes every local file to collect the missing or
        /// changed ones, and the second downloads them in manifest order. The whole manifest is
        /// validated before any folder is created or any file is touched. Any exception stops the
        /// sync and leaves btnJogar disabled, so the game cannot be started on a partial update;
        /// files already replaced stay replaced.
        /// </summary>
        async void StartSync()
        {
            btnJogar.IsEnabled = false;
            labelAtualizacao.Content = "Obtendo lista de arquivos do servidor...";

            try
            {
                ServerFile[] serverFiles = await GetServerFileList();
                ValidateServerList(serverFiles);
                // Settings unlock as soon as the manifest is accepted, even if later checks or
                // downloads fail.
                btnConfiguracoes.IsEnabled = true;

                var actions = new List<ServerFile>();
                int checkedFiles = 0;

                foreach (ServerFile serverFile in serverFiles)
                {
                    // ValidateServerList has already run these same calls on every entry, so they
                    // succeed here.
                    string relativePath = NormalizeRelativePath(serverFile.Name);
                    string localPath = SafeLocalPath(relativePath);
                    string folder = System.IO.Path.GetDirectoryName(localPath);
                    // Parent folders are created during the check pass, even for files that are
                    // already up to date.
                    if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    checkedFiles++;
                    labelAtualizacao.Content = string.Format("Verificando {0}... ({1}/{2})", relativePath, checkedFiles, serverFiles.Length);

                    // A missing file or a hash mismatch queues the entry; IsFileUpToDate reads
                    // each existing file in full.
                    if (!File.Exists(localPath) || !IsFileUpToDate(localPath, serverFile.Hash))
                        actions.Add(serverFile);
                }

                int totalActions = actions.Count;
                int done = 0;
                foreach (ServerFile serverFile in actions)
                {
                    string relativePath = NormalizeRelativePath(serverFile.Name);
                    string localPath = SafeLocalPath(relativePath);

                    // Shows the 1-based number of the file now downloading; for example, with two
                    // of ten done it reads (3/10).
                    labelAtualizacao.Content = string.Format("Baixando {0}... ({1}/{2})", relativePath, done + 1, totalActions);
                    await DownloadAndVerify(serverFile.Url, localPath, serverFile.Hash);
                    done++;
                    SetProgress(done, totalActions);
                }

                // If nothing was downloaded the bar never moved, so it is set to 100% here in
                // every case.
                labelAtualizacao.Content = totalActions == 0 ? "Cliente atualizado!" : "Sincronizacao concluida!";
                labelAtualizacaoPorcentagem.Content = "100%";
                progressBar.Value = 100;
                btnJogar.IsEnabled = true;
            }
            catch (Exception ex)
            {
                labelAtualizacao.Content = "Erro: " + ex.Message;
                labelAtualizacaoPorcentagem.Content = "ERRO";
            }
        }

        /// <summary>
        /// For example, 3 of 8 gives 37.5, shown with two decimals in the current culture; a total
        /// of zero or less counts as complete.
        /// </summary>
        void SetProgress(int current, int total)
        {
            double value = total <= 0 ? 100 : (current / (double)total) * 100;
            progressBar.Value = value;
            labelAtualizacaoPorcentagem.Content = value.ToString("0.00") + "%";
        }

        /// <summary>
        /// Parses the whole body as a JSON array of ServerFile. A null result throws, but an empty
        /// array passes, and the sync then reports the client as up to date.
        /// </summary>
        async Task<ServerFile[]> GetServerFileList()
        {
            EnsureAllowedUrl(UpdateListUrl);

            using (HttpResponseMessage response = await Http.GetAsync(UpdateListUrl))
            {
                response.EnsureSuccessStatusCode();

                using (Stream stream = await response.Content.ReadAsStreamAsync())
                {
                    ServerFile[] files = new DataContractJsonSerializer(typeof(ServerFile[])).ReadObject(stream) as ServerFile[];
                    if (files == null)
                        throw new InvalidDataException("list.json invalido ou vazio.");

                    return files;
                }
            }
        }

        /// <summary>
        /// All or nothing: one bad entry throws, and no file is checked or downloaded. Each entry
        /// must have a name, URL and hash, and must map inside the client folder. It must not be
        /// the launcher or a configured protected file, must pass the executable allowlist and must
        /// come from the manifest's host. Its hash must be 64 hex characters, and its normalized
        /// path must be unique.
        /// </summary>
        void ValidateServerList(ServerFile[] files)
        {
            if (files.Length > MaximumManifestFiles)
                throw new InvalidDataException("list.json excede o limite de arquivos permitido.");

            // Duplicates are found on the normalized path, ignoring case, so Data/a.bmd and
            // data\A.BMD collide.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ServerFile serverFile in files)
            {
                if (serverFile == null ||
                    string.IsNullOrWhiteSpace(serverFile.Name) ||
                    string.IsNullOrWhiteSpace(serverFile.Url) ||
                    string.IsNullOrWhiteSpace(serverFile.Hash))
                {
                    throw new InvalidDataException("list.json contem registro incompleto.");
                }

                string relativePath = NormalizeRelativePath(serverFile.Name);
                string localPath = SafeLocalPath(relativePath);
                if (IsProtected(localPath))
                    throw new InvalidDataException("O manifesto tentou alterar arquivo protegido: " + relativePath);
                ValidateExecutableAllowlist(relativePath);
                EnsureAllowedDownloadUrl(serverFile.Url);

                // Sixty-four hex characters encode the 32-byte SHA-256 digest; letter case is free
                // because IsFileUpToDate compares without it.
                if (serverFile.Hash.Length != 64 || !serverFile.Hash.All(IsHex))
                    throw new InvalidDataException("Hash SHA-256 invalido: " + relativePath);
                if (!seen.Add(relativePath))
                    throw new InvalidDataException("Arquivo duplicado no list.json: " + relativePath);
            }
        }

        static bool IsHex(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        /// <summary>
        /// Turns both slash kinds into the platform separator and strips leading separators, then
        /// rejects rooted paths and any '.', '..' or empty segment. For example, '/Data//x.bmd'
        /// splits into Data, an empty segment and x.bmd and is rejected, while 'Data/x.bmd' returns
        /// Data\x.bmd on Windows.
        /// </summary>
        string NormalizeRelativePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidDataException("Caminho de arquivo vazio.");

            string normalized = path.Replace('/', System.IO.Path.DirectorySeparatorChar)
                                    .Replace('\\', System.IO.Path.DirectorySeparatorChar)
                                    .TrimStart(System.IO.Path.DirectorySeparatorChar);
            // A drive path such as C:\x survives the trimming above and is caught here.
            if (System.IO.Path.IsPathRooted(normalized))
                throw new InvalidDataException("Caminho absoluto bloqueado: " + path);

            string[] parts = normalized.Split(System.IO.Path.DirectorySeparatorChar);
            if (parts.Any(p => p == ".." || p == "." || p.Length == 0))
                throw new InvalidDataException("Caminho inseguro bloqueado: " + path);

            return string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), parts);
        }

        /// <summary>
        /// A second guard after NormalizeRelativePath: the combined path is fully resolved and must
        /// start with the root plus a separator, so a sibling folder whose name merely begins with
        /// the root's name is also refused. Returns the absolute path.
        /// </summary>
        string SafeLocalPath(string relative)
        {
            // Any trailing separator is trimmed and then exactly one is added back, so the prefix
            // test works whether or not BaseDirectory ends with one.
            string root = System.IO.Path.GetFullPath(baseDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            string rootWithSeparator = root + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(rootWithSeparator, relative));
            if (!full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Tentativa de gravar fora da pasta do cliente: " + relative);
            return full;
        }

        /// <summary>
        /// Only the scheme and host are judged. HTTPS always passes, while any other scheme passes
        /// only when AllowHttp is set or the host is one of the local names listed; a relative or
        /// malformed URL throws.
        /// </summary>
        void EnsureAllowedUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                throw new InvalidDataException("URL invalida: " + url);

            bool localTest = uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || uri.Host == "127.0.0.1"
                || uri.Host == "::1";

            if (uri.Scheme != Uri.UriSchemeHttps && !(config.AllowHttp || localTest))
                throw new InvalidDataException("HTTP bloqueado. Use HTTPS ou AllowHttp=1 somente para testes.");
        }

        /// <summary>
        /// Adds a host check on top of EnsureAllowedUrl: the file must come from the same host as
        /// UpdateListUrl, ignoring case, although port and scheme may differ. When the manifest URL
        /// itself is a loopback address, the host check is skipped. This runs both during
        /// validation and again before each download.
        /// </summary>
        void EnsureAllowedDownloadUrl(string url)
        {
            EnsureAllowedUrl(url);

            Uri manifestUri = new Uri(UpdateListUrl);
            Uri fileUri = new Uri(url);
            if (!manifestUri.IsLoopback && !fileUri.Host.Equals(manifestUri.Host, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Download fora do host oficial bloqueado: " + fileUri.Host);
        }

        /// <summary>
        /// The launcher is matched by its full path. Configured entries are trimmed and matched
        /// against the path relative to baseDirectory, ignoring case and slash direction. A null
        /// ProtectedFiles list protects only the launcher.
        /// </summary>
        bool IsProtected(string fullPath)
        {
            if (fullPath.Equals(launcherExe, StringComparison.OrdinalIgnoreCase))
                return true;

            string relative = MakeRelativePath(baseDirectory, fullPath).Replace('/', '\\');
            foreach (string item in config.ProtectedFiles ?? new string[0])
            {
                string protectedItem = item.Trim().Replace('/', '\\');
                if (relative.Equals(protectedItem, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Path.GetExtension looks only at the last extension, so a.exe.bak is not checked while
        /// tool.bat is, and tool.bat must then appear in AllowedExecutableFiles with the same
        /// folders.
        /// </summary>
        static void ValidateExecutableAllowlist(string relativePath)
        {
            string extension = System.IO.Path.GetExtension(relativePath);
            if (!ExecutableExtensions.Contains(extension))
                return;

            string normalized = relativePath.Replace('/', '\\');
            if (!AllowedExecutableFiles.Contains(normalized))
                throw new InvalidDataException("Executável não autorizado no list.json: " + relativePath);
        }

        /// <summary>
        /// Builds URIs for the base folder and for the file, and lets MakeRelativeUri compute the
        /// difference. The trailing separator makes the base count as a directory. The result is
        /// unescaped, so %20 turns back into a space, and slashes become the platform separator;
        /// for example, base C:\Game and file C:\Game\Data\a.bmd give Data\a.bmd.
        /// </summary>
        static string MakeRelativePath(string basePath, string fullPath)
        {
            Uri folder = new Uri(AppendDirectorySeparator(System.IO.Path.GetFullPath(basePath)));
            Uri file = new Uri(System.IO.Path.GetFullPath(fullPath));
            return Uri.UnescapeDataString(folder.MakeRelativeUri(file).ToString())
                .Replace('/', System.IO.Path.DirectorySeparatorChar);
        }

        static string AppendDirectorySeparator(string path)
        {
            return path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())
                ? path
                : path + System.IO.Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Hashes the whole file with SHA-256 and compares the uppercase hex text with the manifest
        /// hash, ignoring case. A file that cannot be opened throws instead of returning false; in
        /// the check pass, this aborts the sync.
        /// </summary>
        static bool IsFileUpToDate(string filePath, string serverHash)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                string localHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                return localHash.Equals(serverHash, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Writes to the destination path plus .download, verifies the hash, then swaps the file
        /// in, so the old file is untouched until the new one has passed the check. Each try starts
        /// with a fresh temporary file, and a failed try deletes it. After the last failure, an
        /// IOException wrapping the last error is thrown.
        /// </summary>
        async Task DownloadAndVerify(string fileUrl, string destinationPath, string expectedHash)
        {
            EnsureAllowedDownloadUrl(fileUrl);

            string tempPath = destinationPath + ".download";
            string backupPath = destinationPath + ".backup";
            Exception lastError = null;

            for (int attempt = 1; attempt <= MaximumDownloadAttempts; attempt++)
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);

                try
                {
                    // ResponseHeadersRead lets the body stream straight to disk instead of being
                    // buffered whole in memory.
                    using (HttpResponseMessage response = await Http.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        using (Stream input = await response.Content.ReadAsStreamAsync())
                        using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                            await input.CopyToAsync(output);
                    }

                    if (!IsFileUpToDate(tempPath, expectedHash))
                        throw new InvalidDataException("Hash incorreto após download: " + System.IO.Path.GetFileName(destinationPath));

                    // Any stale backup from an earlier run is removed before the swap.
                    if (File.Exists(backupPath))
                        File.Delete(backupPath);

                    if (File.Exists(destinationPath))
                    {
                        // File.Replace puts the checked file in place of the existing one and
                        // keeps the old content in backupPath, which is deleted afterwards; the
                        // final argument ignores metadata merge errors.
                        File.Replace(tempPath, destinationPath, backupPath, true);
                        if (File.Exists(backupPath))
                            File.Delete(backupPath);
                    }
                    else
                    {
                        // New files are simply moved into place; their parent folder was created
                        // during the check pass.
                        File.Move(tempPath, destinationPath);
                    }

                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                    // The wait is 750 ms after the first failure and 1500 ms after the second; no
                    // wait follows the last try.
                    if (attempt < MaximumDownloadAttempts)
                        await Task.Delay(750 * attempt);
                }
            }

            // lastError is always set here, because the loop ends without returning only after a
            // caught failure.
            throw new IOException("Falha após " + MaximumDownloadAttempts + " tentativas: " + lastError.Message, lastError);
        }

        /// <summary>
        /// The button is enabled only after a full sync. Main.exe goes through the same path checks
        /// as manifest entries and is started through the shell with the runas verb, so Windows
        /// asks for elevation. The launcher closes as soon as the start request succeeds.
        /// </summary>
        private void btnJogar_Click(object sender, RoutedEventArgs e)
        {
            string mainPath = SafeLocalPath(NormalizeRelativePath(MainExeName));
            if (!File.Exists(mainPath))
            {
                MessageBox.Show("O Main nao foi encontrado: Main.exe");
                return;
            }

            try
            {
                // O jogo exige permissão elevada.
                // Usa a janela de Administrador automaticamente.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = mainPath,
                    WorkingDirectory = baseDirectory,
                    UseShellExecute = true,
                    Verb = "runas"
                };

                Process.Start(startInfo);

                Close();
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                MessageBox.Show("A abertura do Main como administrador foi cancelada.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao executar o Main: " + ex.Message);
            }
        }

        private void btnConfiguracoes_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally; the button is enabled only once the manifest has been accepted.
            new Opcoes().ShowDialog();
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnMinimizar_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Win32 region functions used only by ApplyRoundedWindowRegion.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);

        [DllImport("user32.dll", EntryPoint = "SetWindowRgn")]
        static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool redraw);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        static extern bool DeleteObject(IntPtr hObject);
        #endregion
    }
}
