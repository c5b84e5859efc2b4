/*
 * Runs a single-instance Windows Forms launcher that shows a web page, installs updates into a
 * per-user folder, then starts treceMMO.exe from the directory that Updates.Install returns. Both
 * the Shown event and the button call Run, and a busy flag stops a second run from overlapping the
 * first. If installing fails, Run offers the directory from Updates.VerifiedCurrent instead.
 * Closing the form cancels a shared token.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed class Launcher : Form {
	private readonly Label status = new Label();
	private readonly Button play = new Button();
	private readonly ProgressBar progress = new ProgressBar();
	private readonly WebBrowser browser = new WebBrowser();
	/// <summary>
	/// Cancelled only when the form closes, which lets Run and StartGame tell a user's close apart
	/// from a timeout or a failure.
	/// </summary>
	private readonly CancellationTokenSource cancel = new CancellationTokenSource();
	private readonly string root;
	/// <summary>
	/// Both handlers run on the UI thread, so a click during an await sees this set and returns.
	/// </summary>
	private bool busy;

	public Launcher() {
		Text = "treceMMO · Alfa";
		ClientSize = new System.Drawing.Size(800, 600);
		StartPosition = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		Font = new System.Drawing.Font("Segoe UI", 10);
		BackColor = System.Drawing.Color.FromArgb(24, 21, 16);
		root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "treceMMO", "alpha");

		browser.SetBounds(0, 0, 800, 500);
		browser.Url = new Uri("https://downloads.game.example/");
		browser.ScriptErrorsSuppressed = true;
		browser.ScrollBarsEnabled = false;

		progress.SetBounds(20, 520, 550, 15);
		status.SetBounds(20, 545, 550, 30);
		status.ForeColor = System.Drawing.Color.FromArgb(238, 227, 204);
		status.Text = "Preparando la alfa…";
		play.SetBounds(590, 520, 180, 55);
		play.Text = "Actualizar y jugar";
		play.BackColor = System.Drawing.Color.FromArgb(195, 155, 81);
		play.FlatStyle = FlatStyle.Flat;
		play.Click += async (sender, args) => await Run();
		Controls.Add(browser);
		Controls.Add(progress);
		Controls.Add(status);
		Controls.Add(play);
		Shown += async (sender, args) => await Run();
		FormClosing += (sender, args) => cancel.Cancel();
	}
	/// <summary>
	/// Writes the desktop .url file only if none exists, and ignores any IO error so the update can
	/// still go ahead.
	/// </summary>
	private void CreateShortcut() {
		try {
			string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			string path = Path.Combine(desktop, "treceMMO Alfa.url");
			if (!File.Exists(path)) {
				string exe = Application.ExecutablePath;
				File.WriteAllText(path, "[InternetShortcut]\r\nURL=file:///" + exe.Replace('\\', '/') + "\r\nIconIndex=0\r\nIconFile=" + exe);
			}
		} catch { }
	}

	private async Task Run() {
		if (busy) return;
		busy = true;
		play.Enabled = false;
		CreateShortcut();
		string launch = null;
		try {
			Directory.CreateDirectory(root);
			using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
			using (var client = new HttpClient(handler)) {
				client.Timeout = TimeSpan.FromMinutes(30);
				client.DefaultRequestHeaders.UserAgent.ParseAdd("treceMMO-Launcher/1.0");
				// ProgressBar's default range is 0 to 100, and setting a value outside its range
				// throws.
				Action<string, double> setProgress = (text, p) => { status.Text = text; progress.Value = (int)p; };
				string directory = await Updates.Install(root, client, setProgress, cancel.Token);
				await StartGame(directory);
			}
		} catch (OperationCanceledException) {
			// HttpClient timeouts also raise OperationCanceledException. If the token is set, the
			// form is closing, so no message is shown.
			if (!cancel.IsCancellationRequested) status.Text = "La conexión tardó demasiado. Puedes reintentar.";
		} catch (Exception ex) {
			if (!cancel.IsCancellationRequested) {
				status.Text = "No se pudo actualizar. " + ex.Message;
				string fallback = null;
				// Errors from this lookup are ignored, so the original failure message stays on
				// screen.
				try { fallback = Updates.VerifiedCurrent(root); } catch { }
				if (fallback != null && MessageBox.Show(this, "La actualización no está disponible. ¿Abrir la versión instalada?", "treceMMO", MessageBoxButtons.YesNo) == DialogResult.Yes) launch = fallback;
			}
		}
		// The fallback starts outside the catch blocks, so its errors get their own message and
		// the finally still re-enables the button.
		try {
			if (launch != null) await StartGame(launch);
		} catch (Exception ex) {
			if (!IsDisposed) status.Text = "No se pudo abrir el juego. " + ex.Message;
		} finally {
			busy = false;
			if (!IsDisposed) play.Enabled = true;
		}
	}

	private async Task StartGame(string directory) {
		status.Text = "Juego abierto. Cierra el juego para buscar otra actualización.";
		using (var process = Process.Start(new ProcessStartInfo { FileName = Path.Combine(directory, "treceMMO.exe"), WorkingDirectory = directory, UseShellExecute = false })) {
			Hide();
			// Waits on a pool thread so the UI thread stays free while the form is hidden.
			await Task.Run(() => process.WaitForExit());
			if (!IsDisposed && !cancel.IsCancellationRequested) {
				Show();
				status.Text = "Listo para jugar.";
			}
		}
	}

	[STAThread] private static void Main() {
		bool first;
		// The mutex is held for the whole message loop, so a second launcher gets first as false
		// and exits.
		using (new Mutex(true, @"Local\treceMMO-alpha-launcher", out first)) {
			if (!first) { MessageBox.Show("El launcher ya está abierto."); return; }
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
			Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Launcher());
		}
	}
}
