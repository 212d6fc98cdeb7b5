/*
 * Wraps a Velopack locator and forwards every member to it, except that it serves as its own
 * process implementation. Any process Velopack asks to start, such as the updater, is first
 * offered to the Linux update window.
 */
using Velopack;
using Velopack.Locators;
using Velopack.Logging;

namespace Gladiator.Launcher;

internal sealed class UpdateProcessLocator(IVelopackLocator inner, LinuxUpdateWindow window)
	: IVelopackLocator, IProcessImpl {
	private readonly IVelopackLocator inner = inner;
	private readonly LinuxUpdateWindow window = window;

	public string AppId => inner.AppId;
	public string RootAppDir => inner.RootAppDir;
	public string PackagesDir => inner.PackagesDir;
	public string AppContentDir => inner.AppContentDir;
	public string AppTempDir => inner.AppTempDir;
	public string UpdateExePath => inner.UpdateExePath;
	public SemanticVersion CurrentlyInstalledVersion => inner.CurrentlyInstalledVersion;
	public string ThisExeRelativePath => inner.ThisExeRelativePath;
	public string Channel => inner.Channel;
	public string AppUserModelId => inner.AppUserModelId;
	public IVelopackLogger Log => inner.Log;
	public bool IsPortable => inner.IsPortable;
	/// <summary>
	/// Returns this wrapper instead of the inner locator's process implementation, so StartProcess
	/// calls are routed through the window.
	/// </summary>
	public IProcessImpl Process => this;

	public void AddLogger(IVelopackLogger logger) => inner.AddLogger(logger);

	public List<VelopackAsset> GetLocalPackages() => inner.GetLocalPackages();

	public VelopackAsset? GetLatestLocalFullPackage() => inner.GetLatestLocalFullPackage();

	public Guid? GetOrCreateStagedUserId() => inner.GetOrCreateStagedUserId();

	public string GetCurrentProcessPath() => inner.Process.GetCurrentProcessPath();

	public uint GetCurrentProcessId() => inner.Process.GetCurrentProcessId();

	public void Exit(int exitCode) => inner.Process.Exit(exitCode);

	/// <summary>
	/// When the helper launches the process, the inner implementation is skipped and showWindow is
	/// not used. With no helper, the inner implementation starts the process instead. Exceptions
	/// from StartUpdater propagate, so no second launch is attempted.
	/// </summary>
	public void StartProcess(string exePath, IEnumerable<string> args, string workDir, bool showWindow) {
		if (window.StartUpdater(exePath, args, workDir)) return;
		inner.Process.StartProcess(exePath, args, workDir, showWindow);
	}
}
