/*
 * Tests through MainWindow's own code, one per feature that runs without a dialog. They create
 * the window on an STA thread without showing it, so its constructor runs but Loaded, and with it
 * the scan and the update check, does not. No test reaches a MessageBox.Show line. All tests stay
 * in this one class so they never run in parallel over the shared settings.ini.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Xunit;

namespace UninstallerWPF.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// Path of the settings file that the window is expected to read and write next to the test
        /// binaries. The first test deletes and rewrites this exact file to steer what the
        /// constructor loads.
        /// </summary>
        private static readonly string settingsPath = Path.Combine(AppContext.BaseDirectory, "settings.ini");

        /// <summary>
        /// Runs the body on a new STA thread with a new MainWindow and rethrows its exception here.
        /// </summary>
        private static void EnVentana(Action<MainWindow> cuerpo)
        {
            // Captured by the thread lambda and read only after Join, so the body's failure is
            // visible on the calling thread.
            Exception? error = null;
            var hilo = new Thread(() =>
            {
                try { cuerpo(new MainWindow()); }
                catch (Exception ex) { error = ex; }
            });
            // WPF objects must be created on a single-threaded apartment thread, and test runner
            // threads are not guaranteed to be STA.
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            // Blocks until the body finishes, so every assertion has run before the test method
            // returns.
            hilo.Join();
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace, so a failed
            // Assert is reported at its own line rather than here.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Reads a non-public instance field by name, such as a control declared by name in the
        /// window's markup. A misspelled name makes GetField return null, and the null-forgiving
        /// cast then fails with NullReferenceException rather than an assertion message.
        /// </summary>
        private static T Campo<T>(MainWindow ventana, string nombre)
        {
            return (T)typeof(MainWindow).GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(ventana)!;
        }

        private static object? Llamar(MainWindow ventana, string nombre, params object?[] argumentos)
        {
            // Invokes a non-public instance method by name. GetMethod throws
            // AmbiguousMatchException if the name is overloaded, and any exception raised inside
            // the method arrives wrapped in TargetInvocationException.
            return typeof(MainWindow).GetMethod(nombre, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(ventana, argumentos);
        }

        private static string CarpetaTemporal()
        {
            // The "N" GUID format gives 32 hex digits without hyphens, so each call gets its own
            // empty folder under the user's temp path.
            string carpeta = Path.Combine(Path.GetTempPath(), "UninstallerWPF.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        [Fact]
        public void Opciones_PrimerArranqueGuardarYLeerClaves()
        {
            // File.Delete does not throw when the file is absent. Removing it makes the
            // constructor take the first-run path.
            File.Delete(settingsPath);
            EnVentana(ventana =>
            {
                string[] nombres = { "chkSilencioso", "chkPuntoRestauracion", "chkLimpiarResiduos", "chkForzarCierre" };
                // With no settings file, all four options are expected to start checked and to be
                // written out at once as Key=True.
                Assert.All(nombres, n => Assert.True(Campo<MenuItem>(ventana, n).IsChecked));
                string texto = File.ReadAllText(settingsPath);
                Assert.All(new[] { "Silent", "RestorePoint", "CleanLeftovers", "ForceClose" }, k => Assert.Contains(k + "=True", texto));

                var silencioso = Campo<MenuItem>(ventana, "chkSilencioso");
                // Setting IsChecked in code does not raise Click. Raising ClickEvent by hand runs
                // only the window's handlers, not MenuItem's own toggle, so the value set here is
                // the one the handler saves.
                silencioso.IsChecked = false;
                silencioso.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Assert.Contains("Silent=False", File.ReadAllText(settingsPath));
                // A second window on the same thread has to read the saved Silent=False back from
                // the file.
                Assert.False(Campo<MenuItem>(new MainWindow(), "chkSilencioso").IsChecked);

                // Only RestorePoint=true is expected to count as checked here. Silent is absent
                // because its key is spelled differently, ForceClose has an unparseable value, and
                // both must read as unchecked, while lowercase "true" is accepted.
                File.WriteAllText(settingsPath, "Silencioso=false\nRestorePoint=true\nForceClose=maybe\n");
                var leida = new MainWindow();
                Assert.False(Campo<MenuItem>(leida, "chkSilencioso").IsChecked);
                Assert.True(Campo<MenuItem>(leida, "chkPuntoRestauracion").IsChecked);
                Assert.False(Campo<MenuItem>(leida, "chkForzarCierre").IsChecked);
            });
        }

        [Fact]
        public void Busqueda_FiltraPorOrigenEditorYVacio()
        {
            EnVentana(ventana =>
            {
                var tienda = new MainWindow.InstalledApp { DisplayName = "Photos", Origen = "Microsoft Store" };
                var acme = new MainWindow.InstalledApp { DisplayName = "Editor", Publisher = "ACME" };
                var lista = new List<MainWindow.InstalledApp> { tienda, acme, new MainWindow.InstalledApp { DisplayName = "Viewer" } };
                // Loaded never fires, so no scan fills the list. The field is injected directly so
                // the filter has known data.
                typeof(MainWindow).GetField("fullAppList", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(ventana, lista);
                var caja = Campo<TextBox>(ventana, "txtBuscar");
                var grid = Campo<DataGrid>(ventana, "dgvProgramas");

                // Setting Text raises TextChanged synchronously, so ItemsSource is already
                // replaced when the next line reads it. "store" matches only the Origen of the
                // first entry, ignoring case.
                caja.Text = "store";
                Assert.Equal(new[] { tienda }, (IEnumerable<MainWindow.InstalledApp>)grid.ItemsSource);
                caja.Text = "acme";
                Assert.Equal(new[] { acme }, (IEnumerable<MainWindow.InstalledApp>)grid.ItemsSource);
                // Whitespace-only text must restore the very same list instance, not a filtered
                // copy.
                caja.Text = "   ";
                Assert.Same(lista, grid.ItemsSource);
            });
        }

        [Fact]
        public void Escaneo_RamaRegistroFiltraYCompletaEntradas()
        {
            // A unique key under the current user needs no administrator rights and cannot collide
            // with real uninstall entries or other runs.
            string raiz = @"Software\UninstallerWPF.Tests." + Guid.NewGuid().ToString("N");
            string ruta = raiz + @"\Uninstall";
            const string codigoMsi = "{11111111-2222-3333-4444-555555555555}";
            try
            {
                // CreateSubKey creates the missing intermediate keys along the whole path.
                using (var clave = Registry.CurrentUser.CreateSubKey(ruta))
                {
                    using (var normal = clave.CreateSubKey("Normal"))
                    {
                        normal.SetValue("DisplayName", "Normal App");
                        normal.SetValue("UninstallString", @"C:\NoSuchFolder\uninstall.exe");
                        normal.SetValue("Publisher", "ACME");
                        normal.SetValue("DisplayVersion", "1.2.3");
                        // EstimatedSize is in kilobytes: 2048 × 1024 = 2097152 bytes, the
                        // SizeBytes asserted below.
                        normal.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
                    }
                    using (var sistema = clave.CreateSubKey("Sistema"))
                    {
                        sistema.SetValue("DisplayName", "System Part");
                        sistema.SetValue("UninstallString", @"C:\NoSuchFolder\uninstall.exe");
                        // SystemComponent=1 marks an entry that the scan is expected to drop.
                        sistema.SetValue("SystemComponent", 1, RegistryValueKind.DWord);
                    }
                    // An entry without DisplayName is expected to be skipped even though it has an
                    // uninstall command.
                    using (var sinNombre = clave.CreateSubKey("SinNombre"))
                    {
                        sinNombre.SetValue("UninstallString", @"C:\NoSuchFolder\uninstall.exe");
                    }
                    // This entry has no UninstallString. The key name, used as the product code,
                    // must produce the MsiExec command asserted below.
                    using (var msi = clave.CreateSubKey(codigoMsi))
                    {
                        msi.SetValue("DisplayName", "Msi App");
                        msi.SetValue("WindowsInstaller", 1, RegistryValueKind.DWord);
                    }
                }

                EnVentana(ventana =>
                {
                    var lista = new List<MainWindow.InstalledApp>();
                    Llamar(ventana, "LeerRamaRegistro", RegistryHive.CurrentUser, RegistryView.Default, ruta, lista);
                    // Of the four subkeys, only "Normal" and the MSI entry survive the filters.
                    Assert.Equal(2, lista.Count);
                    var normal = lista.Single(a => a.DisplayName == "Normal App");
                    Assert.Equal(2097152, normal.SizeBytes);
                    Assert.Equal(ruta + @"\Normal", normal.RegSubKeyPath);
                    Assert.Equal("MsiExec.exe /X" + codigoMsi, lista.Single(a => a.DisplayName == "Msi App").UninstallString);
                });
            }
            finally
            {
                // Passing false means a missing key does not throw. Deleting the unique root also
                // removes the Uninstall key beneath it.
                Registry.CurrentUser.DeleteSubKeyTree(raiz, false);
            }
        }

        [Fact]
        public void DesinstaladorWin32_AnadeSilencioOUsaComandoSilencioso()
        {
            string carpeta = CarpetaTemporal();
            try
            {
                string script = Path.Combine(carpeta, "unins.cmd");
                string salida = Path.Combine(carpeta, "args.txt");
                // %~dp0 is the script's own folder and %* its full argument list, so each run
                // overwrites args.txt with the arguments it received. Reading the file right after
                // each call relies on the method waiting for the uninstaller to exit.
                File.WriteAllText(script, "@echo off\r\n>\"%~dp0args.txt\" echo %*\r\n");
                var app = new MainWindow.InstalledApp { DisplayName = "Sample App", UninstallString = "\"" + script + "\" /log" };
                string cancelado = Path.Combine(carpeta, "cancel.cmd");
                // This script only exits with a nonzero code, and the call for it must return
                // false.
                File.WriteAllText(cancelado, "@exit 1602\r\n");
                var appCancelada = new MainWindow.InstalledApp { DisplayName = "Sample App", UninstallString = "\"" + cancelado + "\"" };

                EnVentana(ventana =>
                {
                    // Silent mode with no quiet command appends /S after the existing arguments:
                    // "/log" becomes "/log /S".
                    Assert.True((bool)Llamar(ventana, "EjecutarDesinstaladorWin32", app, true)!);
                    Assert.Equal("/log /S", File.ReadAllText(salida).Trim());
                    Assert.True((bool)Llamar(ventana, "EjecutarDesinstaladorWin32", app, false)!);
                    Assert.Equal("/log", File.ReadAllText(salida).Trim());
                    // Once a quiet command exists, silent mode runs it in place of
                    // UninstallString, so neither /log nor /S appears.
                    app.QuietUninstallString = "\"" + script + "\" /quiet";
                    Assert.True((bool)Llamar(ventana, "EjecutarDesinstaladorWin32", app, true)!);
                    Assert.Equal("/quiet", File.ReadAllText(salida).Trim());
                    Assert.False((bool)Llamar(ventana, "EjecutarDesinstaladorWin32", appCancelada, false)!);
                });
            }
            finally
            {
                Directory.Delete(carpeta, true);
            }
        }

        [Fact]
        public void SepararComando_FormasDeLineaDeComando()
        {
            EnVentana(ventana =>
            {
                // Each case gives input, expected command and expected arguments. It covers a
                // quoted path, an unquoted path with spaces ending at the executable, an MsiExec
                // call, a bare word and blank input.
                var casos = new[]
                {
                    ("\"C:\\Program Files\\App\\unins000.exe\" /SILENT", "C:\\Program Files\\App\\unins000.exe", "/SILENT"),
                    ("C:\\Program Files\\App\\uninstall.exe --remove all", "C:\\Program Files\\App\\uninstall.exe", "--remove all"),
                    ("MsiExec.exe /X{ABC}", "MsiExec.exe", "/X{ABC}"),
                    ("uninstall", "uninstall", ""),
                    ("   ", "", ""),
                };
                foreach (var (entrada, comando, argumentos) in casos)
                {
                    // Slots 1 and 2 stand for the out parameters. MethodInfo.Invoke writes their
                    // results back into this array.
                    var parametros = new object?[] { entrada, null, null };
                    Llamar(ventana, "SepararComandoYArgumentos", parametros);
                    Assert.Equal(comando, parametros[1]);
                    Assert.Equal(argumentos, parametros[2]);
                }
            });
        }

        [Fact]
        public void Limpieza_RutasProtegidasYBorradoRecursivo()
        {
            string carpeta = CarpetaTemporal();
            try
            {
                string sub = Path.Combine(carpeta, "sub");
                Directory.CreateDirectory(Path.Combine(sub, "deeper"));
                File.WriteAllText(Path.Combine(carpeta, "a.txt"), "a");
                File.WriteAllText(Path.Combine(sub, "b.txt"), "b");
                File.WriteAllText(Path.Combine(sub, "deeper", "c.txt"), "c");
                // A read-only file checks that recursive deletion can still remove it without
                // reporting it as blocked.
                File.SetAttributes(Path.Combine(sub, "b.txt"), FileAttributes.ReadOnly);

                EnVentana(ventana =>
                {
                    string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                    string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    // The drive root, the Windows folder, its Temp folder, Program Files and the
                    // user profile must all be refused. A folder inside Program Files and the
                    // test's own temp folder must be allowed.
                    string[] protegidas =
                    {
                        Path.GetPathRoot(windows)!, windows, Path.Combine(windows, "Temp"), programFiles,
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    };
                    Assert.All(protegidas, r => Assert.False((bool)Llamar(ventana, "EsRutaSeguraParaBorrar", r)!));
                    Assert.True((bool)Llamar(ventana, "EsRutaSeguraParaBorrar", Path.Combine(programFiles, "SomeApp"))!);
                    Assert.True((bool)Llamar(ventana, "EsRutaSeguraParaBorrar", carpeta)!);

                    var bloqueados = new List<string>();
                    Llamar(ventana, "BorrarDirectorioRecursivo", carpeta, bloqueados);
                    Assert.Empty(bloqueados);
                    // Only the contents are removed. The folder passed in must still exist, now
                    // empty.
                    Assert.True(Directory.Exists(carpeta));
                    Assert.Empty(Directory.EnumerateFileSystemEntries(carpeta));
                });
            }
            finally
            {
                Directory.Delete(carpeta, true);
            }
        }

        [Fact]
        public void Tienda_RegistrosJsonYColumnaTamano()
        {
            EnVentana(ventana =>
            {
                // Three packages: one complete, one without FriendlyName, and one without
                // PackageFullName, which is expected to be dropped.
                const string json = "[" +
                    "{\"FriendlyName\":\"Calculator\",\"Name\":\"Microsoft.WindowsCalculator\",\"PackageFullName\":\"Microsoft.WindowsCalculator_11.0.0.0_x64__8wekyb3d8bbwe\",\"Version\":\"11.0.0.0\",\"InstallLocation\":\"C:\\\\Apps\\\\Calc\",\"Size\":4096}," +
                    "{\"Name\":\"Microsoft.Windows.Photos\",\"PackageFullName\":\"Microsoft.Windows.Photos_1.0.0.0_x64__8wekyb3d8bbwe\",\"Size\":0}," +
                    "{\"FriendlyName\":\"Orphan\",\"Name\":\"Microsoft.Orphan\",\"Size\":0}]";
                var lista = new List<MainWindow.InstalledApp>();
                using (var doc = JsonDocument.Parse(json))
                {
                    foreach (var elem in doc.RootElement.EnumerateArray())
                    {
                        Llamar(ventana, "ProcesarElementoStore", elem, lista);
                    }
                }
                Assert.Equal(2, lista.Count);
                // With a FriendlyName, the display name has the form "FriendlyName (Name)".
                Assert.Equal("Calculator (Microsoft.WindowsCalculator)", lista[0].DisplayName);
                Assert.Equal("Microsoft Store", lista[0].Origen);
                Assert.Equal("Microsoft.WindowsCalculator", lista[0].PackageName);
                Assert.Equal(4096, lista[0].SizeBytes);
                // Without a FriendlyName, "Microsoft.Windows.Photos" must be shown as "Windows
                // Photos".
                Assert.Equal("Windows Photos", lista[1].DisplayName);

                // The invariant culture fixes "." as the decimal separator in the expected size
                // strings.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                // Units are powers of 1024, with more decimals at each step up. 0 shows "-",
                // 3072/1024 gives "3 KB", 5242880/1024² gives "5.0 MB", and 2147483648/1024³ gives
                // "2.00 GB".
                var tamanos = new[] { (0L, "-"), (3072L, "3 KB"), (5242880L, "5.0 MB"), (2147483648L, "2.00 GB") };
                Assert.All(tamanos, t => Assert.Equal(t.Item2, new MainWindow.InstalledApp { SizeBytes = t.Item1 }.DisplaySize));
            });
        }
    }
}
