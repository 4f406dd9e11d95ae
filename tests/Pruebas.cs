/*
 * Runs the installed executables under mono against a fresh installation, with a private home
 * folder for each test instance. The constructor installs into dir and remembers where the desktop
 * shortcut should be. Every launch goes through Ejecutar, which points the program at that home
 * folder and returns its exit code and standard output. The tests cover the uninstaller keeping
 * player data, refusing a foreign folder, clearing registry keys, and the launcher applying a
 * pending update.
 */
using System.Diagnostics;
using Xunit;

// Arrancan con mono los .exe compilados, como un usuario, en una instalación
// que prepara el sustituto del instalador (stubs/instalar.sh).
public class Pruebas
{
    /// <summary>
    /// Goes four levels up from the build output folder to reach the folder that holds stubs.
    /// </summary>
    private static readonly string Raiz =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private readonly string casa = Directory.CreateTempSubdirectory("terramon-").FullName;
    private readonly string dir;
    private readonly string atajo;

    public Pruebas()
    {
        dir = Path.Combine(casa, "TerraMon Online");
        atajo = Path.Combine(casa, "Desktop", "TerraMon Online.lnk");
        Ejecutar(Path.Combine(Raiz, "stubs", "instalar.sh"), dir);
    }

    // HOME lleva el registro de Mono y el escritorio; TMPDIR, la copia temporal.
    private (int, string) Ejecutar(string programa, params string[] args)
    {
        var inicio = new ProcessStartInfo(programa, args) { RedirectStandardOutput = true };
        inicio.Environment["HOME"] = casa;
        inicio.Environment["TMPDIR"] = casa;
        // Asks Mono to map Windows-style paths and letter case onto this file system.
        inicio.Environment["MONO_IOMAP"] = "all";
        using var proceso = Process.Start(inicio)!;
        var salida = proceso.StandardOutput.ReadToEndAsync();
        // Reading output asynchronously before waiting keeps a full pipe from stalling the child.
        // Each wait gets up to 30 s, and a timeout fails the test.
        Assert.True(proceso.WaitForExit(30000) && salida.Wait(30000));
        return (proceso.ExitCode, salida.Result);
    }

    private (int, string) Mono(string exe, params string[] args) =>
        Ejecutar("mono", [Path.Combine(dir, exe), .. args]);

    [Fact]
    public void DesinstalaLaInstalacionYDejaLosDatosDelJugador()
    {
        string captura = Path.Combine(dir, "Capturas", "uno.png");
        Directory.CreateDirectory(Path.GetDirectoryName(captura)!);
        File.WriteAllText(captura, "captura");

        Assert.Equal(0, Mono("Desinstalar.exe", "/silencioso").Item1);
        // La copia temporal trabaja después de que el primer paso termine.
        for (int i = 0; i < 150 && File.Exists(atajo); i++)
        {
            // Polls up to 150 times at 200 ms, about 30 s, and stops early once the shortcut is
            // gone.
            Thread.Sleep(200);
        }
        foreach (string parte in new[] { "runtime", "launcher", "app", "recursos",
                                         "TerraMon.exe", "Desinstalar.exe", "LEEME.txt" })
        {
            Assert.False(Path.Exists(Path.Combine(dir, parte)), parte);
        }
        Assert.False(File.Exists(atajo));
        // The screenshot under Capturas must survive.
        Assert.True(File.Exists(captura));
    }

    [Fact]
    public void RechazaUnaCarpetaQueNoEsUnaInstalacion()
    {
        string otra = Path.Combine(casa, "otra");
        Directory.CreateDirectory(Path.Combine(otra, "app"));
        File.WriteAllText(Path.Combine(otra, "LEEME.txt"), "");

        // This folder has app and LEEME.txt but is not the real install. The uninstaller must exit
        // with 1 and leave it, and the real shortcut, untouched.
        Assert.Equal(1, Mono("Desinstalar.exe", "/dir", otra, "/silencioso").Item1);
        Assert.True(Directory.Exists(Path.Combine(otra, "app")));
        Assert.True(File.Exists(Path.Combine(otra, "LEEME.txt")));
        Assert.True(File.Exists(atajo));
    }

    [Fact]
    public void SinDatosDelJugadorBorraLaCarpetaYElRegistro()
    {
        // Mono guarda cada clave de CurrentUser como carpeta, en minúsculas.
        string registro = Path.Combine(casa, ".mono", "registry", "CurrentUser", "software");
        // Two registry keys are created as folders, so the test can check that both are removed.
        string[] claves = { Path.Combine(registro, "microsoft", "windows", "currentversion",
                                         "uninstall", "terramononline"),
                            Path.Combine(registro, "javasoft", "prefs", "terramon-online") };
        foreach (string clave in claves)
        {
            Directory.CreateDirectory(clave);
        }

        // With no player data present, the whole install folder is expected to go.
        Assert.Equal(0, Mono("Desinstalar.exe", "/dir", dir, "/silencioso").Item1);
        Assert.False(Directory.Exists(dir));
        Assert.False(File.Exists(atajo));
        foreach (string clave in claves)
        {
            Assert.False(Directory.Exists(clave), clave);
        }
    }

    [Fact]
    public void AplicaLaActualizacionYArrancaElLauncherDeJava()
    {
        string jar = Path.Combine(dir, "launcher", "TerraMonLauncher.jar");
        // A pending update sits beside the jar with a .new suffix.
        File.WriteAllText(jar + ".new", "launcher nuevo");

        var (codigo, salida) = Mono("TerraMon.exe");

        Assert.Equal(0, codigo);
        Assert.Equal("launcher nuevo", File.ReadAllText(jar));
        Assert.False(File.Exists(jar + ".new"));
        // The expected jar path joins dir with a backslash, so the output is built Windows-style.
        // The next line expects a newline-terminated folder line.
        Assert.Contains("-jar " + Path.Combine(dir, "launcher\\TerraMonLauncher.jar"), salida);
        Assert.Contains("carpeta " + dir + "\n", salida);
    }
}
