/*
 * Runs an update progress window for Linux in a separate copy of the current executable and talks
 * to it over that copy's stdin and stdout. Start launches the helper and waits for its "ready"
 * line, then StartUpdater and Send write text commands under one lock, with StartUpdater also
 * reading a single status reply. In the helper, RunHelper builds a GTK window, a background thread
 * turns each stdin line into a shared state string or launches the updater, and the main thread
 * pumps GTK events and redraws from that state every 100 ms. The helper closes on "close", when
 * stdin ends with no updater launched, when the updater exits with code 0, or when the user
 * presses the button.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Gladiator.Launcher;

// GTK runs in a helper process, with its pump on that process's main thread.
// The helper's stdout/stdin is a private control pipe between GTK and .NET.
internal sealed partial class LinuxUpdateWindow : IDisposable {
	/// <summary>
	/// Start passes this as the only argument when relaunching the current executable as the
	/// helper.
	/// </summary>
	internal const string HelperArgument = "--gladiator-update-window";
	/// <summary>
	/// Null on non-Linux systems or when the helper could not be started; every member then does
	/// nothing or returns false.
	/// </summary>
	private readonly Process? process;
	/// <summary>
	/// Guards all pipe traffic so a Send line can never land between a start request and the reply
	/// read for it.
	/// </summary>
	private readonly object pipeLock = new();

	/// <summary>
	/// Thrown when it cannot be told whether the updater process was launched, so callers must not
	/// start it a second time.
	/// </summary>
	internal sealed class UpdateHandoffUncertainException : Exception;

	private LinuxUpdateWindow(Process? process) => this.process = process;

	/// <summary>
	/// Never returns null; any failure yields a window with no process, whose
	/// StartUpdater returns false so the default launch is used.
	/// </summary>
	internal static LinuxUpdateWindow Start() {
		if (!OperatingSystem.IsLinux()) return new LinuxUpdateWindow(null);
		try {
			var psi = new ProcessStartInfo(Environment.ProcessPath!) {
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			};
			psi.ArgumentList.Add(HelperArgument);
			var process = Process.Start(psi);
			if (process is null) return new LinuxUpdateWindow(null);
			// Blocks for the helper's first output line. If GTK cannot initialise, RunHelper
			// returns 1 without printing anything, so this read gets null and the helper is
			// treated as failed.
			if (process.StandardOutput.ReadLine() != "ready") {
				process.Dispose();
				return new LinuxUpdateWindow(null);
			}
			return new LinuxUpdateWindow(process);
		} catch (Exception ex) {
			Console.Error.WriteLine("Could not open update window: " + ex.Message);
			return new LinuxUpdateWindow(null);
		}
	}

	/// <summary>
	/// Returns false only when there is no live helper. It returns true once the helper answers
	/// "started", and it throws on any other reply.
	/// </summary>
	internal bool StartUpdater(string executable, IEnumerable<string> arguments, string workingDirectory) {
		lock (pipeLock) {
			if (process is null || process.HasExited) return false;

			var request = JsonSerializer.Serialize(new UpdaterRequest(executable, [.. arguments], workingDirectory));
			string? status;
			try {
				process.StandardInput.WriteLine("start " + request);
				process.StandardInput.Flush();
				// The helper writes exactly one reply line per start request: "started", "failed"
				// or "uncertain".
				status = process.StandardOutput.ReadLine();
			} catch (Exception ex) when (ex is IOException or InvalidOperationException) {
				// The pipe broke partway through the exchange, so the request may or may not have
				// reached the helper.
				throw new UpdateHandoffUncertainException();
			}
			// Null means the helper exited before answering. "uncertain" means Process.Start
			// returned a process but a later step threw.
			if (status is null or "uncertain") throw new UpdateHandoffUncertainException();
			// The remaining reply, "failed", means no updater process was created.
			if (status != "started") throw new InvalidOperationException("The update window could not start the updater.");
			return true;
		}
	}

	/// <summary>
	/// Puts the helper into its error state and blocks until the helper exits, which normally
	/// happens when the user presses the now visible button.
	/// </summary>
	internal void ShowError() {
		Send("error");
		try {
			process?.WaitForExit();
		} catch (InvalidOperationException) {
		}
	}

	/// <summary>
	/// "close" ends the helper's loop. The handle is then released without waiting for the helper
	/// to exit.
	/// </summary>
	public void Dispose() {
		Send("close");
		process?.Dispose();
	}

	/// <summary>
	/// Writes one control line to the helper. The lock keeps it from coming between a start request
	/// and its reply; with no helper, or one that has exited, the line is dropped.
	/// </summary>
	internal void Send(string line) {
		lock (pipeLock) {
			if (process is null || process.HasExited) return;
			try {
				process.StandardInput.WriteLine(line);
				process.StandardInput.Flush();
			} catch (IOException) {
				// The helper went away after the check; nothing is left to tell.
			}
		}
	}

	/// <summary>
	/// Returns the GTK loop's exit code. Missing or incompatible native GTK libraries give 1.
	/// </summary>
	internal static int RunHelper() {
		try {
			return GtkWindow.Run();
		} catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) {
			Console.Error.WriteLine("Could not open update window: " + ex.Message);
			return 1;
		}
	}

	private sealed record UpdaterRequest(string Executable, string[] Arguments, string WorkingDirectory);

	private static class GtkWindow {
		private const string Gtk = "libgtk-3.so.0";
		private const string GObject = "libgobject-2.0.so.0";
		[DllImport(Gtk)] private static extern bool gtk_init_check(nint argc, nint argv);
		[DllImport(Gtk)] private static extern nint gtk_window_new(int type);
		[DllImport(Gtk)] private static extern void gtk_window_set_title(nint window, string title);
		[DllImport(Gtk)] private static extern void gtk_window_set_default_size(nint window, int width, int height);
		[DllImport(Gtk)] private static extern void gtk_window_set_position(nint window, int position);
		[DllImport(Gtk)] private static extern void gtk_window_set_resizable(nint window, bool value);
		[DllImport(Gtk)] private static extern void gtk_window_set_deletable(nint window, bool value);
		[DllImport(Gtk)] private static extern nint gtk_box_new(int orientation, int spacing);
		[DllImport(Gtk)] private static extern void gtk_container_set_border_width(nint container, uint width);
		[DllImport(Gtk)] private static extern void gtk_container_add(nint container, nint widget);
		[DllImport(Gtk)] private static extern void gtk_box_pack_start(nint box, nint child, bool expand, bool fill, uint padding);
		[DllImport(Gtk)] private static extern nint gtk_label_new(string text);
		[DllImport(Gtk)] private static extern void gtk_label_set_markup(nint label, string markup);
		[DllImport(Gtk)] private static extern void gtk_label_set_text(nint label, string text);
		[DllImport(Gtk)] private static extern void gtk_label_set_xalign(nint label, float alignment);
		[DllImport(Gtk)] private static extern void gtk_label_set_line_wrap(nint label, bool wrap);
		[DllImport(Gtk)] private static extern void gtk_label_set_max_width_chars(nint label, int chars);
		[DllImport(Gtk)] private static extern nint gtk_progress_bar_new();
		[DllImport(Gtk)] private static extern void gtk_progress_bar_set_fraction(nint progress, double fraction);
		[DllImport(Gtk)] private static extern void gtk_progress_bar_pulse(nint progress);
		[DllImport(Gtk)] private static extern nint gtk_button_new_with_label(string text);
		[DllImport(Gtk)] private static extern void gtk_button_set_label(nint button, string text);
		/// <summary>
		/// Callers pass the static OnContinue delegate, which stays reachable, so the native
		/// callback pointer is not collected.
		/// </summary>
		[DllImport(GObject)] private static extern ulong g_signal_connect_data(nint instance, string signal, ClickHandler callback, nint data, nint destroy, int flags);
		[DllImport(Gtk)] private static extern void gtk_widget_show_all(nint widget);
		[DllImport(Gtk)] private static extern void gtk_widget_show(nint widget);
		[DllImport(Gtk)] private static extern void gtk_widget_hide(nint widget);
		[DllImport(Gtk)] private static extern void gtk_widget_destroy(nint widget);
		[DllImport(Gtk)] private static extern bool gtk_events_pending();
		[DllImport(Gtk)] private static extern bool gtk_main_iteration_do(bool blocking);
		/// <summary>
		/// Sync guards state, eof and updater, which the stdin reader thread and the GTK loop both
		/// use. dismissed is only set by the click handler, which runs inside gtk_main_iteration_do
		/// on the loop's thread.
		/// </summary>
		private static readonly object Sync = new();
		private static string state = "checking";
		private static bool eof;
		private static Process? updater;
		private static bool dismissed;
		private static readonly ClickHandler OnContinue = (_, _) => dismissed = true;
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void ClickHandler(nint button, nint data);

		internal static int Run() {
			// Returning here prints no "ready" line, so Start treats the helper as failed.
			if (!gtk_init_check(0, 0)) return 1;
			var window = gtk_window_new(0);
			gtk_window_set_title(window, "Gladiator Update");
			gtk_window_set_default_size(window, 440, 170);
			gtk_window_set_position(window, 1); // center
			gtk_window_set_resizable(window, false);
			gtk_window_set_deletable(window, false);
			var box = gtk_box_new(1, 12); // vertical
			gtk_container_set_border_width(box, 24);
			gtk_container_add(window, box);
			var title = gtk_label_new("Gladiator");
			gtk_label_set_markup(title, "<span size=\"x-large\" weight=\"bold\">Gladiator</span>");
			gtk_label_set_xalign(title, 0);
			gtk_box_pack_start(box, title, false, false, 0);
			var label = gtk_label_new("Checking for updates…");
			gtk_label_set_xalign(label, 0);
			gtk_label_set_line_wrap(label, true);
			gtk_label_set_max_width_chars(label, 50);
			gtk_box_pack_start(box, label, false, false, 0);
			var progress = gtk_progress_bar_new();
			gtk_box_pack_start(box, progress, false, false, 0);
			var button = gtk_button_new_with_label("Continue to installed game");
			g_signal_connect_data(button, "clicked", OnContinue, 0, 0, 0);
			gtk_box_pack_start(box, button, false, false, 0);
			gtk_widget_show_all(window);
			// show_all also shows the button, so it is hidden again until an error state reveals
			// it.
			gtk_widget_hide(button);
			// Handshake line that Start waits for; the flush is needed because stdout is a pipe.
			Console.WriteLine("ready");
			Console.Out.Flush();
			var reader = new Thread(() => {
				string? line;
				while ((line = Console.ReadLine()) != null) {
					if (line.StartsWith("start ")) {
						Process? started = null;
						try {
							// line[6..] strips the six-character "start " prefix, leaving the JSON
							// written by StartUpdater.
							var request = JsonSerializer.Deserialize<UpdaterRequest>(line[6..])
								?? throw new InvalidOperationException("Missing updater request.");
							var psi = new ProcessStartInfo(request.Executable) {
								WorkingDirectory = request.WorkingDirectory,
								UseShellExecute = false,
								CreateNoWindow = true,
								RedirectStandardOutput = true
							};
							foreach (var argument in request.Arguments) psi.ArgumentList.Add(argument);
							started = Process.Start(psi) ?? throw new InvalidOperationException("Could not start updater.");
							// The updater's redirected output is read asynchronously and
							// discarded, so a full pipe cannot stall the updater.
							started.BeginOutputReadLine();
							lock (Sync) {
								updater = started;
								state = "install";
							}
							Console.WriteLine("started");
						} catch (Exception ex) {
							Console.Error.WriteLine("Could not start updater: " + ex.Message);
							// "failed" means Process.Start never produced a process; "uncertain"
							// means it did, but something after it threw.
							Console.WriteLine(started is null ? "failed" : "uncertain");
						}
						Console.Out.Flush();
					} else lock (Sync) state = line;
				}
				// End of stdin means the launcher closed the pipe or exited.
				lock (Sync) eof = true;
			}) { IsBackground = true };
			reader.Start();
			var displayed = "";
			var failureReported = false;
			// A polling loop replaces gtk_main. Each pass drains pending GTK events, snapshots the
			// shared fields, checks the exit conditions and redraws if the state changed.
			while (!dismissed) {
				while (gtk_events_pending()) gtk_main_iteration_do(false);
				string current;
				bool wasClosed;
				Process? currentUpdater;
				lock (Sync) {
					current = state;
					wasClosed = eof;
					currentUpdater = updater;
				}
				// Once an updater is running, end of stdin does not close the window. After an
				// install failure is shown, only the button closes it.
				if (current == "close" || (wasClosed && currentUpdater is null && !failureReported)) break;
				// Checked only once. Exit code 0 closes the window quietly; any other code shows
				// install_error with a Close button, and that state is stored so later lines from
				// the launcher are also seen.
				if (currentUpdater is { HasExited: true } && !failureReported) {
					failureReported = true;
					if (currentUpdater.ExitCode == 0) break;
					current = "install_error";
					lock (Sync) state = current;
				}
				if (current != displayed) {
					// "download " is nine characters long, so "download 42" parses to 42 and sets
					// the fraction to 0.42, while "download 150" is clamped to 100. Text that does
					// not parse falls through without changing the window.
					if (current.StartsWith("download ") && int.TryParse(current[9..], out var percent)) {
						percent = Math.Clamp(percent, 0, 100);
						gtk_label_set_text(label, "Downloading update… " + percent + "%");
						gtk_progress_bar_set_fraction(progress, percent / 100d);
					} else if (current == "install") gtk_label_set_text(label, "Installing update… Gladiator will start when ready.");
					else if (current == "error") {
						gtk_label_set_text(label, "The update could not be completed. You can start the installed version and try again later.");
						gtk_widget_hide(progress);
						gtk_widget_show(button);
					} else if (current == "install_error") {
						gtk_label_set_text(label, "The update could not be installed. If Gladiator does not start, open it again.");
						gtk_widget_hide(progress);
						gtk_button_set_label(button, "Close");
						gtk_widget_show(button);
					} else if (current == "waiting") gtk_label_set_text(label, "Waiting for an update to be published…");
					else if (current == "retry") gtk_label_set_text(label, "The update failed. Retrying…");
					else if (current == "checking") gtk_label_set_text(label, "Checking for updates…");
					// Unrecognised states are also recorded here, so they are not checked again on
					// every pass.
					displayed = current;
				}
				// These states have no known progress, so the bar pulses on each pass, about ten
				// times a second.
				if (current is "checking" or "waiting" or "retry" or "install") gtk_progress_bar_pulse(progress);
				Thread.Sleep(100);
			}
			gtk_widget_destroy(window);
			return 0;
		}
	}
}
