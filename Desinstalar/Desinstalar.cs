using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Desinstalador de TerraMon Online. El lanzador no puede borrarse a sí mismo
/// (un ejecutable no puede deshacerse mientras se está ejecutando), así que se
/// copia a la carpeta temporal y desde allí limpia la instalación.
/// </summary>
internal static class Desinstalar {
    private const string Titulo = "Desinstalar TerraMon Online";

    // Carpetas y archivos de la instalación. Los datos del jugador (Música,
    // Capturas, Replays, Logs y la carpeta del usuario) se quedan fuera a
    // propósito: no tiene sentido borrar lo que el jugador ha conseguido.
    private static readonly string[] Carpetas = { "runtime", "launcher", "app", "recursos" };
    private static readonly string[] Archivos = { "TerraMon.exe", "Desinstalar.exe", "LEEME.txt" };

    private const string ClaveDesinstalar =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TerraMonOnline";

    private static bool silencioso;

    private static void Aviso(string texto, MessageBoxIcon icono) {
        if (!silencioso) {
            MessageBox.Show(texto, Titulo, MessageBoxButtons.OK, icono);
        }
    }

    // Con "/silencioso" no muestra ningún mensaje.
    [STAThread]
    private static int Main(string[] args) {
        silencioso = Array.IndexOf(args, "/silencioso") >= 0;
        // Segundo paso: ya no se ejecuta desde dentro de la instalación, así
        // que puede limpiarla.
        if (args.Length >= 2 && args[0] == "/dir") {
            return Borrar(args[1]);
        }

        // The trailing backslash is trimmed because the path is later quoted on a command line,
        // and a backslash right before the closing quote would escape it.
        string instalacion = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

        if (!silencioso && MessageBox.Show(
                "¿Seguro que quieres desinstalar TerraMon Online?\n\n"
                + "Tu cuenta, tus Pokémon y tu base están en el servidor: no se pierden y "
                + "podrás volver a jugar cuando quieras.",
                Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes) {
            return 0;
        }

        string copia = Path.Combine(Path.GetTempPath(), "TerraMon-desinstalar.exe");
        try {
            // Overwrite is on because the temp copy always has the same name, so a copy left by an
            // earlier run must not make this fail.
            File.Copy(Application.ExecutablePath, copia, true);
            var inicio = new ProcessStartInfo(copia, "/dir \"" + instalacion + "\""
                + (silencioso ? " /silencioso" : "")) {
                UseShellExecute  = false,
                WorkingDirectory = Path.GetTempPath()
            };
            // The copy is not waited for: Main returns 0 as soon as it is launched, so the exit
            // code says nothing about whether the files were deleted.
            Process.Start(inicio);
        } catch {
            // Si la copia falla (poco probable), al menos se borra desde aquí.
            return Borrar(instalacion);
        }
        return 0;
    }

    /// <summary>
    /// Borra las carpetas y archivos de la instalación.
    /// </summary>
    private static void BorrarInstalacion(string dir) {
        foreach (string carpeta in Carpetas) {
            string ruta = Path.Combine(dir, carpeta);
            if (Directory.Exists(ruta)) {
                Directory.Delete(ruta, true);
            }
        }
        foreach (string archivo in Archivos) {
            string ruta = Path.Combine(dir, archivo);
            if (File.Exists(ruta)) {
                File.Delete(ruta);
            }
        }
        // La carpeta se borra si quedó vacía: así no queda nada suelto.
        if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) {
            Directory.Delete(dir);
        }
    }

    private static int Borrar(string dir) {
        // This gives the first step time to exit, so its Desinstalar.exe inside the installation
        // is no longer in use when it is deleted.
        Thread.Sleep(800);
        // Defensa: sólo se desinstala algo que parezca esta instalación; nunca
        // se borran a ciegas carpetas que no lo son.
        if (!File.Exists(Path.Combine(dir, "TerraMon.exe"))
                && !Directory.Exists(Path.Combine(dir, "runtime"))) {
            Aviso("No se encuentra la instalación de TerraMon en:\n" + dir, MessageBoxIcon.Warning);
            return 1;
        }

        bool borrado = false;
        for (int intento = 0; intento < 3 && !borrado; intento++) {
            try {
                BorrarInstalacion(dir);
                borrado = true;
            } catch (Exception) {
                // After three failed attempts in silent mode, this returns 1 with nothing shown.
                if (intento == 2) {
                    if (!silencioso && MessageBox.Show(
                            "No se han podido borrar todos los archivos. " +
                            "Cierra TerraMon (el juego y el launcher) y pulsa Reintentar.",
                            Titulo, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning)
                            == DialogResult.Retry) {
                        // The loop's increment turns this into 0, so each Retry gives three more
                        // attempts.
                        intento = -1;
                    } else {
                        return 1;
                    }
                }
                Thread.Sleep(700);
            }
        }

        // Accesos directos y entrada de "Agregar o quitar programas".
        string[] atajos = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                         "TerraMon Online.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                         "TerraMon Online.lnk")
        };
        foreach (string atajo in atajos) {
            try {
                if (File.Exists(atajo)) {
                    File.Delete(atajo);
                }
            } catch {
                // Un acceso directo suelto no debe impedir la desinstalación.
            }
        }
        try {
            // With false, a missing key is not an error.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(ClaveDesinstalar, false);
        } catch {
            // La entrada del registro es secundaria.
        }
        // Configuración del juego guardada en el registro por Java.
        try {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(
                @"Software\JavaSoft\Prefs\terramon-online", false);
        } catch {
            // No existe si jamás se ejecutó el juego: es lo habitual.
        }

        Aviso("TerraMon Online se ha desinstalado.", MessageBoxIcon.Information);

        // Permite que este ejecutable temporal se borre solo tras terminar.
        try {
            // ping -n 3 waits about two seconds, so this process has exited before del tries to
            // remove its own executable.
            var salida = new ProcessStartInfo("cmd.exe",
                "/c ping 127.0.0.1 -n 3 > nul & del /q \"" + Application.ExecutablePath + "\"") {
                CreateNoWindow   = true,
                UseShellExecute  = false,
                WorkingDirectory = Path.GetTempPath()
            };
            Process.Start(salida);
        } catch {
            // No es imprescindible: un ejecutable temporal en Temp no molesta.
        }
        return 0;
    }
}
