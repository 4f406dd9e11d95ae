/*
 * Applies a pending launcher update by swapping in a prepared ".new" jar, checks that the bundled
 * Java runtime and the jar exist, then starts the jar with javaw. It returns 1 after showing an
 * error box, or 0 once the process is launched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal static class Arranque
{
    [STAThread]
    private static int Main()
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string jar = Path.Combine(baseDir, "launcher\\TerraMonLauncher.jar");
        string nuevo = jar + ".new";

        // Actualización pendiente: si hay un jar nuevo preparado, aplicarlo.
        if (File.Exists(nuevo))
        {
            // Up to 40 tries, 250 ms apart (about 10 seconds), while the old jar stays locked; if
            // every try fails, the old jar or none remains.
            for (int i = 0; i < 40; i++)
            {
                try
                {
                    if (File.Exists(jar))
                    {
                        // File.Move throws if the target exists, so the old jar is removed first.
                        File.Delete(jar);
                    }
                    File.Move(nuevo, jar);
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(250);
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(250);
                }
            }
        }

        string java = Path.Combine(baseDir, "runtime\\bin\\javaw.exe");
        if (!File.Exists(java) || !File.Exists(jar))
        {
            MessageBox.Show(
                "Falta parte de la instalación de TerraMon.\n"
                    + "Vuelve a ejecutar el instalador para repararla.",
                "TerraMon Online",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }

        ProcessStartInfo start = new ProcessStartInfo(
            java,
            "-Xmx256m -Dfile.encoding=UTF-8 -Dsun.java2d.uiScale.enabled=true -jar \"" + jar + "\"");
        start.WorkingDirectory = baseDir;
        start.UseShellExecute = false;
        try
        {
            // The launcher does not wait for Java to exit.
            Process.Start(start);
        }
        catch (Exception e)
        {
            MessageBox.Show(
                "No se ha podido abrir TerraMon:\n" + e.Message,
                "TerraMon Online",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
        return 0;
    }
}
