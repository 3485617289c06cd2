/*
 * Drives the launcher end to end: each process test builds a throwaway game folder, publishes a
 * folder of game files with UpdateServer on a free loopback port, runs Launcher.exe under mono
 * with UPDATE_ENDPOINT set to that server, then checks the exit code, standard error,
 * launcher-erro.log, the installed files and screenshots. The window and Settings tests build a
 * Launcher form in this process instead, working in Bin. Mouse input is raised by reflection at
 * artwork coordinates scaled to the client size. Tests sharing Bin, Config.ini or
 * jogo-iniciado.txt there first delete or write the files they depend on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Launcher.exe runs as a process from a temporary game folder, against the stand-in update server on
// 127.0.0.1; the Settings dialog runs in this process. Run under xvfb-run, as the README says.
public class LauncherTests
{
    /// <summary>
    /// TrimEnd then one added slash gives exactly one trailing slash, so every path below is built
    /// by plain concatenation.
    /// </summary>
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";

    // The launchers made in this process update the test's own folder from this server.
    static LauncherTests() { Environment.SetEnvironmentVariable("UPDATE_ENDPOINT", Serve(UpdateServer.Publish(Published(), "1.4.2"))); }

    /// <summary>
    /// Each call makes a new randomly named folder, ending in a slash, with Data/mapas already
    /// created; the named files are copied from Bin by relative path.
    /// </summary>
    private static string Folder(params string[] files)
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/"; Directory.CreateDirectory(folder + "Data/mapas");
        foreach (string file in files) File.Copy(Bin + file, folder + file);
        return folder;
    }

    /// <summary>
    /// Only the launcher and its config are present, so a first run must install every published
    /// file.
    /// </summary>
    private static string Game() { return Folder("Launcher.exe", "Launcher.exe.config"); }

    /// <summary>A folder to publish: the stand-in game (or another main.exe) and two Data files.</summary>
    private static string Published(string game = null)
    {
        // A different game path lets a test publish any executable under the name main.exe.
        string folder = Folder(); File.Copy(game ?? Bin + "main.exe", folder + "main.exe");
        // "olá" is 4 bytes in UTF-8, which later tests rely on; arena.dat lies two folders deep,
        // so nested paths are exercised.
        File.WriteAllText(folder + "Data/texto.txt", "olá"); File.WriteAllBytes(folder + "Data/mapas/arena.dat", new byte[70000]);
        return folder;
    }

    private static string Serve(IDictionary<string, byte[]> content)
    {
        // Port 0 makes the system choose a free port, which is read and released so Serve can bind
        // it.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        UpdateServer.Serve(port, content); return "http://127.0.0.1:" + port + "/updates/";
    }

    private static int Run(string game, string endpoint, string arguments, out string error)
    {
        var start = new ProcessStartInfo("mono", "\"" + game + "Launcher.exe\" " + arguments) { UseShellExecute = false, RedirectStandardError = true };
        start.EnvironmentVariables["UPDATE_ENDPOINT"] = endpoint;
        // Standard error is read asynchronously before waiting so a full pipe cannot stall the
        // child; a run past 120 s is killed, and the second WaitForExit makes ExitCode available.
        using (Process process = Process.Start(start)) { var read = process.StandardError.ReadToEndAsync(); if (!process.WaitForExit(120000)) process.Kill(); error = read.Result; process.WaitForExit(); return process.ExitCode; }
    }

    private static int Run(string game, string endpoint, string arguments) { string error; return Run(game, endpoint, arguments, out error); }

    /// <summary>What the stand-in game wrote when it started in the game folder.</summary>
    private static string Started(string game)
    {
        // The game is started, not awaited, so this polls at most 100 times at 100 ms; if the file
        // never appears, ReadAllText throws and the test fails.
        for (int i = 0; i < 100 && !File.Exists(game + "jogo-iniciado.txt"); i++) Thread.Sleep(100);
        return File.ReadAllText(game + "jogo-iniciado.txt");
    }

    /// <summary>
    /// Overwrites each file of from into to by cutting the from prefix; both need a trailing slash,
    /// and to must already have the subfolders, as Folder makes.
    /// </summary>
    private static void Copy(string from, string to)
    { foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) File.Copy(file, to + file.Substring(from.Length), true); }

    /// <summary>
    /// The rectangle is in artwork units; scale maps it onto the screenshot, e.g. a 784-pixel-wide
    /// capture gives 0.5, so x 1140..1485 becomes 570..742. Returns at the first differing pixel.
    /// </summary>
    private static bool Differs(string first, string second, RectangleF art)
    {
        using (var a = new Bitmap(first)) using (var b = new Bitmap(second))
        {
            float scale = a.Width / 1568f;
            for (int x = (int)(art.Left * scale); x < art.Right * scale; x++) for (int y = (int)(art.Top * scale); y < art.Bottom * scale; y++)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) return true;
            return false;
        }
    }

    [Fact]
    public void UpdatePassInstallsThenReplacesOnlyTheChangedFileAndShowsNewsAndVersion()
    {
        string game = Game(), source = Published();
        Assert.Equal(0, Run(game, Serve(UpdateServer.Publish(source, "1.4.2", "Evento de inverno")), "--capture " + game + "primeira.png"));
        Assert.Equal(File.ReadAllBytes(source + "main.exe"), File.ReadAllBytes(game + "main.exe"));
        Assert.Equal(new byte[70000], File.ReadAllBytes(game + "Data/mapas/arena.dat"));
        // The recorded write time and one altered file make the second pass need exactly one
        // download.
        DateTime installed = File.GetLastWriteTimeUtc(game + "main.exe"); File.WriteAllText(game + "Data/texto.txt", "alterado");
        Assert.Equal(0, Run(game, Serve(UpdateServer.Publish(source, "1.5")), "--capture " + game + "segunda.png"));
        Assert.Equal("olá", File.ReadAllText(game + "Data/texto.txt"));
        // An unchanged write time shows main.exe was not rewritten when its hash still matched.
        Assert.Equal(installed, File.GetLastWriteTimeUtc(game + "main.exe"));
        // The news area differs because the second manifest has no news; the version area differs
        // because 1.4.2 became 1.5.
        Assert.True(Differs(game + "primeira.png", game + "segunda.png", new RectangleF(1140, 535, 345, 160)), "news");
        Assert.True(Differs(game + "primeira.png", game + "segunda.png", new RectangleF(55, 895, 704, 35)), "version");
    }

    [Fact]
    public void PlayUpdatesThenStartsTheGameInItsFolder()
    {
        string game = Game();
        Assert.Equal(0, Run(game, Serve(UpdateServer.Publish(Published(), "1.4.2")), "--play"));
        // The game writes its working folder, which has no trailing slash.
        Assert.Contains(game.TrimEnd('/'), Started(game));
    }

    [Fact]
    public void VerifyNamesTheInstalledFileThatDiffers()
    {
        string game = Game(), source = Published(), endpoint = Serve(UpdateServer.Publish(source, "1.4.2")), error;
        // With the install equal to the manifest, verify exits 0; appending one byte then changes
        // both size and hash.
        Copy(source, game);
        Assert.Equal(0, Run(game, endpoint, "--verify"));
        File.AppendAllText(game + "Data/mapas/arena.dat", "x");
        Assert.Equal(1, Run(game, endpoint, "--verify", out error));
        Assert.Contains("Arquivo diferente: Data/mapas/arena.dat", error);
    }

    [Fact]
    public void UnreachableServerFailsEveryStartAndWritesTheLog()
    {
        string game = Game(), endpoint = "http://127.0.0.1:9/updates/", error;
        Assert.Equal(1, Run(game, endpoint, "--capture " + game + "erro.png"));
        // Even a failed start writes its capture, at a fixed size.
        using (var shot = new Bitmap(game + "erro.png")) Assert.Equal(new Size(1097, 702), shot.Size);
        Assert.Contains("HttpRequestException", File.ReadAllText(game + "launcher-erro.log"));
        Assert.Equal(1, Run(game, endpoint, "--play"));
        Assert.Equal(1, Run(game, endpoint, "--verify", out error));
        // Verify reports its failure on standard error rather than the screen.
        Assert.NotEmpty(error.Trim());
        // A log that can't be written still leaves the failure on screen.
        File.Delete(game + "launcher-erro.log"); Directory.CreateDirectory(game + "launcher-erro.log");
        Assert.Equal(1, Run(game, endpoint, "--capture " + game + "erro.png"));
    }

    /// <summary>
    /// The signature is made over a second text, so a test can serve a manifest with a matching or
    /// non-matching signature.
    /// </summary>
    private static string Signed(string manifest, string signed)
    { return Serve(new Dictionary<string, byte[]> { { "manifest.json", Encoding.UTF8.GetBytes(manifest) }, { "manifest.sig", UpdateServer.Sign(Encoding.UTF8.GetBytes(signed)) } }); }

    [Fact]
    public void BadSignatureOrAnyBadEntryRefusesTheManifest()
    {
        // good is one entry with a 64-character hash; the cases swap its path for a top-level
        // Config.ini, a parent step, a backslash, a drive, a rooted path, and two paths differing
        // only by case, or set size -1, or drop one hash character to 63.
        string game = Game(), good = "{\"path\":\"main.exe\",\"size\":1,\"sha256\":\"" + new string('a', 64) + "\"}", path = "Caminho de atualização recusado.", entry = "Entrada inválida na atualização.", error;
        foreach (var manifest in new Dictionary<string, string>
        {
            { good + "," + good.Replace("main.exe", "Config.ini"), path }, { good.Replace("main.exe", "Data/../main.exe"), path },
            { good.Replace("main.exe", "Data\\\\a.dat"), path }, { good.Replace("main.exe", "Data/C:a.dat"), path }, { good.Replace("main.exe", "/Data/a.dat"), path },
            { good.Replace("main.exe", "Data/a") + "," + good.Replace("main.exe", "Data/A"), entry }, { good.Replace(":1", ":-1"), entry }, { good.Replace("aaaa\"", "aaa\""), entry }, { "", "Lista de arquivos inválida." },
        })
        {
            // An empty key gives "files":[], which is refused as an invalid list.
            string json = "{\"files\":[" + manifest.Key + "]}";
            Assert.Equal(1, Run(game, Signed(json, json), "--verify", out error));
            Assert.Contains(manifest.Value, error);
        }
        // A manifest with no files key is refused with the same message as an empty list.
        Assert.Equal(1, Run(game, Signed("{}", "{}"), "--verify", out error));
        Assert.Contains("Lista de arquivos inválida.", error);
        // The served manifest is valid but signed as "{}", so only the signature check can fail
        // it.
        Assert.Equal(1, Run(game, Signed("{\"files\":[" + good.Replace("main.exe", "Config.ini") + "]}", "{}"), "--verify", out error));
        Assert.Contains("A assinatura da atualização é inválida.", error);
    }

    [Fact]
    public void DownloadOfOtherSizeOrHashLeavesTheInstalledFile()
    {
        string game = Game(), source = Published(); Copy(source, game); File.WriteAllText(game + "Data/texto.txt", "velho");
        // Serve looks content up on each request, so changing this dictionary later changes what
        // is served.
        var content = UpdateServer.Publish(source, "1.4.2"); string endpoint = Serve(content);
        // "olé" is also 4 bytes, so the size check passes and the hash fails; "olá!" is 5 bytes,
        // so the size check fails first.
        foreach (var served in new Dictionary<string, string> { { "olé", "Falha de integridade: Data/texto.txt" }, { "olá!", "Tamanho inesperado: Data/texto.txt" } })
        {
            content["files/Data/texto.txt"] = Encoding.UTF8.GetBytes(served.Key);
            Assert.Equal(1, Run(game, endpoint, "--capture " + game + "tela.png"));
            Assert.Contains(served.Value, File.ReadAllText(game + "launcher-erro.log"));
            Assert.Equal("velho", File.ReadAllText(game + "Data/texto.txt"));
            // A failed download must leave the old file and no .ralrotor-download file behind.
            Assert.Empty(Directory.GetFiles(game, "*.ralrotor-download", SearchOption.AllDirectories));
        }
    }

    [Fact]
    public void DataFolderThatIsALinkIsRefused()
    {
        string game = Game(), error; Directory.Delete(game + "Data", true);
        // Data becomes a symbolic link to another empty temporary folder.
        Process.Start("ln", "-s " + Folder() + " " + game + "Data").WaitForExit();
        Assert.Equal(1, Run(game, Serve(UpdateServer.Publish(Published(), "1.4.2")), "--verify", out error));
        Assert.Contains("Pasta de atualização redirecionada.", error);
    }

    [Fact]
    public void RunningGameBlocksOnlyAPassThatChangesFiles()
    {
        // A native main.exe, so that the running game is seen under its own name.
        string game = Game(), source = Published("/bin/sleep"), endpoint = Serve(UpdateServer.Publish(source, "1.4.2"));
        Copy(source, game);
        // main.exe here is sleep, kept running for 60 s and killed in finally.
        using (Process running = Process.Start(game + "main.exe", "60"))
            try
            {
                // With every file matching, a pass that writes nothing still succeeds while the
                // game runs.
                Assert.Equal(0, Run(game, endpoint, "--capture " + game + "tela.png"));
                File.WriteAllText(game + "Data/texto.txt", "alterado");
                // One differing file makes the pass need a write, so it fails and leaves the file
                // as it was.
                Assert.Equal(1, Run(game, endpoint, "--capture " + game + "tela.png"));
                Assert.Contains("Feche o jogo para instalar as atualizações.", File.ReadAllText(game + "launcher-erro.log"));
                Assert.Equal("alterado", File.ReadAllText(game + "Data/texto.txt"));
            }
            finally { running.Kill(); }
    }

    /// <summary>Raises a mouse event of the launcher at a point of its 1568 × 1003 artwork.</summary>
    private static void Mouse(Launcher launcher, string method, float x, float y)
    {
        // Scales an artwork point to client pixels, e.g. x 1568 on a 784-wide client becomes 784.
        var e = new MouseEventArgs(MouseButtons.Left, 1, (int)(launcher.ClientSize.Width * x / 1568), (int)(launcher.ClientSize.Height * y / 1003), 0);
        // Calls the protected On* handler directly, so no real input or visible window is needed.
        typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(launcher, new object[] { e });
    }

    /// <summary>Opens the Settings dialog by clicking its button on the launcher, and hands it to use.</summary>
    private static void Settings(Action<Form> use)
    {
        using (var launcher = new Launcher(new string[0])) using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
        {
            // Every 50 ms the timer looks for the dialog by its title, stops itself and hands the
            // dialog over; it is started before the click so it is already running whatever the
            // click does.
            timer.Tick += delegate { Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Configurações RalroTor"); if (dialog != null) { timer.Stop(); use(dialog); } };
            timer.Start(); Mouse(launcher, "OnMouseClick", 1395, 857);
        }
    }

    [Fact]
    public void WindowButtonsShowTheHandMinimiseCloseAndTheTopDrags()
    {
        using (var launcher = new Launcher(new string[0]))
        {
            bool closed = false; launcher.FormClosing += delegate { closed = true; };
            Mouse(launcher, "OnMouseMove", 1450, 48); Assert.Equal(Cursors.Hand, launcher.Cursor);
            Mouse(launcher, "OnMouseMove", 700, 300); Assert.Equal(Cursors.Default, launcher.Cursor);
            // A press in the top area takes the drag path; nothing is asserted beyond it not
            // throwing.
            Mouse(launcher, "OnMouseDown", 700, 200);
            Mouse(launcher, "OnMouseClick", 1450, 48); Assert.Equal(FormWindowState.Minimized, launcher.WindowState);
            Mouse(launcher, "OnMouseClick", 1512, 48); Assert.True(closed);
        }
    }

    [Fact]
    public void PlayButtonUpdatesWhenNotReadyThenStartsTheGame()
    {
        // With texto.txt missing from Bin, the first Play click must update and must not start the
        // game.
        File.Delete(Bin + "jogo-iniciado.txt"); File.Delete(Bin + "Data/texto.txt");
        using (var launcher = new Launcher(new string[0]))
        {
            Mouse(launcher, "OnMouseClick", 1020, 862);
            while ((bool)typeof(Launcher).GetField("busy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(launcher)) Application.DoEvents();
            Assert.Equal("olá", File.ReadAllText(Bin + "Data/texto.txt")); Assert.False(File.Exists(Bin + "jogo-iniciado.txt"));
            Mouse(launcher, "OnMouseClick", 1020, 862);
            Assert.Contains(Bin.TrimEnd('/'), Started(Bin));
        }
    }

    private static string Shown()
    {
        string shown = null;
        // Encodes the dialog as the combo index, the fps value, then each checkbox as 1 or 0 in
        // control order.
        Settings(dialog => { shown = dialog.Controls.OfType<ComboBox>().Single().SelectedIndex + " " + dialog.Controls.OfType<NumericUpDown>().Single().Value + " " + string.Join(" ", dialog.Controls.OfType<CheckBox>().Select(box => box.Checked ? 1 : 0)); dialog.Close(); });
        return shown;
    }

    private static readonly string Config = Bin + "Config.ini";

    [Fact]
    public void SettingsSavesConfigAndShowsItAgain()
    {
        // An existing comment line and a lowercase key with spaces check that saving keeps what it
        // does not own.
        File.WriteAllText(Config, "; configuração\n[Sound]\nenablesound = 1\n");
        Settings(dialog =>
        {
            dialog.Controls.OfType<ComboBox>().Single().SelectedIndex = 2; dialog.Controls.OfType<NumericUpDown>().Single().Value = 144;
            // Only the checkbox labelled Música ends up checked.
            foreach (CheckBox box in dialog.Controls.OfType<CheckBox>()) box.Checked = box.Text == "Música";
            dialog.Controls.OfType<Button>().Single().PerformClick();
        });
        // The existing key is updated in place with its spelling and spacing, the new sound key is
        // added to its section, and a new Window section is appended.
        Assert.Equal("; configuração\n[Sound]\nenablesound = 0\nEnableMusic=1\n[Window]\nResolution=2\nFpsLimit=144\nWindowMode=0\n", File.ReadAllText(Config));
        Assert.Equal("2 144 0 0 1", Shown());
    }

    [Fact]
    public void SettingsFallBackAndClampWhatTheyRead()
    {
        // A missing file shows the defaults: resolution 5, 60 fps, all boxes on.
        File.Delete(Config); Assert.Equal("5 60 1 1 1", Shown());
        // A non-number resolution falls back to 5, and FpsLimit 10 is raised to 30.
        File.WriteAllText(Config, "[Window]\nResolution=alta\nFpsLimit=10\n"); Assert.Equal("5 30 1 1 1", Shown());
        // Section and key names match regardless of case; 12 is lowered to 7, 999 to 240, and
        // WindowMode=0 clears the first box.
        File.WriteAllText(Config, "[window]\nRESOLUTION=12\nFpsLimit=999\nWindowMode=0\n"); Assert.Equal("7 240 0 1 1", Shown());
        // A negative resolution is raised to 0.
        File.WriteAllText(Config, "[Window]\nResolution=-3\n"); Assert.Equal("0 60 1 1 1", Shown());
    }
}
