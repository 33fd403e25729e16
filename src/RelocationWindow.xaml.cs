/*
 * Measures an existing installation on a background task, asks InstallRelocationService for a
 * target folder and a copy plan, and lets the user copy the installation there. The copy runs on
 * the thread pool with a cancellation token, and progress is posted back to the UI thread through
 * the Dispatcher. After a successful copy, the window puts the new launcher executable into the
 * install root, records the game executable in the launcher settings, creates a desktop shortcut
 * and switches both buttons to their done-state actions. The _isCopying and _isDone flags decide
 * what each button click means. Outcome and RelocatedExePath expose the result once the window has
 * closed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace PrireNex;

public partial class RelocationWindow
{
    private readonly string _sourceDirectory;
    private readonly string _newLauncherSourcePath;
    private readonly string _oldLauncherPath;

    /// <summary>
    /// Stays null until OnLoaded has built the plan, and OnMoveClick ignores clicks until then.
    /// </summary>
    private RelocationPlan? _plan;
    private CancellationTokenSource? _copyCancellation;
    private bool _isCopying;
    private bool _isDone;
    /// <summary>
    /// Lets StartRelocatedLauncher run only once, because both the done-state button and OnClosed
    /// call it.
    /// </summary>
    private bool _launcherStarted;

    internal RelocationWindow(string sourceDirectory, string newLauncherSourcePath, string oldLauncherPath)
    {
        _sourceDirectory = sourceDirectory;
        _newLauncherSourcePath = newLauncherSourcePath;
        _oldLauncherPath = oldLauncherPath;

        InitializeComponent();
        SourceText.Text = sourceDirectory;
        TargetText.Text = "Calculating…";
        SizeText.Text = "Measuring the installation…";
        // Stays disabled until a plan exists, and stays disabled if OnLoaded fails.
        MoveButton.IsEnabled = false;

        Loaded += OnLoaded;
    }

    /// <summary>
    /// Defaults to Declined, so closing the window before any copy reports a decline.
    /// </summary>
    internal RelocationOutcome Outcome { get; private set; } = RelocationOutcome.Declined;
    internal string? RelocatedExePath { get; private set; }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Activate();
        // Switching Topmost on and then off brings the window to the front without leaving it
        // pinned above other windows.
        Topmost = true;
        Topmost = false;

        try
        {
            // Walking the whole directory tree can be slow, so it runs off the UI thread; the
            // rough size is only used to let SuggestTargetDirectory choose a root.
            var plan = await Task.Run(() =>
            {
                var roughSize = MeasureRoughly(_sourceDirectory);
                var proposedRoot = InstallRelocationService.SuggestTargetDirectory(roughSize);
                return InstallRelocationService.BuildPlan(_sourceDirectory, proposedRoot, _oldLauncherPath);
            });

            _plan = plan;
            TargetText.Text = plan.InstallRootDirectory;
            SizeText.Text = $"{InstallRelocationService.DescribeBytes(plan.TotalBytes)} in {plan.Files.Count:N0} files";
            MoveButton.IsEnabled = true;
            WarnIfShortOnSpace(plan);
        }
        catch (Exception exception)
        {
            // The move button stays disabled here, so no move can start without a plan.
            SizeText.Text = "Could not read the current installation.";
            StatusText.Text = exception.Message;
        }
    }

    private void OnChromeDrag(object sender, MouseButtonEventArgs e)
    {
        // Dragging is blocked during a copy; DragMove throws InvalidOperationException when the
        // left button is no longer pressed, and that exception is swallowed.
        if (e.ChangedButton == MouseButton.Left && !_isCopying)
        {
            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private void EnterDoneState(RelocationPlan plan)
    {
        _isCopying = false;
        _isDone = true;

        TitleText.Text = "INSTALLATION MOVED";
        BodyText.Text =
            "BrivoLor now runs from the new folder and the desktop shortcut points to it. "
            + "The old copy was left untouched, so it is still taking up "
            + InstallRelocationService.DescribeBytes(plan.TotalBytes)
            + " and can be deleted whenever you like. Windows may ask for administrator rights to remove it.";
        StatusText.Text = string.Empty;
        CopyProgress.Visibility = Visibility.Collapsed;

        MoveButton.Content = "START LAUNCHER";
        MoveButton.IsEnabled = true;
        DeclineButton.Content = "OPEN OLD FOLDER";
        DeclineButton.IsEnabled = true;
    }

    private async void OnMoveClick(object sender, RoutedEventArgs e)
    {
        // In the done state this button means "start launcher"; the Close that follows reaches
        // OnClosed, where _launcherStarted stops a second start.
        if (_isDone)
        {
            StartRelocatedLauncher();
            Close();
            return;
        }

        if (_plan is null)
        {
            return;
        }

        // While copying, this button is labelled CANCEL, and the cancellation appears in the await
        // below as an OperationCanceledException.
        if (_isCopying)
        {
            _copyCancellation?.Cancel();
            StatusText.Text = "Cancelling…";
            return;
        }

        var plan = _plan;
        // Free space is checked again because it may have changed since OnLoaded.
        if (!InstallRelocationService.HasRoomFor(plan.InstallRootDirectory, plan.TotalBytes))
        {
            StatusText.Text = "Not enough free space on the destination drive. Free some space and start the launcher again.";
            return;
        }

        EnterCopyingState();
        _copyCancellation = new CancellationTokenSource();
        var token = _copyCancellation.Token;

        try
        {
            // The same token goes to Copy and to Task.Run, so a cancellation either before or
            // during the copy ends in the OperationCanceledException handler.
            await Task.Run(() =>
            {
                InstallRelocationService.Copy(
                    plan,
                    (copied, relativePath) => ReportProgress(plan.TotalBytes, copied, relativePath),
                    token);

                // Creates the root even if the plan copied nothing into it, so that File.Copy has
                // a folder to write into.
                Directory.CreateDirectory(plan.InstallRootDirectory);
                var destinationLauncher = Path.Combine(plan.InstallRootDirectory, SelfRenameService.TargetExecutableName);
                File.Copy(_newLauncherSourcePath, destinationLauncher, overwrite: true);
                RelocatedExePath = destinationLauncher;

                var gameExecutable = ResolveRelocatedGameExecutable(plan);
                LauncherSettingsFile.TryWriteClientLocation(
                    plan.TargetDirectory,
                    gameExecutable,
                    "relocated-install");
            }, token);

            // Runs on the UI thread again after the await; RelocatedExePath was set inside the
            // task.
            DesktopShortcutManager.EnsureShortcutFor(RelocatedExePath!);
            Outcome = RelocationOutcome.Relocated;
            EnterDoneState(plan);
        }
        catch (OperationCanceledException)
        {
            // After a cancel, the partial copy is removed and the window closes as Declined, so
            // OnClosed starts no launcher.
            InstallRelocationService.TryCleanUpPartialCopy(plan.InstallRootDirectory);
            Outcome = RelocationOutcome.Declined;
            Close();
        }
        catch (Exception exception)
        {
            // After a failure, the window stays open and LeaveCopyingState restores the move
            // button so the user can try again.
            InstallRelocationService.TryCleanUpPartialCopy(plan.InstallRootDirectory);
            Outcome = RelocationOutcome.Failed;
            StatusText.Text = "Move failed: " + exception.Message;
            LeaveCopyingState();
        }
        finally
        {
            // Runs on every path, so a later move always creates a fresh token source.
            _copyCancellation?.Dispose();
            _copyCancellation = null;
        }
    }

    private void OnDeclineClick(object sender, RoutedEventArgs e)
    {
        if (_isDone)
        {
            OpenOldFolder();
            return;
        }

        if (_isCopying)
        {
            _copyCancellation?.Cancel();
            return;
        }

        Outcome = RelocationOutcome.Declined;
        Close();
    }

    private void EnterCopyingState()
    {
        _isCopying = true;
        MoveButton.Content = "CANCEL";
        DeclineButton.IsEnabled = false;
        CopyProgress.Visibility = Visibility.Visible;
        CopyProgress.Value = 0;
        StatusText.Text = "Preparing…";
    }

    private void LeaveCopyingState()
    {
        _isCopying = false;
        MoveButton.Content = "MOVE INSTALLATION";
        DeclineButton.IsEnabled = true;
        CopyProgress.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Called from the copy thread; BeginInvoke posts the update without blocking the copy.
    /// </summary>
    private void ReportProgress(long totalBytes, long copiedBytes, string relativePath)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Scales the progress to 0–1000 and clamps it at 1000; for example, 250 of 1000 MB
            // gives 250, and a zero total gives 0 instead of dividing by zero.
            CopyProgress.Value = totalBytes <= 0 ? 0 : Math.Min(1000, copiedBytes * 1000.0 / totalBytes);
            StatusText.Text = $"{InstallRelocationService.DescribeBytes(copiedBytes)} of " +
                              $"{InstallRelocationService.DescribeBytes(totalBytes)}  ·  {relativePath}";
        });
    }

    private string? ResolveRelocatedGameExecutable(RelocationPlan plan)
    {
        try
        {
            // Prefers the executable already stored in the settings, but only if it lies inside
            // the source directory.
            var existing = LauncherSettingsFile.Read().ExecutablePath;
            if (!string.IsNullOrWhiteSpace(existing))
            {
                // The trailing separator stops a path such as C:\Game from matching files under
                // C:\GameData.
                var normalizedSource = Path.GetFullPath(plan.SourceDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var normalizedGame = Path.GetFullPath(existing);
                if (normalizedGame.StartsWith(normalizedSource, StringComparison.OrdinalIgnoreCase))
                {
                    // Keeps the path relative to the source: C:\Game\system\x.exe with source
                    // C:\Game becomes Target\system\x.exe.
                    var relocated = Path.Combine(plan.TargetDirectory, normalizedGame[normalizedSource.Length..]);
                    if (File.Exists(relocated))
                    {
                        return relocated;
                    }
                }
            }

            // Falls back to the conventional location, and returns null if neither candidate
            // exists.
            var convention = Path.Combine(plan.TargetDirectory, "system", "l2.exe");
            return File.Exists(convention) ? convention : null;
        }
        catch
        {
            // Any error while reading the settings or resolving the paths gives null, so the
            // relocation itself does not fail.
            return null;
        }
    }

    private void WarnIfShortOnSpace(RelocationPlan plan)
    {
        // Uses the same check as OnMoveClick but only warns and disables the button, without
        // starting anything.
        if (!InstallRelocationService.HasRoomFor(plan.InstallRootDirectory, plan.TotalBytes))
        {
            StatusText.Text = "Not enough free space on any drive for a second copy - " +
                              "free some space and start the launcher again.";
            MoveButton.IsEnabled = false;
        }
    }

    private void OpenOldFolder()
    {
        try
        {
            // UseShellExecute opens the folder in the shell; Dispose only releases the process
            // handle.
            Process.Start(new ProcessStartInfo { FileName = _sourceDirectory, UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception)
        {
            StatusText.Text = "Could not open the folder: " + exception.Message;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Starts the relocated launcher on every close that follows a successful move, not only
        // when the done-state button is clicked.
        if (Outcome == RelocationOutcome.Relocated)
        {
            StartRelocatedLauncher();
        }

        base.OnClosed(e);
    }

    private void StartRelocatedLauncher()
    {
        if (string.IsNullOrWhiteSpace(RelocatedExePath) || _launcherStarted)
        {
            return;
        }

        _launcherStarted = true;

        try
        {
            // Starts the executable directly, with its own folder as the working directory.
            Process.Start(new ProcessStartInfo
            {
                FileName = RelocatedExePath,
                WorkingDirectory = Path.GetDirectoryName(RelocatedExePath) ?? string.Empty,
                UseShellExecute = false
            })?.Dispose();
        }
        catch (Exception exception)
        {
            // The copy itself succeeded, so the outcome stays Relocated even though the start
            // failed.
            Outcome = RelocationOutcome.Relocated;
            StatusText.Text = "Moved, but could not start automatically: " + exception.Message;
        }
    }

    /// <summary>
    /// Sums the file lengths as an estimate: files that cannot be read are skipped, and a failed
    /// enumeration returns 0.
    /// </summary>
    private static long MeasureRoughly(string directory)
    {
        try
        {
            long total = 0;
            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                try
                {
                    total += new FileInfo(file).Length;
                }
                catch
                {
                }
            }

            return total;
        }
        catch
        {
            return 0;
        }
    }
}
