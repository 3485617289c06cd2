/*
 * Runs a borderless, scaled launcher window that checks the game's files against a signed manifest
 * from an update endpoint, downloads the files whose size or SHA-256 differ, and starts main.exe.
 * Main either runs a window-free check with --verify or opens the form. The form's Shown handler
 * runs the first UpdateFiles, and --play and --capture close the window after it. UpdateFiles, the
 * mouse handlers and OnPaint share the status, detail, news, progress, ready and busy fields on
 * the UI thread. Every manifest path goes through Destination before any file is read or written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class Launcher : Form
{
    /// <summary>
    /// Base URL for the manifest, its signature and the files. When the environment variable is
    /// set, it overrides the built-in address. Names are appended directly, so the URL must end
    /// with a slash.
    /// </summary>
    private static readonly string Endpoint = Environment.GetEnvironmentVariable("UPDATE_ENDPOINT") ?? "https://203.0.113.10/updates/";
    /// <summary>
    /// Install folder that every update target must stay inside; Destination checks each resolved
    /// full path against it by prefix.
    /// </summary>
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    private readonly Image artwork;
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    private string status = "Conferindo arquivos…", detail = "Conectando ao servidor RalroTor";
    private List<string> news = new List<string>();
    private double progress;
    /// <summary>
    /// ready means the last UpdateFiles finished, so the main button plays instead of updating.
    /// busy blocks a second update and the settings dialog. closing makes UpdateFiles skip logging
    /// and repainting while the form shuts down.
    /// </summary>
    private bool ready, busy, closing;
    /// <summary>
    /// Index into actions under the mouse, or -1 for none.
    /// </summary>
    private int hover = -1;
    /// <summary>
    /// Stopwatch timestamp of the last repaint that RefreshProgress allowed.
    /// </summary>
    private long lastProgressFrame;
    /// <summary>
    /// Hit areas in the 1568 × 1003 artwork coordinate space, in the order ActionAt returns them: 0
    /// minimizes, 1 closes, 2 is the play/update button and 3 opens settings.
    /// </summary>
    private readonly RectangleF[] actions = new[]{ new RectangleF(1425,22,50,52), new RectangleF(1487,22,52,52), new RectangleF(800,795,440,135), new RectangleF(1265,825,260,65) };

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetPrivateProfileString(string section, string key, string value, StringBuilder result, uint size, string path);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool WritePrivateProfileString(string section, string key, string value, string path);
    /// <summary>
    /// Used with SendMessage in MouseDown to hand a mouse press to Windows as a window drag.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    [STAThread]
    private static int Main(string[] args)
    {
        // --verify shows no window and reports through the exit code: 0 when every file matches,
        // and 1 with the message on stderr otherwise.
        if (args.Length > 0 && args[0] == "--verify")
            try { VerifyInstalled().GetAwaiter().GetResult(); return 0; } catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
        // The --play and --capture paths set Environment.ExitCode before closing, so it becomes
        // the process result.
        Application.Run(new Launcher(args)); return Environment.ExitCode;
    }

    public Launcher(string[] args)
    {
        Text = "RalroTor Launcher"; FormBorderStyle = FormBorderStyle.None; AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.CenterScreen;
        var area = Screen.PrimaryScreen.WorkingArea;
        // Keeps the artwork's aspect ratio, fits the work area and caps the size at 70%. For
        // example, a 1920 × 1040 work area gives min(1.224, 1.037), which is capped to 0.7, for a
        // 1097 × 702 client.
        var scale = Math.Min(.7f, Math.Min(area.Width / 1568f, area.Height / 1003f));
        ClientSize = new Size((int)(1568 * scale), (int)(1003 * scale)); DoubleBuffered = true;
        using (var stream = typeof(Launcher).Assembly.GetManifestResourceStream("interface.png")) artwork = new Bitmap(stream);
        // The first update starts once the window is visible, so its progress can be drawn as it
        // runs.
        Shown += async delegate
        {
            await UpdateFiles();
            // --play starts the game only after a successful update and closes either way; exit
            // code 1 marks a failed update.
            if (args.Length > 0 && args[0] == "--play")
            {
                if (ready) Play();
                Environment.ExitCode = ready ? 0 : 1; Close();
            }
            // --capture renders the window after the update into the PNG path given as the second
            // argument, then closes with the same exit code rule as --play.
            if (args.Length > 1 && args[0] == "--capture")
            { using (var image = new Bitmap(ClientSize.Width, ClientSize.Height)) { DrawToBitmap(image, new Rectangle(Point.Empty, ClientSize)); image.Save(args[1], ImageFormat.Png); } Environment.ExitCode = ready ? 0 : 1; Close(); }
        };
        MouseMove += delegate(object sender, MouseEventArgs e)
        {
            // Repaints only when the hovered action changes, not on every mouse move.
            int next = ActionAt(e.Location); if (next != hover) { hover = next; Cursor = next < 0 ? Cursors.Default : Cursors.Hand; Invalidate(); }
        };
        MouseDown += delegate(object sender, MouseEventArgs e)
        {
            // A left press on empty space in the upper 43% of the window starts a drag. Releasing
            // capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat the press as
            // a title-bar drag, which a borderless form otherwise lacks.
            if (e.Button == MouseButtons.Left && ActionAt(e.Location) < 0 && e.Y < ClientSize.Height * .43)
            { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); }
        };
        MouseClick += async delegate(object sender, MouseEventArgs e)
        {
            var action = ActionAt(e.Location);
            if (action == 0) WindowState = FormWindowState.Minimized;
            if (action == 1) Close();
            if (action == 3 && !busy) Settings();
            // While an update runs, busy ignores this button. Otherwise it plays after a
            // successful update and retries the update after a failed one.
            if (action == 2 && !busy) { if (ready) Play(); else await UpdateFiles(); }
        };
        // Cancelling stops any download in progress, and closing keeps UpdateFiles from logging or
        // repainting a form that is shutting down.
        FormClosing += delegate { closing = true; cancel.Cancel(); };
    }

    /// <summary>
    /// Undoes the centring offset and scale that OnPaint applies, so the fixed hit rectangles work
    /// at any window size. It returns the first matching index or -1. At a scale of about 0.7, a
    /// click at (1000, 20) maps to about (1429, 28), which falls inside action 0.
    /// </summary>
    private int ActionAt(Point point)
    {
        var size = ClientSize; var scale = Math.Min(size.Width / 1568f, size.Height / 1003f);
        var x = (size.Width - 1568 * scale) / 2; var y = (size.Height - 1003 * scale) / 2;
        var p = new PointF((point.X - x) / scale, (point.Y - y) / scale);
        for (int i = 0; i < actions.Length; i++) if (actions[i].Contains(p)) return i;
        return -1;
    }

    /// <summary>
    /// Letterboxes the artwork on black and draws everything after the transform in artwork
    /// coordinates, the same space ActionAt tests against.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Color.Black);
        var size = ClientSize; var scale = Math.Min(size.Width / 1568f, size.Height / 1003f);
        e.Graphics.TranslateTransform((size.Width - 1568 * scale) / 2, (size.Height - 1003 * scale) / 2);
        e.Graphics.ScaleTransform(scale, scale); e.Graphics.DrawImage(artwork, 0, 0, 1568, 1003);
        // Covers the parts of the artwork where the status, detail and news text go, so the text
        // is drawn on a plain dark background.
        using (var shade = new SolidBrush(Color.FromArgb(255, 12, 8, 10)))
        { e.Graphics.FillRectangle(shade, 49, 794, 713, 54); e.Graphics.FillRectangle(shade, 55, 893, 704, 38); e.Graphics.FillRectangle(shade, 1120, 530, 372, 169); }
        using (var white = new SolidBrush(Color.White))
        using (var small = new Font("Georgia", 20)) using (var tiny = new Font("Segoe UI", 13))
        {
            e.Graphics.DrawString(status, small, white, new RectangleF(55, 806, 610, 42));
            // The percentage is truncated, so 0.999 shows 99%.
            e.Graphics.DrawString((int)(progress * 100) + "%", small, white, 703, 806);
            DrawProgress(e.Graphics);
            e.Graphics.DrawString(detail, tiny, white, new RectangleF(55, 895, 704, 35));
            // Draws at most the first four news lines, 43 units apart.
            for (int i = 0; i < Math.Min(4, news.Count); i++) e.Graphics.DrawString(news[i], tiny, white, new RectangleF(1140, 535 + 43 * i, 345, 40));
        }
    }

    /// <summary>
    /// Draws a capsule-shaped track with a gradient border, then a fill whose width follows
    /// progress. It restores the caller's smoothing mode afterwards.
    /// </summary>
    private void DrawProgress(Graphics graphics)
    {
        var bounds = new RectangleF(50, 852, 710, 31); var fill = new RectangleF(54, 856, 702, 23);
        var oldMode = graphics.SmoothingMode; graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var shadow = new SolidBrush(Color.FromArgb(12,8,10))) graphics.FillRectangle(shadow, 49, 850, 713, 36);
        using (var path = Rounded(bounds)) { using (var track = new SolidBrush(Color.FromArgb(15,2,6))) graphics.FillPath(track, path);
            using (var border = new LinearGradientBrush(bounds, Color.FromArgb(231,230,235), Color.FromArgb(109,12,31), LinearGradientMode.Vertical))
            using (var pen = new Pen(border,2)) graphics.DrawPath(pen,path); }
        // The fill is never narrower than its height, so the two end arcs never overlap. At
        // progress 0.01 the width would be 7.02, so it becomes 23. Values above 1 are clamped to
        // the full 702.
        if (progress > 0) { var width = Math.Max(fill.Height, (float)(fill.Width * Math.Min(1, progress))); var filled = new RectangleF(fill.X, fill.Y, width, fill.Height);
            using (var path = Rounded(filled)) using (var brush = new LinearGradientBrush(fill, Color.FromArgb(255,107,119), Color.FromArgb(102,0,16), LinearGradientMode.Vertical)) { var blend = new ColorBlend(); blend.Colors = new[]{Color.FromArgb(255,142,151),Color.FromArgb(239,8,36),Color.FromArgb(202,0,28),Color.FromArgb(82,0,13)}; blend.Positions = new[]{0f,.24f,.7f,1f}; brush.InterpolationColors = blend; graphics.FillPath(brush, path); }}
        graphics.SmoothingMode = oldMode;
    }

    /// <summary>
    /// Builds a capsule: two half-circles whose diameter is the rectangle's height, one at each
    /// end, joined by CloseFigure. The caller disposes the path.
    /// </summary>
    private static GraphicsPath Rounded(RectangleF bounds)
    { var path = new GraphicsPath(); path.AddArc(bounds.Left, bounds.Top, bounds.Height, bounds.Height, 90, 180); path.AddArc(bounds.Right - bounds.Height, bounds.Top, bounds.Height, bounds.Height, 270, 180); path.CloseFigure(); return path; }

    /// <summary>
    /// Redirects and proxies are off, so requests go only to the configured endpoint. Each caller
    /// creates and disposes its own client.
    /// </summary>
    private static HttpClient Client()
    { var handler = new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }; return new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) }; }

    /// <summary>
    /// Allows at most one repaint every 100 ms. Field changes made in between appear on the next
    /// paint, and UpdateFiles ends with an unthrottled Invalidate.
    /// </summary>
    private void RefreshProgress()
    { long now = Stopwatch.GetTimestamp(); if ((double)(now - lastProgressFrame) / Stopwatch.Frequency < .1) return; lastProgressFrame = now; Invalidate(); }

    /// <summary>
    /// Throws IOException unless the manifest bytes carry a valid RSA/SHA-256 signature from the
    /// embedded public key and every entry passes the checks below.
    /// </summary>
    private static async Task<Manifest> ReadManifest(HttpClient client)
    {
        // The 4 MiB limit is checked after the download, and it matches the serializer's
        // MaxJsonLength.
        var payload = await client.GetByteArrayAsync(Endpoint + "manifest.json"); if (payload.Length > 4194304) throw new IOException("Lista de atualização muito grande.");
        byte[] proof = Convert.FromBase64String(await client.GetStringAsync(Endpoint + "manifest.sig"));
        using (var rsa = new RSACryptoServiceProvider())
        using (var sha = SHA256.Create()) { rsa.PersistKeyInCsp = false;
            using (var reader = new StreamReader(typeof(Launcher).Assembly.GetManifestResourceStream("updates-public.xml"))) rsa.FromXmlString(reader.ReadToEnd());
            // The signature is checked on the raw bytes before any decoding, so any change to the
            // JSON text fails verification.
            if (!rsa.VerifyData(payload, sha, proof)) throw new IOException("A assinatura da atualização é inválida."); }
        var serializer = new JavaScriptSerializer { MaxJsonLength = 4194304 }; Manifest manifest = serializer.Deserialize<Manifest>(Encoding.UTF8.GetString(payload));
        if (manifest == null || manifest.files == null || manifest.files.Count == 0) throw new IOException("Lista de arquivos inválida.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Destination is called here only for its path checks, and its result is ignored.
        // Duplicates are compared ignoring case because those paths would name the same Windows
        // file. Matches compares sha256 with lowercase hex, so it must be lowercase to match.
        foreach (PatchFile file in manifest.files) { Destination(file); if (!names.Add(file.path) || file.size < 0 || file.sha256 == null || file.sha256.Length != 64) throw new IOException("Entrada inválida na atualização."); }
        return manifest;
    }

    /// <summary>
    /// Maps a manifest path to a full path under Root and throws otherwise. Only the exact name
    /// main.exe or forward-slash paths under Data/ are accepted, so Data/maps/a.bin becomes
    /// Root\Data\maps\a.bin.
    /// </summary>
    private static string Destination(PatchFile file)
    {
        if (string.IsNullOrEmpty(file.path) || file.path.Contains("..") || file.path.Contains(":") || file.path.Contains("\\") || file.path.StartsWith("/") || (file.path != "main.exe" && !file.path.StartsWith("Data/", StringComparison.Ordinal))) throw new IOException("Caminho de atualização recusado.");
        string destination = Path.GetFullPath(Path.Combine(Root, file.path.Replace('/', Path.DirectorySeparatorChar)));
        // Checks the normalized full path again, in addition to the string checks above.
        if (!destination.StartsWith(Root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Caminho fora da pasta do jogo.");
        // Walks from the target's folder up to Root and rejects any existing folder that is a
        // reparse point, such as a junction or symbolic link. It then does the same for the target
        // file, so writes cannot be redirected out of Root through a link.
        for (string folder = Path.GetDirectoryName(destination); folder != null && folder.StartsWith(Root, StringComparison.OrdinalIgnoreCase); folder = Path.GetDirectoryName(folder))
            if (Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new IOException("Pasta de atualização redirecionada.");
        if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException("Arquivo de atualização redirecionado.");
        return destination;
    }

    /// <summary>
    /// Returns the file's SHA-256 as lowercase hex without dashes, the same form the manifest uses.
    /// </summary>
    private static string Digest(string file)
    { using (FileStream stream = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// The size is compared first, so the file is hashed only when its length already matches.
    /// </summary>
    private static bool Matches(PatchFile file, string path) { return File.Exists(path) && new FileInfo(path).Length == file.size && Digest(path) == file.sha256; }

    /// <summary>
    /// Throws on the first file that is missing or differs, naming its manifest path.
    /// </summary>
    public static async Task VerifyInstalled()
    {
        using (HttpClient client = Client())
        {
            Manifest manifest = await ReadManifest(client);
            foreach (PatchFile file in manifest.files) if (!Matches(file, Destination(file))) throw new IOException("Arquivo diferente: " + file.path);
        }
    }

    /// <summary>
    /// Looks for a process named main whose executable is Root\main.exe. If its module cannot be
    /// read, the process counts as running, so updates are refused rather than overwriting files
    /// that may be in use.
    /// </summary>
    private bool GameRunning()
    {
        foreach (Process process in Process.GetProcessesByName("main")) { using (process) {
            try { if (string.Equals(process.MainModule.FileName, Path.Combine(Root, "main.exe"), StringComparison.OrdinalIgnoreCase)) return true; }
            catch { return true; }
        } }
        return false;
    }

    /// <summary>
    /// Works in two phases: hashing every listed file, with progress counted by files, then
    /// downloading the changed ones, with progress counted by bytes. ready becomes true only when
    /// every file matches. Cancellation on close ends quietly, and any other error is shown in
    /// status and detail and written to a log file.
    /// </summary>
    private async Task UpdateFiles()
    {
        if (busy) return; busy = true; ready = false; Invalidate();
        try
        {
            using (HttpClient client = Client())
            {
                // news is replaced as soon as the manifest is read, even if a later step fails.
                Manifest manifest = await ReadManifest(client); news = manifest.news ?? new List<string>(); var changed = new List<PatchFile>();
                for (int i = 0; i < manifest.files.Count; i++) { PatchFile file = manifest.files[i]; cancel.Token.ThrowIfCancellationRequested();
                    // Hashing runs on a worker thread, and the await returns to the UI thread for
                    // the field updates. For example, i = 2 of 5 files gives progress 0.6 and a
                    // count of 3 of 5.
                    bool unchanged = await Task.Run(() => Matches(file, Destination(file)));
                    if (!unchanged) changed.Add(file); progress = (i + 1.0) / manifest.files.Count; detail = "Conferindo " + (i + 1) + " de " + manifest.files.Count + " arquivos"; RefreshProgress(); }
                long total = 0, downloaded = 0; foreach (PatchFile file in changed) total += file.size;
                // The running-game check happens only when something needs replacing.
                if (changed.Count > 0 && GameRunning()) throw new IOException("Feche o jogo para instalar as atualizações.");
                // The timer feeds the MB/s figure, and the 128 KiB buffer is reused for every
                // file.
                var timer = Stopwatch.StartNew(); byte[] buffer = new byte[131072];
                foreach (PatchFile file in changed)
                {
                    cancel.Token.ThrowIfCancellationRequested(); string destination = Destination(file);
                    // The temporary file sits beside its target in the same folder, so
                    // File.Replace and File.Move stay on one volume.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)); string temp = destination + ".ralrotor-download";
                    try
                    {
                        using (HttpResponseMessage response = await client.GetAsync(Endpoint + "files/" + file.path, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                        {
                            // A declared Content-Length must equal the manifest size. Without one,
                            // the byte limit in the read loop still applies.
                            response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != file.size) throw new IOException("Tamanho inesperado: " + file.path);
                            using (Stream source = await response.Content.ReadAsStreamAsync())
                            using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, true))
                            { long readInFile = 0; int count; while ((count = await source.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) != 0)
                              { readInFile += count; if (readInFile > file.size) throw new IOException("Arquivo maior que o anunciado."); await output.WriteAsync(buffer, 0, count, cancel.Token);
                                // Progress counts bytes across all changed files, so 30 MB of 120
                                // MB gives 0.25. When only empty files changed, total is 0 and
                                // progress is set to 1.
                                downloaded += count; progress = total == 0 ? 1 : downloaded / (double)total;
                            // Elapsed time is taken as at least 0.1 s, so the first reads do not
                            // produce a huge speed.
                            status = "Atualizando arquivos…"; detail = "Download: " + (downloaded / 1048576.0).ToString("0.0") + " MB / " + (total / 1048576.0).ToString("0.0") + " MB  |  " + (downloaded / 1048576.0 / Math.Max(.1, timer.Elapsed.TotalSeconds)).ToString("0.0") + " MB/s";
                                RefreshProgress(); } }
                        }
                        // The complete temporary file is hashed after its stream closes. A short
                        // download fails here because its length differs.
                        bool verified = await Task.Run(() => Matches(file, temp));
                        if (!verified) throw new IOException("Falha de integridade: " + file.path);
                        // File.Replace swaps the new file into an existing one, and File.Move
                        // places a new one. The finally block deletes the temporary file only if
                        // it was not moved.
                        if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                // Reached only after every changed file has been downloaded, verified and moved
                // into place.
                status = "Pronto para jogar"; detail = "RalroTor · Arquivos atualizados · " + manifest.version; progress = 1; ready = true;
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception error) { status = "Não foi possível atualizar"; detail = error.Message; if (!closing) try { File.WriteAllText(Path.Combine(Root, "launcher-erro.log"), DateTime.Now + " " + error); } catch { } }
        finally { busy = false; if (!closing) Invalidate(); }
    }

    /// <summary>
    /// Starts main.exe with Root as its working directory and minimizes the launcher. A failure is
    /// shown in a message box.
    /// </summary>
    private void Play()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(Root, "main.exe")) { WorkingDirectory = Root, UseShellExecute = true });
            WindowState = FormWindowState.Minimized;
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, "RalroTor"); }
    }

    /// <summary>
    /// Opens a modal dialog that edits five Config.ini values. Each value is read with a default
    /// when it is missing.
    /// </summary>
    private void Settings()
    {
        string ini = Path.Combine(Root, "Config.ini");
        Func<string, string, string, string> read = delegate(string section, string key, string fallback)
        { var value = new StringBuilder(128); GetPrivateProfileString(section, key, fallback, value, 128, ini); return value.ToString(); };
        using (var dialog = new Form { Text = "Configurações RalroTor", Size = new Size(370,300), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.FromArgb(22,16,21), ForeColor = Color.White })
        {
            var resolutions = new ComboBox { Left = 150, Top = 20, Width = 170, DropDownStyle = ComboBoxStyle.DropDownList };
            resolutions.Items.AddRange(new object[]{"640 × 480","800 × 600","1024 × 768","1280 × 1024","1280 × 720","1366 × 768","1600 × 900","1920 × 1080"});
            // Resolution is stored as an index into this list. Text that is not a number becomes
            // 5, and other values are clamped to 0..7, so 12 becomes 7.
            int index; if (!int.TryParse(read("Window","Resolution","5"), out index)) index = 5; resolutions.SelectedIndex = Math.Max(0, Math.Min(7, index));
            dialog.Controls.Add(new Label { Left = 20, Top = 24, Text = "Resolução", Width = 125 }); dialog.Controls.Add(resolutions);
            // The value is clamped before assignment because NumericUpDown throws when Value is
            // outside Minimum and Maximum.
            var fps = new NumericUpDown { Left = 150, Top = 60, Width = 170, Minimum = 30, Maximum = 240 }; int value; if (!int.TryParse(read("Window","FpsLimit","60"), out value)) value = 60; fps.Value = Math.Max(30, Math.Min(240, value));
            dialog.Controls.Add(fps); dialog.Controls.Add(new Label { Left = 20, Top = 64, Text = "Limite de FPS", Width = 125 });
            // Any stored value other than "1" leaves the box unchecked.
            var window = new CheckBox { Left = 20, Top = 105, Width = 290, Text = "Jogar em janela", Checked = read("Window","WindowMode","1") == "1" };
            var sound = new CheckBox { Left = 20, Top = 140, Width = 290, Text = "Efeitos sonoros", Checked = read("Sound","EnableSound","1") == "1" };
            var music = new CheckBox { Left = 20, Top = 175, Width = 290, Text = "Música", Checked = read("Sound","EnableMusic","1") == "1" };
            dialog.Controls.Add(window); dialog.Controls.Add(sound); dialog.Controls.Add(music);
            var save = new Button { Left = 205, Top = 215, Width = 115, Text = "Salvar" }; save.Click += delegate
            {
                // The &= chain still runs every write after one fails. The dialog closes only when
                // all five succeed.
                bool ok = WritePrivateProfileString("Window","Resolution",resolutions.SelectedIndex.ToString(),ini);
                ok &= WritePrivateProfileString("Window","FpsLimit",fps.Value.ToString(),ini);
                ok &= WritePrivateProfileString("Window","WindowMode",window.Checked?"1":"0",ini);
                ok &= WritePrivateProfileString("Sound","EnableSound",sound.Checked?"1":"0",ini);
                ok &= WritePrivateProfileString("Sound","EnableMusic",music.Checked?"1":"0",ini);
                if (ok) dialog.Close(); else MessageBox.Show(dialog,"Não foi possível salvar na pasta do jogo.","RalroTor");
            }; dialog.Controls.Add(save);
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Cancels any running update before releasing the artwork image.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { cancel.Cancel(); artwork.Dispose(); } base.Dispose(disposing); }
}

/// <summary>
/// The lowercase property names are the JSON keys that JavaScriptSerializer fills.
/// </summary>
internal sealed class Manifest { public List<PatchFile> files { get; set; } public List<string> news { get; set; } public string version { get; set; } }
/// <summary>
/// path is relative and uses forward slashes, size is in bytes, and sha256 is 64 hex characters.
/// </summary>
internal sealed class PatchFile { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } }
