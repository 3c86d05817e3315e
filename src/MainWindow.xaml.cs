/*
 * Builds and manages a list of installed programs. A background scan reads the three registry
 * Uninstall branches and a PowerShell query of Store packages, merges them, drops duplicates by
 * name and keeps the result in fullAppList, which the search box filters into the grid.
 * Uninstalling a selected row runs in a fixed order: path check, confirmation, optional restore
 * point, optional process kill, the Store or Win32 removal, a second kill, leftover folder cleanup
 * and a full rescan. The four option menu items are the only user settings and are stored in an
 * ini file next to the executable. An update check runs once on load, alongside the first scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace UninstallerWPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One client is shared by every update check. The 5 second timeout limits how long a slow
        /// server can keep the check pending, and a timeout ends in the check's catch.
        /// </summary>
        private static readonly System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient()
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// The update file's lines are matched against this name, ignoring case, to find this
        /// tool's version entry.
        /// </summary>
        private const string AppIdentifier = "Uninstaller";
        /// <summary>
        /// A query value based on the current time is added to this address on each check.
        /// </summary>
        private const string UpdateFileUrl = "https://updates.example/apps/update.txt";
        /// <summary>
        /// Opened in the default browser when the user accepts an update.
        /// </summary>
        private const string WebsiteUrl = "https://updates.example";

        /// <summary>
        /// Unfiltered result of the last scan, replaced as a whole on every reload. The search box
        /// always filters from this list, so the grid may show a filtered copy while this list
        /// stays complete.
        /// </summary>
        private List<InstalledApp> fullAppList = new List<InstalledApp>();

        public MainWindow()
        {
            InitializeComponent();
            // Saved options load before the click handlers are attached. On first run this call
            // checks all four options and writes the file itself.
            CargarConfiguracion();

            // Attach configuration auto-save to option toggles
            this.chkSilencioso.Click += (s, e) => GuardarConfiguracion();
            this.chkPuntoRestauracion.Click += (s, e) => GuardarConfiguracion();
            this.chkLimpiarResiduos.Click += (s, e) => GuardarConfiguracion();
            this.chkForzarCierre.Click += (s, e) => GuardarConfiguracion();

            // The first scan and the update check start from Loaded, after the window's controls
            // exist and are shown.
            this.Loaded += MainWindow_Loaded;
            // Preview events see typed characters anywhere in the window, which is what enables
            // type-to-search.
            this.PreviewTextInput += Window_PreviewTextInput;
            // Closing writes the current options once more, in addition to the save after each
            // click.
            this.Closing += (s, e) => GuardarConfiguracion();
        }

        /// <summary>
        /// Both tasks start on the UI thread. The update check catches all of its own exceptions,
        /// so nothing is lost by discarding its task.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Dispara y olvida la verificación de actualizaciones (no bloquea el hilo principal)
            _ = VerificarActualizacionAsync();

            // Carga de aplicaciones
            await RecargarTodoAsync();
        }

        /// <summary>
        /// Reads a plain-text list of name:version lines and finds the first line whose name equals
        /// AppIdentifier. If that version is greater than this assembly's, it offers the download
        /// page. Every failure, including network errors, the 5 second timeout and a missing file,
        /// ends quietly in the catch.
        /// </summary>
        private async System.Threading.Tasks.Task VerificarActualizacionAsync()
        {
            try
            {
                // The Unix-seconds value changes every second, so caches along the way see a new
                // URL and cannot return a stale file.
                string updateUrl = $"{UpdateFileUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                string response = await httpClient.GetStringAsync(updateUrl);
                if (string.IsNullOrWhiteSpace(response)) return;

                var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 1);
                // Splitting on both CR and LF, with empty entries removed, handles Windows and
                // Unix line endings alike.
                var lines = response.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    // Lines starting with # or ; are comments.
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#") || trimmed.StartsWith(";")) continue;

                    // The limit of 2 keeps any later colons inside the version part. For example,
                    // "Uninstaller: 2.1.0" gives app "Uninstaller" and version "2.1.0".
                    var parts = trimmed.Split(new[] { ':' }, 2);
                    if (parts.Length == 2)
                    {
                        var app = parts[0].Trim();
                        var versionStr = parts[1].Trim();

                        if (app.Equals(AppIdentifier, StringComparison.OrdinalIgnoreCase))
                        {
                            if (Version.TryParse(versionStr, out var remoteVersion) && remoteVersion != null && remoteVersion > currentVersion)
                            {
                                // This runs on the UI thread because the awaited call resumes on
                                // the captured WPF context.
                                var result = MessageBox.Show(
                                    $"A new update is available ({remoteVersion}).\nCurrent version: {currentVersion}\n\nWould you like to download it now?",
                                    "New Update Available",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Information);

                                if (result == MessageBoxResult.Yes)
                                {
                                    // UseShellExecute lets the shell open the address in the
                                    // default browser.
                                    Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
                                }
                            }
                            // The loop stops at the first line for this app, whether or not it was
                            // newer or parsed. Later lines for the same app are never read.
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Ignorar errores de red de forma silenciosa
            }
        }

        /// <summary>
        /// A printable character typed while focus is elsewhere is moved into the search box. The
        /// original input is marked handled so the grid does not also act on it. Ctrl and Alt
        /// combinations are left alone so shortcuts still work.
        /// </summary>
        private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!this.txtBuscar.IsFocused && !string.IsNullOrEmpty(e.Text) && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == 0)
            {
                this.txtBuscar.Focus();
                // After appending, the caret moves to the end. The box now has focus and receives
                // later keystrokes directly, so they follow the first character.
                this.txtBuscar.AppendText(e.Text);
                this.txtBuscar.CaretIndex = this.txtBuscar.Text.Length;
                e.Handled = true;
            }
        }

        /// <summary>
        /// The ini file sits beside the executable. Load and save both swallow exceptions, so a
        /// folder that cannot be written just means the options are not kept.
        /// </summary>
        private readonly string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.ini");

        /// <summary>
        /// Parses key=value lines, skipping blank lines, comments and section headers. It accepts
        /// both the Spanish key names and the English ones that GuardarConfiguracion writes.
        /// Unknown keys, and values that bool.TryParse rejects, leave the menu item unchanged.
        /// </summary>
        private void CargarConfiguracion()
        {
            try
            {
                if (!File.Exists(settingsPath))
                {
                    // First run: all four options start checked and the file is written at once.
                    this.chkSilencioso.IsChecked = true;
                    this.chkPuntoRestauracion.IsChecked = true;
                    this.chkLimpiarResiduos.IsChecked = true;
                    this.chkForzarCierre.IsChecked = true;
                    GuardarConfiguracion();
                    return;
                }

                var lines = File.ReadAllLines(settingsPath);
                foreach (var line in lines)
                {
                    string trim = line.Trim();
                    if (string.IsNullOrEmpty(trim) || trim.StartsWith(";") || trim.StartsWith("#") || trim.StartsWith("[")) continue;
                    // The limit of 2 keeps any later '=' inside the value.
                    var parts = trim.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        string key = parts[0].Trim();
                        string val = parts[1].Trim();
                        // bool.TryParse accepts "True" or "false" in any letter case, which
                        // matches what the save writes.
                        if (bool.TryParse(val, out bool boolVal))
                        {
                            if (key.Equals("Silencioso", StringComparison.OrdinalIgnoreCase) || key.Equals("Silent", StringComparison.OrdinalIgnoreCase)) this.chkSilencioso.IsChecked = boolVal;
                            else if (key.Equals("PuntoRestauracion", StringComparison.OrdinalIgnoreCase) || key.Equals("RestorePoint", StringComparison.OrdinalIgnoreCase)) this.chkPuntoRestauracion.IsChecked = boolVal;
                            else if (key.Equals("LimpiarResiduos", StringComparison.OrdinalIgnoreCase) || key.Equals("CleanLeftovers", StringComparison.OrdinalIgnoreCase)) this.chkLimpiarResiduos.IsChecked = boolVal;
                            else if (key.Equals("ForzarCierre", StringComparison.OrdinalIgnoreCase) || key.Equals("ForceClose", StringComparison.OrdinalIgnoreCase)) this.chkForzarCierre.IsChecked = boolVal;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file each time using the English keys. IsChecked is written as
        /// "True" or "False".
        /// </summary>
        private void GuardarConfiguracion()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("[Options]");
                sb.AppendLine($"Silent={this.chkSilencioso.IsChecked}");
                sb.AppendLine($"RestorePoint={this.chkPuntoRestauracion.IsChecked}");
                sb.AppendLine($"CleanLeftovers={this.chkLimpiarResiduos.IsChecked}");
                sb.AppendLine($"ForceClose={this.chkForzarCierre.IsChecked}");
                File.WriteAllText(settingsPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Handled at window level so F5 works whatever control has focus. Marking it handled stops
        /// the focused control from also processing it.
        /// </summary>
        private async void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                await RecargarTodoAsync();
            }
        }

        /// <summary>
        /// Disables the uninstall button and search box, runs the scan on a pool thread, then shows
        /// the result on the UI thread. The registry and Store readers swallow their own errors, so
        /// the controls are always enabled again.
        /// </summary>
        private async System.Threading.Tasks.Task RecargarTodoAsync()
        {
            this.lblEstado.Text = "Scanning installed applications and Microsoft Store...";
            this.btnDesinstalar.IsEnabled = false;
            this.txtBuscar.IsEnabled = false;

            // The registry walk and the PowerShell query are slow, so they run off the UI thread.
            // Only the assignment and the grid update happen back on it.
            fullAppList = await System.Threading.Tasks.Task.Run(() =>
            {
                List<InstalledApp> listTotal = new List<InstalledApp>();
                // Registry entries come first, so on a tie in the score below they win over Store
                // entries with the same name.
                listTotal.AddRange(ObtenerAppsRegistro());
                listTotal.AddRange(ObtenerAppsStore());

                // Sort alphabetically and clean duplicates.
                // Entries with exactly the same DisplayName (case-sensitive) collapse to one. Each
                // scores 4 for an install folder, 2 for a known size and 1 for a version, and the
                // highest wins. For example, an entry with a folder and a version (5) beats one
                // with a size and a version (3). OrderByDescending is stable, so ties keep scan
                // order: 64-bit, 32-bit, current user, then Store.
                return listTotal
                    .GroupBy(a => a.DisplayName)
                    .Select(g => g.OrderByDescending(x => (string.IsNullOrWhiteSpace(x.InstallLocation) ? 0 : 4) + (x.SizeBytes > 0 ? 2 : 0) + (string.IsNullOrWhiteSpace(x.DisplayVersion) ? 0 : 1)).First())
                    .OrderBy(a => a.DisplayName)
                    .ToList();
            });

            // Applies the search box text to the new list. The status line counts all entries after
            // duplicates are removed.
            TxtBuscar_TextChanged(this.txtBuscar, new TextChangedEventArgs(TextBox.TextChangedEvent, UndoAction.None));
            this.lblEstado.Text = $"{fullAppList.Count} applications found";
            this.btnDesinstalar.IsEnabled = true;
            this.txtBuscar.IsEnabled = true;
        }

        /// <summary>
        /// Reads the machine Uninstall key in both the 64-bit and the 32-bit registry view, because
        /// 32-bit installers register in the separate 32-bit view on 64-bit Windows. Then it reads
        /// the current user's key. All three add to one list.
        /// </summary>
        private List<InstalledApp> ObtenerAppsRegistro()
        {
            var lista = new List<InstalledApp>();
            LeerRamaRegistro(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", lista);
            LeerRamaRegistro(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", lista);
            LeerRamaRegistro(RegistryHive.CurrentUser, RegistryView.Default, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", lista);
            return lista;
        }

        /// <summary>
        /// Opens the given hive and view, walks every subkey under the Uninstall path, filters them
        /// and adds an InstalledApp for each one kept. The try wraps the whole loop, so an
        /// exception on one subkey ends this branch. Entries added before it stay in the list.
        /// </summary>
        private void LeerRamaRegistro(RegistryHive hive, RegistryView view, string subKeyPath, List<InstalledApp> lista)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey? key = baseKey.OpenSubKey(subKeyPath))
                {
                    if (key == null) return;

                    foreach (string subKeyName in key.GetSubKeyNames())
                    {
                        using (RegistryKey? subKey = key.OpenSubKey(subKeyName))
                        {
                            if (subKey == null) continue;

                            string? displayName = subKey.GetValue("DisplayName") as string;
                            string? rawUninst = subKey.GetValue("UninstallString") as string;
                            object? systemComp = subKey.GetValue("SystemComponent");
                            object? winInstaller = subKey.GetValue("WindowsInstaller");

                            // No display name, skip. Neither an UninstallString nor a
                            // WindowsInstaller value, skip. SystemComponent equal to 1, skip.
                            if (string.IsNullOrWhiteSpace(displayName)) continue;
                            if (string.IsNullOrWhiteSpace(rawUninst) && winInstaller == null) continue;
                            if (systemComp?.ToString() == "1") continue;

                            if (string.IsNullOrWhiteSpace(rawUninst))
                            {
                                if (winInstaller?.ToString() == "1")
                                {
                                    // An MSI entry without an uninstall string gets one built from
                                    // its subkey name. msiexec /X takes that name as the product
                                    // code.
                                    rawUninst = "MsiExec.exe /X" + subKeyName;
                                }
                            }

                            string? instLoc = subKey.GetValue("InstallLocation") as string;
                            // Without an InstallLocation, the folder of the uninstaller executable
                            // is used when that file exists and is not in a drive root.
                            if (string.IsNullOrWhiteSpace(instLoc))
                            {
                                instLoc = DeducirCarpetaInstalacion(rawUninst ?? "");
                            }

                            // Verificación de disco duro estándar y redirección automática de disco (E:, D:, etc.)
                            if (!string.IsNullOrWhiteSpace(instLoc))
                            {
                                // Strips whitespace, surrounding quotes and trailing slashes. For
                                // example, "C:\App\" with its quotes becomes C:\App.
                                instLoc = instLoc.Trim().Trim('"').TrimEnd(Path.DirectorySeparatorChar, '/');
                                // If the recorded folder no longer exists, the same relative path
                                // is tried on the other ready drives. When nothing matches, the
                                // original text is kept.
                                if (!Directory.Exists(instLoc))
                                {
                                    // Fallback resolving drive letter anomalies
                                    var fallback = ResolverRutaEnOtrasUnidades(instLoc);
                                    if (!string.IsNullOrWhiteSpace(fallback))
                                    {
                                        instLoc = fallback;
                                    }
                                }
                            }
                            else
                            {
                                // Null becomes empty so later checks and the grid always get a
                                // string.
                                instLoc = "";
                            }

                            // Tamaño real calculado dinámicamente con CalcularTamanoCarpeta
                            long sizeBytes = 0;
                            // EstimatedSize is in kilobytes, so 2048 becomes 2,097,152 bytes.
                            // Zero, negative or non-numeric values fall through to measuring the
                            // folder.
                            object? estimatedSizeObj = subKey.GetValue("EstimatedSize");
                            if (estimatedSizeObj != null && long.TryParse(estimatedSizeObj.ToString(), out long kbVal) && kbVal > 0)
                            {
                                sizeBytes = kbVal * 1024;
                            }

                            if (sizeBytes <= 0 && !string.IsNullOrWhiteSpace(instLoc) && Directory.Exists(instLoc))
                            {
                                // The folder is walked only when the registry gave no usable size,
                                // since a full walk of a large folder takes time.
                                sizeBytes = CalcularTamanoCarpeta(instLoc);
                            }

                            string dVersion = subKey.GetValue("DisplayVersion") as string ?? "";
                            if (string.IsNullOrWhiteSpace(dVersion) && !string.IsNullOrWhiteSpace(instLoc) && Directory.Exists(instLoc))
                            {
                                // With no registry version, the first top-level .exe that has
                                // version info supplies one.
                                dVersion = ObtenerVersionDeCarpeta(instLoc);
                            }

                            // The hive, view and full subkey path are stored so that
                            // EliminarClaveRegistro can reopen exactly this key later.
                            lista.Add(new InstalledApp
                            {
                                DisplayName = displayName!,
                                Publisher = subKey.GetValue("Publisher") as string ?? "",
                                DisplayVersion = dVersion,
                                SizeBytes = sizeBytes,
                                UninstallString = rawUninst!,
                                QuietUninstallString = subKey.GetValue("QuietUninstallString") as string ?? "",
                                InstallLocation = instLoc,
                                Origen = "Installer (Win32)",
                                RegHive = hive,
                                RegView = view,
                                RegSubKeyPath = subKeyPath + @"\" + subKeyName,
                            });
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts one hidden PowerShell process that prints removable, non-framework packages as
        /// compact JSON, then turns each record into an entry. Any failure, such as PowerShell not
        /// starting or the output not parsing, returns whatever was collected so far.
        /// </summary>
        private List<InstalledApp> ObtenerAppsStore()
        {
            var lista = new List<InstalledApp>();
            try
            {
                // Lists removable Microsoft Store packages with their Start menu name and folder size
                string psScript = @"[Console]::OutputEncoding = [System.Text.Encoding]::UTF8; $startApps = @{}; try { Get-StartApps | Where-Object { $_.AppID -like '*!*' } | ForEach-Object { $pkg = $_.AppID.Split('!')[0]; if (-not $startApps.ContainsKey($pkg)) { $startApps[$pkg] = $_.Name } } } catch {}; Get-AppxPackage | Where-Object { -not $_.IsFramework -and -not $_.IsResourcePackage -and $_.NonRemovable -ne $true -and $_.Name -notmatch '(?i)WinAppRuntime|VCLibs|\.NET|UI\.Xaml|Handwriting|LanguageExperiencePack|Services\.Store\.Engagement' } | ForEach-Object { $f = $startApps[$_.PackageFamilyName]; if (-not $f) { $f = '' }; $sz = 0; if ($_.InstallLocation -and (Test-Path -LiteralPath $_.InstallLocation)) {    try { $sz = (Get-ChildItem -LiteralPath $_.InstallLocation -Recurse -File -Force -ErrorAction SilentlyContinue | Measure-Object -Property Length -Sum).Sum; if (-not $sz) { $sz = 0 } } catch { $sz = 0 } }; [PSCustomObject]@{ FriendlyName = $f; Name = $_.Name; PackageFullName = $_.PackageFullName; Version = $_.Version; InstallLocation = $_.InstallLocation; Size = [int64]$sz } } | ConvertTo-Json -Compress";

                // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode
                // produces. It also means the script needs no quoting on the command line.
                string base64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(psScript));
                var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + base64)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using (Process? p = Process.Start(psi))
                {
                    if (p != null)
                    {
                        // All output is read before waiting for exit, so a full output pipe cannot
                        // stall the child process while this one waits.
                        string output = p.StandardOutput.ReadToEnd();
                        p.WaitForExit();

                        if (!string.IsNullOrWhiteSpace(output))
                        {
                            using var doc = JsonDocument.Parse(output);
                            JsonElement root = doc.RootElement;
                            // ConvertTo-Json writes a single object instead of an array when only
                            // one package matches, so both shapes are handled. No packages means
                            // empty output, which the check above skips.
                            if (root.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var elem in root.EnumerateArray())
                                {
                                    ProcesarElementoStore(elem, lista);
                                }
                            }
                            else if (root.ValueKind == JsonValueKind.Object)
                            {
                                ProcesarElementoStore(root, lista);
                            }
                        }
                    }
                }
            }
            catch { }
            return lista;
        }

        /// <summary>
        /// Turns one JSON record into a Store entry. Missing string fields become empty. A record
        /// without Name or PackageFullName is dropped, and a field of the wrong JSON type throws
        /// into the catch, which drops only that record.
        /// </summary>
        private void ProcesarElementoStore(JsonElement elem, List<InstalledApp> lista)
        {
            try
            {
                string rawName = elem.TryGetProperty("Name", out var nameProp) ? nameProp.GetString() ?? "" : "";
                string packageFull = elem.TryGetProperty("PackageFullName", out var pfProp) ? pfProp.GetString() ?? "" : "";
                string version = elem.TryGetProperty("Version", out var vProp) ? vProp.GetString() ?? "" : "";
                string installLoc = elem.TryGetProperty("InstallLocation", out var locProp) ? locProp.GetString() ?? "" : "";
                string friendlyName = elem.TryGetProperty("FriendlyName", out var fProp) ? fProp.GetString() ?? "" : "";
                long sizeBytes = elem.TryGetProperty("Size", out var sProp) ? sProp.GetInt64() : 0;

                if (string.IsNullOrWhiteSpace(rawName) || string.IsNullOrWhiteSpace(packageFull)) return;

                // With a Start menu name, the entry reads "Calculator
                // (Microsoft.WindowsCalculator)"; otherwise LimpiarNombreTecnico shortens the
                // package name. The raw name stays in PackageName for process matching, and
                // PackageFullName is used for removal.
                string nombreFinal = !string.IsNullOrWhiteSpace(friendlyName) ? friendlyName + " (" + rawName + ")" : LimpiarNombreTecnico(rawName);

                lista.Add(new InstalledApp
                {
                    DisplayName = nombreFinal,
                    Publisher = "Microsoft Store",
                    DisplayVersion = version,
                    InstallLocation = installLoc,
                    SizeBytes = sizeBytes,
                    Origen = "Microsoft Store",
                    PackageFullName = packageFull,
                    PackageName = rawName
                });
            }
            catch { }
        }

        /// <summary>
        /// Removes a leading "MicrosoftCorporationII." (23 characters) or "Microsoft." (10
        /// characters), then turns dots into spaces. For example, "Microsoft.Windows.Photos"
        /// becomes "Windows Photos". Other names only have their dots replaced.
        /// </summary>
        private string LimpiarNombreTecnico(string rawName)
        {
            string baseName = rawName;
            if (baseName.StartsWith("MicrosoftCorporationII.", StringComparison.OrdinalIgnoreCase))
                baseName = baseName.Substring(23);
            else if (baseName.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase))
                baseName = baseName.Substring(10);

            return baseName.Replace('.', ' ').Trim();
        }

        /// <summary>
        /// Adds up file sizes using an explicit stack instead of recursion. Each directory has its
        /// own try, so an unreadable folder adds nothing for itself or its subtree while the rest
        /// is still counted. Returns 0 for blank or missing paths, or when everything fails.
        /// </summary>
        private long CalcularTamanoCarpeta(string ruta)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ruta) || !Directory.Exists(ruta)) return 0;

                long total = 0;
                var pilaDirectorios = new Stack<DirectoryInfo>();
                pilaDirectorios.Push(new DirectoryInfo(ruta));

                while (pilaDirectorios.Count > 0)
                {
                    var dirActual = pilaDirectorios.Pop();
                    try
                    {
                        foreach (var file in dirActual.EnumerateFiles())
                        {
                            total += file.Length;
                        }
                        foreach (var subDir in dirActual.EnumerateDirectories())
                        {
                            pilaDirectorios.Push(subDir);
                        }
                    }
                    catch { }
                }
                return total;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Takes the path after its first two characters, the drive part of a path such as
        /// E:\Games\Tool, and tries it under the root of each ready drive. Returns the first
        /// candidate that exists, or the input itself if it already exists. Returns empty for
        /// inputs shorter than three characters, when nothing matches, or when listing drives
        /// throws.
        /// </summary>
        private string ResolverRutaEnOtrasUnidades(string rutaOriginal)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rutaOriginal) || rutaOriginal.Length < 3) return "";
                if (Directory.Exists(rutaOriginal)) return rutaOriginal;

                string subRuta = rutaOriginal.Substring(2);
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.IsReady)
                    {
                        string candidata = Path.Combine(drive.RootDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar), subRuta.TrimStart(Path.DirectorySeparatorChar));
                        if (Directory.Exists(candidata)) return candidata;
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Only top-level .exe files are checked, in the order GetFiles returns them. The first
        /// with a FileVersion wins, otherwise the first with a ProductVersion. Returns empty when
        /// there is none or listing fails.
        /// </summary>
        private string ObtenerVersionDeCarpeta(string ruta)
        {
            try
            {
                var exes = Directory.GetFiles(ruta, "*.exe", SearchOption.TopDirectoryOnly);
                foreach (var exe in exes)
                {
                    var info = FileVersionInfo.GetVersionInfo(exe);
                    if (!string.IsNullOrWhiteSpace(info.FileVersion)) return info.FileVersion;
                    if (!string.IsNullOrWhiteSpace(info.ProductVersion)) return info.ProductVersion;
                }
            }
            catch { }
            return "";
        }

        private string DeducirCarpetaInstalacion(string uninstallString)
        {
            SepararComandoYArgumentos(uninstallString, out string cmd, out _);
            string carpeta = "";
            try
            {
                if (File.Exists(cmd))
                {
                    var dir = Path.GetDirectoryName(cmd);
                    if (!string.IsNullOrEmpty(dir) && !dir.Equals(Path.GetPathRoot(dir), StringComparison.OrdinalIgnoreCase))
                    {
                        carpeta = dir;
                    }
                }
            }
            catch { }
            return carpeta;
        }

        /// <summary>
        /// Clearing ItemsSource first makes the grid rebind even when the same list object is
        /// assigned again, as happens when the search box is emptied.
        /// </summary>
        private void ActualizarGrid(List<InstalledApp> lista)
        {
            this.dgvProgramas.ItemsSource = null;
            this.dgvProgramas.ItemsSource = lista;
        }

        /// <summary>
        /// Filters fullAppList by name, publisher and source, ignoring case. For example, typing
        /// "store" keeps every Store entry because their Origen contains that word. An empty or
        /// whitespace-only box shows the full list again.
        /// </summary>
        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filtro = this.txtBuscar.Text.Trim().ToLower();
            if (string.IsNullOrEmpty(filtro))
            {
                ActualizarGrid(fullAppList);
                return;
            }

            var filtrados = fullAppList.Where(x =>
                x.DisplayName.ToLower().Contains(filtro) ||
                x.Publisher.ToLower().Contains(filtro) ||
                x.Origen.ToLower().Contains(filtro)
            ).ToList();

            ActualizarGrid(filtrados);
        }

        /// <summary>
        /// A double-click on a row runs the same confirmed uninstall flow. The first click of the
        /// double-click has already selected the row that BtnDesinstalar_Click reads.
        /// </summary>
        private void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            BtnDesinstalar_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Steps run in this order: path check, confirmation, restore point, closing processes,
        /// removal, then a second close and cleanup for Win32, then a rescan. Everything before the
        /// rescan runs synchronously on the UI thread, so the window waits for each external
        /// process.
        /// </summary>
        private async void BtnDesinstalar_Click(object sender, RoutedEventArgs e)
        {
            var selectedApp = this.dgvProgramas.SelectedItem as InstalledApp;
            if (selectedApp == null)
            {
                MessageBox.Show("Please select a program from the list first.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A Win32 entry whose folder EsRutaSeguraParaBorrar rejects is refused before anything
            // runs, because cleanup could later delete that folder. Examples are a drive root, the
            // Windows or system folder, a Program Files root or the user profile.
            if (selectedApp.Origen == "Installer (Win32)" && !string.IsNullOrWhiteSpace(selectedApp.InstallLocation))
            {
                if (!EsRutaSeguraParaBorrar(selectedApp.InstallLocation))
                {
                    MessageBox.Show("DANGER: The reported path (" + selectedApp.InstallLocation + ") belongs to a protected or system directory.\nFor safety reasons, the uninstallation has been cancelled.",
                        "Unsafe Path", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            string msg = $"Do you want to uninstall '{selectedApp.DisplayName}'?\nSource: {selectedApp.Origen}\n\n";
            // The prompt names the folder only when cleanup is on and the folder exists, so the
            // user sees what will be deleted.
            if (selectedApp.Origen == "Installer (Win32)" && chkLimpiarResiduos.IsChecked == true)
            {
                if (!string.IsNullOrWhiteSpace(selectedApp.InstallLocation) && Directory.Exists(selectedApp.InstallLocation))
                {
                    msg += "The contents of the following folder will be deleted:\n" + selectedApp.InstallLocation + "\n\n";
                }
                else
                {
                    msg += "Note: No fixed installation folder was detected in the registry.\n\n";
                }
            }

            var confirm = MessageBox.Show(msg, "Confirm Uninstallation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            if (chkPuntoRestauracion.IsChecked == true)
            {
                // The restore point is created before any process is closed or any uninstaller
                // runs.
                CrearPuntoRestauracion("Before uninstalling " + selectedApp.DisplayName);
            }

            if (chkForzarCierre.IsChecked == true)
            {
                ForzarCierreProcesos(selectedApp);
            }

            if (selectedApp.Origen == "Microsoft Store")
            {
                DesinstalarAppStore(selectedApp);
            }
            else
            {
                bool exitoDesinst = EjecutarDesinstaladorWin32(selectedApp, chkSilencioso.IsChecked);
                if (exitoDesinst)
                {
                    // The second close runs after the uninstaller has exited, before leftovers are
                    // deleted. It ends processes still running from the install folder.
                    if (chkForzarCierre.IsChecked == true)
                    {
                        ForzarCierreProcesos(selectedApp);
                    }
                    if (chkLimpiarResiduos.IsChecked == true)
                    {
                        // Cleanup here runs only after the uninstaller exited with success. When
                        // the uninstaller is missing or fails to launch, EjecutarDesinstaladorWin32
                        // makes its own cleanup offer.
                        LimpiarArchivosResiduales(selectedApp);
                    }
                }
            }

            // A full rescan makes removed entries disappear from the grid.
            await RecargarTodoAsync();
        }

        /// <summary>
        /// Removes only the registry entry, without running any uninstaller. This works only for
        /// Win32 entries, since Store entries have no registry path.
        /// </summary>
        private async void CtxForzarEliminacion_Click(object sender, RoutedEventArgs e)
        {
            var selectedApp = this.dgvProgramas.SelectedItem as InstalledApp;
            if (selectedApp == null) return;

            if (selectedApp.Origen != "Installer (Win32)")
            {
                MessageBox.Show("This option is only available for classic Windows (Win32) programs.",
                    "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show($"Do you want to force remove the entry for '{selectedApp.DisplayName}' from the Windows Registry?\n\n" +
                "Use this option if the uninstaller no longer exists or is corrupted.",
                "Force Registry Removal", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                EliminarClaveRegistro(selectedApp);
                if (chkLimpiarResiduos.IsChecked == true)
                {
                    LimpiarArchivosResiduales(selectedApp);
                }
                await RecargarTodoAsync();
            }
        }

        /// <summary>
        /// Same rescan as F5.
        /// </summary>
        private async void CtxActualizar_Click(object sender, RoutedEventArgs e)
        {
            await RecargarTodoAsync();
        }

        /// <summary>
        /// Reopens the same hive and view the entry was read from, so a path read through the
        /// 32-bit view leads back to the same key. With throwOnMissingSubKey set to false, a key
        /// that is already gone raises no error and the message still appears. An empty
        /// RegSubKeyPath returns without doing anything.
        /// </summary>
        private void EliminarClaveRegistro(InstalledApp app)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(app.RegSubKeyPath)) return;
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(app.RegHive, app.RegView))
                {
                    baseKey.DeleteSubKeyTree(app.RegSubKeyPath, false);
                    MessageBox.Show($"The registry entry for '{app.DisplayName}' has been removed from the Windows Registry.",
                        "Registry Entry Removed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not delete registry key: " + ex.Message, "Registry Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// For Win32 entries, kills every process whose executable lies inside the install folder.
        /// For Store entries, PowerShell stops processes whose name contains the package name.
        /// Entries without a folder or package name are left alone.
        /// </summary>
        private void ForzarCierreProcesos(InstalledApp app)
        {
            try
            {
                if (app.Origen == "Installer (Win32)" && !string.IsNullOrWhiteSpace(app.InstallLocation))
                {
                    // GetFullPath normalizes the folder before the prefix match.
                    string rutaBase = Path.GetFullPath(app.InstallLocation).TrimEnd(Path.DirectorySeparatorChar);
                    foreach (var p in Process.GetProcesses())
                    {
                        try
                        {
                            string procPath = "";
                            // Reading MainModule throws for processes this one cannot inspect.
                            // Their path stays empty and they are skipped.
                            try { procPath = p.MainModule?.FileName ?? ""; } catch { }
                            // Adding the separator keeps sibling folders out. Base C:\Apps\Foo
                            // matches C:\Apps\Foo\bin\foo.exe but not C:\Apps\FooBar\x.exe.
                            if (!string.IsNullOrEmpty(procPath) && procPath.StartsWith(rutaBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            {
                                MatarProcesoRobusto(p.Id);
                            }
                        }
                        catch { }
                    }
                    // The pause gives the killed processes time to exit before the next step
                    // touches their files.
                    System.Threading.Thread.Sleep(600);
                }
                else if (app.Origen == "Microsoft Store" && !string.IsNullOrWhiteSpace(app.PackageName))
                {
                    try
                    {
                        // The package name goes into a single-quoted wildcard pattern. Double
                        // quotes are removed so the -Command argument stays one quoted string, and
                        // single quotes are doubled as PowerShell requires inside single quotes.
                        // The wait is capped at 2 seconds.
                        var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"Get-Process | Where-Object { $_.ProcessName -like '*" + app.PackageName.Replace("\"", "").Replace("'", "''") + "*' } | Stop-Process -Force\"")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false
                        };
                        using (var p = Process.Start(psi))
                        {
                            p?.WaitForExit(2000);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// taskkill /F /T ends the process together with its child processes. The wait is capped at
        /// 2.5 seconds.
        /// </summary>
        private void MatarProcesoRobusto(int pid)
        {
            try
            {
                var psi = new ProcessStartInfo("taskkill.exe", $"/F /T /PID {pid}")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                using (var p = Process.Start(psi))
                {
                    p?.WaitForExit(2500);
                }
            }
            catch { }
        }

        /// <summary>
        /// Calls Remove-AppxPackage with the full package name and blocks until PowerShell exits.
        /// Quoting works the same way as in ForzarCierreProcesos.
        /// </summary>
        private void DesinstalarAppStore(InstalledApp app)
        {
            try
            {
                var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"Remove-AppxPackage -Package '" + app.PackageFullName.Replace("\"", "").Replace("'", "''") + "'\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true
                };
                using (var p = Process.Start(psi))
                {
                    // PowerShell exits with a nonzero code when Remove-AppxPackage reports an
                    // error, and that error text is shown instead of the success message.
                    string errores = p?.StandardError.ReadToEnd() ?? "";
                    p?.WaitForExit();
                    if (p != null && p.ExitCode != 0)
                    {
                        MessageBox.Show("Error removing Microsoft Store application: " + errores.Trim(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    MessageBox.Show($"The application '{app.DisplayName}' was successfully removed.", "Completed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error removing Microsoft Store application: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs Checkpoint-Computer with the application-uninstall restore point type and waits for
        /// it to finish.
        /// </summary>
        private void CrearPuntoRestauracion(string descripcion)
        {
            try
            {
                // Null becomes empty, double quotes are removed and single quotes are doubled, so
                // the text fits inside the single-quoted PowerShell argument.
                string descripcionSegura = (descripcion ?? "").Replace("\"", "").Replace("'", "''");
                string psCommand = $"Checkpoint-Computer -Description '{descripcionSegura}' -RestorePointType 'APPLICATION_UNINSTALL'";
                var psi = new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -Command \"{psCommand}\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                using (var p = Process.Start(psi))
                {
                    p?.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not create system restore point: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns true once the launched uninstaller has exited with success. Returns false when it
        /// exits with an error code, for example when the user cancels it. Also returns false when
        /// its executable is missing or launching throws; in those two cases the user may remove
        /// the orphaned registry entry instead.
        /// </summary>
        private bool EjecutarDesinstaladorWin32(InstalledApp app, bool silencioso)
        {
            try
            {
                string command;
                string arguments;

                // A registered quiet command is used as it is. Otherwise, silent switches are
                // chosen from the shape of the normal command.
                if (silencioso && !string.IsNullOrWhiteSpace(app.QuietUninstallString))
                {
                    SepararComandoYArgumentos(app.QuietUninstallString, out command, out arguments);
                }
                else
                {
                    SepararComandoYArgumentos(app.UninstallString, out command, out arguments);
                    if (silencioso)
                    {
                        if (command.ToLower().Contains("msiexec"))
                        {
                            // For msiexec, install switches become uninstall switches and quiet
                            // flags are added. For example, "/I{ABC}" becomes "/X{ABC} /qn
                            // /norestart".
                            arguments = arguments.Replace("/I", "/X").Replace("/i", "/X");
                            if (!arguments.Contains("/X") && !arguments.Contains("/x"))
                            {
                                arguments = "/X " + arguments;
                            }
                            arguments += " /qn /norestart";
                        }
                        else if (app.UninstallString.ToLower().Contains("inno") || app.DisplayName.ToLower().Contains("setup") || System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(command), @"^unins\d+\.exe$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            // Commands containing "inno" or naming this installer family's
                            // unins000.exe, or names containing "setup", get its very-silent
                            // switches. Anything else gets /S.
                            arguments += " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
                        }
                        else
                        {
                            arguments += " /S";
                        }
                    }
                }

                // msiexec is exempt from the file check because the command holds just its name,
                // found on the system path, not a full file path.
                if (!command.ToLower().Contains("msiexec") && !File.Exists(command))
                {
                    var res = MessageBox.Show($"The registered uninstaller no longer exists on this computer:\n{command}\n\nDo you want to remove this orphaned entry from the Windows Registry so it disappears from the list?",
                        "Uninstaller Not Found", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (res == MessageBoxResult.Yes)
                    {
                        EliminarClaveRegistro(app);
                        if (chkLimpiarResiduos.IsChecked == true)
                        {
                            LimpiarArchivosResiduales(app);
                        }
                    }
                    return false;
                }

                // Shell execute lets Windows handle the launch of whatever file the command names.
                var psi = new ProcessStartInfo
                {
                    FileName = command,
                    Arguments = arguments,
                    UseShellExecute = true
                };

                try
                {
                    // The working directory is set to the uninstaller's own folder, so relative
                    // paths it uses resolve there.
                    if (File.Exists(command))
                    {
                        psi.WorkingDirectory = Path.GetDirectoryName(command);
                    }
                }
                catch { }

                using (Process? p = Process.Start(psi))
                {
                    // Waits only for the process that was started. p is null when the shell
                    // started no new process. Windows Installer's 3010 and 1641 mean success with
                    // a restart required or started.
                    p?.WaitForExit();
                    return p == null || p.ExitCode == 0 || p.ExitCode == 3010 || p.ExitCode == 1641;
                }
            }
            catch (Exception ex)
            {
                var confirm = MessageBox.Show("Error running the uninstaller: " + ex.Message + "\n\nDo you want to remove the orphaned registry key for this program?",
                    "Execution Failed", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm == MessageBoxResult.Yes)
                {
                    EliminarClaveRegistro(app);
                    if (chkLimpiarResiduos.IsChecked == true)
                    {
                        LimpiarArchivosResiduales(app);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Candidates are the install folder plus folders named after the display name under
        /// Roaming and Local AppData. Each is used only if it exists and passes
        /// EsRutaSeguraParaBorrar. failedFiles collects the names of files that could not be
        /// deleted; deletedFolders lists the folders removed.
        /// </summary>
        private void LimpiarArchivosResiduales(InstalledApp app)
        {
            var foldersToClean = new List<string>();

            if (!string.IsNullOrWhiteSpace(app.InstallLocation) && Directory.Exists(app.InstallLocation))
            {
                foldersToClean.Add(app.InstallLocation);
            }

            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Characters not allowed in file names are removed before the name becomes a path.
                // For example, "Foo: Bar" looks for a folder named "Foo Bar".
                string nombreLimpio = SanitizarNombre(app.DisplayName);

                string pathAppData = Path.Combine(appData, nombreLimpio);
                if (Directory.Exists(pathAppData)) foldersToClean.Add(pathAppData);

                string pathLocalAppData = Path.Combine(localAppData, nombreLimpio);
                if (Directory.Exists(pathLocalAppData)) foldersToClean.Add(pathLocalAppData);
            }
            catch { }

            var failedFiles = new List<string>();
            var deletedFolders = new List<string>();

            // Distinct stops the same folder being processed twice when two candidates are equal.
            foreach (var folder in foldersToClean.Distinct())
            {
                if (EsRutaSeguraParaBorrar(folder))
                {
                    BorrarDirectorioRecursivo(folder, failedFiles);
                    // The top folder is removed only if the recursive pass left it empty. A folder
                    // still holding locked files is neither deleted nor listed.
                    if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                    {
                        try { Directory.Delete(folder, false); deletedFolders.Add(folder); } catch { }
                    }
                    else if (!Directory.Exists(folder))
                    {
                        deletedFolders.Add(folder);
                    }
                }
            }

            // Any locked file replaces the success message. Only the first five names are shown,
            // so 8 locked files show five names and "... and 3 more."
            if (failedFiles.Count > 0)
            {
                var firstFewFiles = string.Join("\n", failedFiles.Take(5));
                if (failedFiles.Count > 5) firstFewFiles += $"\n... and {failedFiles.Count - 5} more.";
                MessageBox.Show($"Leftover files were cleaned up, but {failedFiles.Count} file(s) are currently locked:\n\n{firstFewFiles}\n\nThey will be removed on the next system restart.",
                    "Locked Files", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (deletedFolders.Count > 0)
            {
                MessageBox.Show("The following leftover folders were successfully deleted:\n" + string.Join("\n", deletedFolders),
                    "Cleanup Completed", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Works depth-first: deletes this folder's files, then recurses into each subfolder and
        /// removes it once it is empty. The folder passed in is left for the caller. Files that
        /// cannot be deleted are recorded by name only, without their folder.
        /// </summary>
        private void BorrarDirectorioRecursivo(string directorio, List<string> bloqueados)
        {
            try
            {
                foreach (var file in Directory.GetFiles(directorio))
                {
                    try
                    {
                        // Clearing the attributes first lets read-only files be deleted.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch
                    {
                        bloqueados.Add(Path.GetFileName(file));
                    }
                }
                foreach (var dir in Directory.GetDirectories(directorio))
                {
                    BorrarDirectorioRecursivo(dir, bloqueados);
                    try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir, false); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Keeps only characters valid in a file name and trims both ends.
        /// </summary>
        private string SanitizarNombre(string nombre)
        {
            var invalidos = Path.GetInvalidFileNameChars();
            return new string(nombre.Where(c => !invalidos.Contains(c)).ToArray()).Trim();
        }

        /// <summary>
        /// Returns false for blank paths, drive roots, anything under the Windows or system folder,
        /// the two Program Files roots themselves, the user profile itself, and any path
        /// GetFullPath rejects. Folders inside Program Files or the profile pass.
        /// </summary>
        private bool EsRutaSeguraParaBorrar(string ruta)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ruta)) return false;
                var full = Path.GetFullPath(ruta).TrimEnd(Path.DirectorySeparatorChar);
                // Trimming both sides makes a root compare equal. For example, C:\ becomes "C:" on
                // both sides, so it is refused.
                var root = Path.GetPathRoot(full)!.TrimEnd(Path.DirectorySeparatorChar);
                if (full.Equals(root, StringComparison.OrdinalIgnoreCase)) return false;

                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd(Path.DirectorySeparatorChar);
                string sys = Environment.GetFolderPath(Environment.SpecialFolder.System).TrimEnd(Path.DirectorySeparatorChar);
                // This is a text prefix match, so a sibling whose name starts the same way, such
                // as C:\WindowsTools, is refused as well.
                if (full.StartsWith(winDir, StringComparison.OrdinalIgnoreCase) || full.StartsWith(sys, StringComparison.OrdinalIgnoreCase))
                    return false;

                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd(Path.DirectorySeparatorChar);
                string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).TrimEnd(Path.DirectorySeparatorChar);
                if (full.Equals(pf, StringComparison.OrdinalIgnoreCase) || full.Equals(pf86, StringComparison.OrdinalIgnoreCase))
                    return false;

                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(Path.DirectorySeparatorChar);
                if (full.Equals(userProfile, StringComparison.OrdinalIgnoreCase)) return false;

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Splits an uninstall command line into executable and arguments. It tries, in order: a
        /// quoted executable, the text up to the first ".exe", the shortest space-joined prefix
        /// that exists as a file, and finally the first space. Null or blank input gives two empty
        /// strings.
        /// </summary>
        private void SepararComandoYArgumentos(string raw, out string cmd, out string args)
        {
            raw = (raw ?? "").Trim();
            cmd = "";
            args = "";
            if (string.IsNullOrWhiteSpace(raw)) return;

            if (raw.StartsWith('"'))
            {
                int endQuote = raw.IndexOf('"', 1);
                if (endQuote > 0)
                {
                    cmd = raw.Substring(1, endQuote - 1).Trim();
                    args = raw.Substring(endQuote + 1).Trim();
                    return;
                }
            }

            int exePos = raw.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exePos >= 0)
            {
                int endExe = exePos + 4;
                cmd = raw.Substring(0, endExe).Trim();
                args = raw.Length > endExe ? raw.Substring(endExe).Trim() : "";
                return;
            }

            // Without ".exe", words are joined one at a time until the joined text names an
            // existing file. This handles paths with spaces that lead to other file types.
            string[] tokens = raw.Split(' ');
            string accPath = "";
            int executableIndex = -1;

            for (int i = 0; i < tokens.Length; i++)
            {
                accPath = i == 0 ? tokens[i] : accPath + " " + tokens[i];
                if (File.Exists(accPath))
                {
                    executableIndex = i;
                    break;
                }
            }

            if (executableIndex >= 0)
            {
                cmd = accPath;
                args = string.Join(" ", tokens.Skip(executableIndex + 1)).Trim();
                return;
            }

            // Last resort: the first word is the command and the rest are its arguments.
            int firstSpace = raw.IndexOf(' ');
            if (firstSpace > 0)
            {
                cmd = raw.Substring(0, firstSpace).Trim();
                args = raw.Substring(firstSpace + 1).Trim();
            }
            else
            {
                cmd = raw;
                args = "";
            }
        }

        /// <summary>
        /// Row model for the grid. Win32 entries fill the registry fields and Store entries fill
        /// the package fields; Origen tells which set applies.
        /// </summary>
        public class InstalledApp
        {
            public string DisplayName { get; set; } = "";
            public string Publisher { get; set; } = "";
            public string DisplayVersion { get; set; } = "";
            public string UninstallString { get; set; } = "";
            public string QuietUninstallString { get; set; } = "";
            public string InstallLocation { get; set; } = "";
            public long SizeBytes { get; set; }
            /// <summary>
            /// Recomputed from SizeBytes on every read. The grid's Size column binds to this.
            /// </summary>
            public string DisplaySize => FormatearTamano(SizeBytes);
            /// <summary>
            /// The values "Installer (Win32)" and "Microsoft Store" are compared as exact strings
            /// throughout the window.
            /// </summary>
            public string Origen { get; set; } = "Installer (Win32)";
            public string PackageFullName { get; set; } = "";
            public string PackageName { get; set; } = "";
            public RegistryHive RegHive { get; set; } = RegistryHive.LocalMachine;
            public RegistryView RegView { get; set; } = RegistryView.Default;
            public string RegSubKeyPath { get; set; } = "";

            /// <summary>
            /// Zero or less shows "-". Below 1 MB shows whole KB, below 1024 MB shows MB with one
            /// decimal, and anything larger shows GB with two decimals. For example, 3072 gives "3
            /// KB", 5,242,880 gives "5.0 MB" and 2,147,483,648 gives "2.00 GB".
            /// </summary>
            private static string FormatearTamano(long bytes)
            {
                if (bytes <= 0) return "-";
                double mb = bytes / (1024.0 * 1024.0);
                if (mb >= 1024) return $"{(mb / 1024.0):F2} GB";
                if (mb >= 1) return $"{mb:F1} MB";
                return $"{(bytes / 1024.0):F0} KB";
            }
        }
    }
}
