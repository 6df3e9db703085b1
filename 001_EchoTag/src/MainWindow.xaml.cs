/*
 * Runs the main window's one organize workflow. The user picks source and output folders, and one
 * click validates them, scans the library on a worker thread, shows counts, size and free-space
 * estimates, and asks for confirmation. When online lookups are on, the run first needs a one-time
 * privacy notice and a per-file privacy review. The organizer then identifies and exports
 * confident files while a Progress callback updates the bar, status and log. Unresolved files go
 * to a review window, and the run is finalized whether that review completes or is cancelled. A
 * single settings instance is shared, and each toggle saves it at once; picking a new folder or
 * changing offline mode discards the last scan.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using EchoTag.Services;
using Microsoft.Win32;

namespace EchoTag;

public partial class MainWindow : Window
{
    private const string AppDisplayName = "EchoTag by MelbeRel";
    /// <summary>
    /// Loaded once in the constructor and changed in place; each change this class makes is written
    /// back immediately with AppSettingsService.Save so later launches see it.
    /// </summary>
    private readonly EchoTagSettings _settings;
    private readonly AudioLibraryOrganizer _organizer = new();
    /// <summary>
    /// Holds the most recent scan result; it is set to null when a folder is picked or offline mode
    /// changes, because the counts and estimates belong to the old inputs.
    /// </summary>
    private LibraryScan? _lastScan;
    /// <summary>
    /// Set while the window itself assigns the toggle's state, so the Changed handler does not
    /// treat that assignment as a user choice and save it.
    /// </summary>
    private bool _isApplyingThemePreference;
    private bool _isApplyingSettingsPreference;

    public MainWindow()
    {
        InitializeComponent();
        ThemeService.ApplyWindowTheme(this);
        // This is a separate load from the one App.OnStartup made; the theme is already applied by
        // then, so ConfigureThemeToggle only mirrors ThemeService's current state onto the toggle.
        _settings = AppSettingsService.Load();
        ConfigureThemeToggle();
        ApplySettings(_settings);
    }

    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        var selected = ChooseFolder("Choose the folder containing your audio files");
        if (selected is null)
        {
            return;
        }

        SourceFolderTextBox.Text = selected;
        // The displayed estimate describes the previous source folder, so it is reset instead of
        // being left on screen.
        ClearScan();
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var selected = ChooseFolder("Choose where EchoTag should create the organized copy");
        if (selected is null)
        {
            return;
        }

        OutputFolderTextBox.Text = selected;
        ClearScan();
    }

    /// <summary>
    /// The whole pipeline lives in this one async handler; every early return still passes through
    /// the finally block, which re-enables the inputs.
    /// </summary>
    private async void OrganizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetOptions(out var options))
        {
            return;
        }

        SetBusy(true, "Scanning audio files...");
        ClearEstimate();
        LogTextBox.Text = "";

        try
        {
            // Scanning runs on the thread pool to keep the window responsive; after the await,
            // execution is back on the UI thread, so the controls can be updated directly.
            _lastScan = await Task.Run(() => _organizer.Scan(options));
            RenderEstimate(_lastScan);
            AppendLog(_lastScan.BuildSummary());

            // With nothing to process, the run stops here and no confirmation, notice or review is
            // shown.
            if (_lastScan.AudioFiles.Count == 0)
            {
                StatusTextBlock.Text = "No supported audio files were found.";
                return;
            }

            // A lack of free space only changes the icon to a warning; the user can still choose
            // Yes and continue.
            var confirm = MessageBox.Show(
                BuildConfirmationMessage(_lastScan),
                $"Confirm {AppDisplayName} processing",
                MessageBoxButton.YesNo,
                _lastScan.HasEnoughSpace ? MessageBoxImage.Question : MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
            {
                StatusTextBlock.Text = "Processing cancelled before any files were written.";
                return;
            }

            // The notice comes after confirmation and is skipped entirely once accepted, so it
            // interrupts a run at most once across launches.
            if (options.OnlineLookupsEnabled && !EnsureOnlinePrivacyNoticeAccepted())
            {
                StatusTextBlock.Text = "Processing cancelled before online lookup.";
                return;
            }

            // An empty set means no file is held back from online lookup; the comparison ignores
            // case to match Windows path handling.
            var privateLookupPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The privacy review is skipped in offline mode because no file is looked up online,
            // and it is also skipped when the scan flagged no candidates.
            if (options.OnlineLookupsEnabled && _lastScan.PrivacyCandidates.Count > 0)
            {
                StatusTextBlock.Text = "Reviewing possible personal recordings...";
                var privacyWindow = new PrivacyReviewWindow(_lastScan.PrivacyCandidates)
                {
                    Owner = this
                };

                if (privacyWindow.ShowDialog() != true)
                {
                    StatusTextBlock.Text = "Processing cancelled during privacy review.";
                    return;
                }

                privateLookupPaths = privacyWindow.PrivateLookupPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // For example, 5 candidates with 2 left unchecked log "3 candidate file(s) allowed
                // online lookup; 2 kept private."
                AppendLog($"Privacy review: {_lastScan.PrivacyCandidates.Count - privateLookupPaths.Count:N0} candidate file(s) allowed online lookup; {privateLookupPaths.Count:N0} kept private.");
            }

            SetBusy(true, "Identifying and exporting confident files...");
            // Math.Max keeps the maximum at least 1, so an empty list never gives the bar a zero
            // range.
            ProgressBar.Maximum = Math.Max(1, _lastScan.AudioFiles.Count);
            ProgressBar.Value = 0;

            // Progress<T> captures the UI thread's synchronization context when it is constructed
            // here, so this callback runs on the UI thread even when the organizer reports from
            // background work.
            var progress = new Progress<OrganizationProgress>(update =>
            {
                ProgressBar.Maximum = Math.Max(1, update.TotalFiles);
                // The value is clamped to the maximum so an overshooting count cannot push the bar
                // past its range.
                ProgressBar.Value = Math.Min(update.CompletedFiles, ProgressBar.Maximum);
                StatusTextBlock.Text =
                    $"Processed {update.CompletedFiles:N0} of {update.TotalFiles:N0}; " +
                    $"exported {update.ExportedFiles:N0}; review queue {update.ReviewFiles:N0}.";

                if (!string.IsNullOrWhiteSpace(update.Message))
                {
                    AppendLog(update.Message);
                }
            });

            // This first phase exports the confident files straight away, so they are already in
            // the output folder before any manual review begins.
            var run = await _organizer.IdentifyAndExportConfidentAsync(_lastScan, progress, privateLookupPaths);
            AppendLog(run.BuildSummary());

            var reviewItems = run.ReviewItems;
            if (reviewItems.Count > 0)
            {
                StatusTextBlock.Text =
                    $"Review {reviewItems.Count:N0} unresolved file(s). " +
                    $"{run.CopiedFiles:N0} confident file(s) have already been exported.";

                var reviewWindow = new ReviewWindow(reviewItems)
                {
                    Owner = this
                };

                // If review is cancelled or closed, the run is still finalized without copying
                // reviewed matches; files exported in the first phase stay where they are.
                if (reviewWindow.ShowDialog() != true)
                {
                    SetBusy(true, "Finalizing exported files...");
                    var partialCancelledCopy = await _organizer.FinalizeRunAsync(run, copyMatchedFiles: false, progress);
                    AppendLog(partialCancelledCopy.BuildSummary());
                    StatusTextBlock.Text = $"Manual review cancelled. {partialCancelledCopy.CopiedFiles:N0} confident file(s) were already exported.";
                    return;
                }

                AppendLog($"Manual review completed for {reviewItems.Count:N0} file(s).");
            }

            SetBusy(true, reviewItems.Count > 0 ? "Exporting reviewed files..." : "Finalizing run report...");
            // This is only an initial range; the first progress update replaces it with that
            // update's own TotalFiles.
            ProgressBar.Maximum = Math.Max(1, reviewItems.Count);
            ProgressBar.Value = 0;

            // Finalizing runs even when nothing needed review, because it also produces the run
            // report that is shown below.
            var copyResult = await _organizer.FinalizeRunAsync(run, copyMatchedFiles: true, progress);
            AppendLog(copyResult.BuildSummary());

            StatusTextBlock.Text = $"Done. Copied {copyResult.CopiedFiles:N0} file(s) to the output folder.";
            MessageBox.Show(
                copyResult.BuildSummary(),
                $"{AppDisplayName} complete",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Only the exception's message reaches the user, both in the status line and in a
            // dialog.
            ShowError(ex.Message);
        }
        finally
        {
            // Passing a null status leaves the last message visible, so the result or error text
            // is not overwritten.
            SetBusy(false, null);
        }
    }

    /// <summary>
    /// Returns true without asking once an acceptance time is stored. On OK it stores the current
    /// UTC time and saves the settings; on Cancel nothing is saved, so the notice appears again
    /// next time.
    /// </summary>
    private bool EnsureOnlinePrivacyNoticeAccepted()
    {
        if (_settings.PrivacyNoticeAcceptedAt is not null)
        {
            return true;
        }

        var result = MessageBox.Show(
            "Online lookup is enabled.\n\n" +
            "EchoTag calculates fingerprints locally, then sends the fingerprint and track duration to the EchoTag proxy on lanlevia.com. That proxy forwards the lookup to AcoustID using EchoTag's server-side app key. MusicBrainz and Cover Art Archive requests may include metadata search text or public MusicBrainz IDs.\n\n" +
            "Audio files are not uploaded. To keep everything local, turn on Offline/private mode before starting.",
            $"{AppDisplayName} privacy notice",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information);

        if (result != MessageBoxResult.OK)
        {
            return false;
        }

        _settings.PrivacyNoticeAcceptedAt = DateTimeOffset.UtcNow;
        AppSettingsService.Save(_settings);
        return true;
    }

    private string? ChooseFolder(string description)
    {
        // Disposed by the using declaration; the method returns null when the user cancels, and
        // the Browse handlers then leave the current folder unchanged.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = description,
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
    }

    private bool TryGetOptions(out OrganizerOptions options)
    {
        // An out parameter must be assigned on every path, including the failure return below;
        // callers ignore options when false is returned.
        options = new OrganizerOptions("", "", null, null, _settings.MinimumConfidence, true, false);

        if (!TryGetFolders(out var sourceFolder, out var outputFolder))
        {
            return false;
        }

        // Re-reads the checkbox and saves it before the run, so the stored setting matches the
        // mode this run actually uses.
        _settings.OnlineLookupsEnabled = !(OfflineModeCheckBox.IsChecked ?? false);
        AppSettingsService.Save(_settings);

        options = new OrganizerOptions(
            sourceFolder,
            outputFolder,
            _settings.AcoustIdProxyUrl,
            _settings.FpcalcPath,
            _settings.MinimumConfidence,
            _settings.OnlineLookupsEnabled,
            _settings.ReportsUseFullPaths);
        return true;
    }

    /// <summary>
    /// Checks the overlap before creating the output folder, so a rejected folder is never left
    /// inside the source, and an output folder that cannot be created is a preparation error.
    /// </summary>
    private bool TryGetFolders(out string sourceFolder, out string outputFolder)
    {
        sourceFolder = SourceFolderTextBox.Text.Trim();
        outputFolder = OutputFolderTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(sourceFolder) || !Directory.Exists(sourceFolder))
        {
            ShowError("Choose an existing source folder.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            ShowError("Choose an output folder.");
            return false;
        }

        try
        {
            if (AudioLibraryOrganizer.IsSameOrChildPath(sourceFolder, outputFolder))
            {
                ShowError($"Choose an output folder outside the source folder. This prevents {AppDisplayName} from scanning its own output.");
                return false;
            }

            // CreateDirectory does nothing if the folder already exists, so choosing an existing
            // output folder passes this step.
            Directory.CreateDirectory(outputFolder);
        }
        catch (Exception ex)
        {
            ShowError($"The output folder could not be prepared: {ex.Message}");
            return false;
        }

        return true;
    }

    private void RenderEstimate(LibraryScan scan)
    {
        TotalCountTextBlock.Text = scan.TotalFiles.ToString("N0");
        FileCountTextBlock.Text = scan.AudioFiles.Count.ToString("N0");
        IgnoredCountTextBlock.Text = scan.IgnoredFiles.ToString("N0");
        SizeTextBlock.Text = AudioLibraryOrganizer.FormatBytes(scan.TotalBytes);
        TimeTextBlock.Text = scan.EstimatedTimeLabel;
        // AvailableBytes is null when free space could not be determined, and that is shown as
        // "Unknown" rather than zero.
        FreeSpaceTextBlock.Text = scan.AvailableBytes is null
            ? "Unknown"
            : $"{AudioLibraryOrganizer.FormatBytes(scan.AvailableBytes.Value)} available";

        // This is only a status message; the run is not blocked here.
        if (!scan.HasEnoughSpace)
        {
            StatusTextBlock.Text = "The output drive does not appear to have enough free space.";
        }
    }

    private void ClearScan()
    {
        _lastScan = null;
        ClearEstimate();
        StatusTextBlock.Text = "Start when ready.";
    }

    /// <summary>
    /// Resets the displayed figures only; unlike ClearScan it keeps _lastScan and the status text.
    /// The bar's maximum goes back to 1 so it never has a zero range.
    /// </summary>
    private void ClearEstimate()
    {
        TotalCountTextBlock.Text = "-";
        FileCountTextBlock.Text = "-";
        IgnoredCountTextBlock.Text = "-";
        SizeTextBlock.Text = "-";
        TimeTextBlock.Text = "-";
        FreeSpaceTextBlock.Text = "-";
        ProgressBar.Value = 0;
        ProgressBar.Maximum = 1;
    }

    /// <summary>
    /// With isBusy false and no status given, the controls are re-enabled and the status text is
    /// left unchanged.
    /// </summary>
    private void SetBusy(bool isBusy, string? status = null)
    {
        OrganizeButton.IsEnabled = !isBusy;
        SourceBrowseButton.IsEnabled = !isBusy;
        OutputBrowseButton.IsEnabled = !isBusy;
        SourceFolderTextBox.IsEnabled = !isBusy;
        OutputFolderTextBox.IsEnabled = !isBusy;
        OfflineModeCheckBox.IsEnabled = !isBusy;

        if (!string.IsNullOrWhiteSpace(status))
        {
            StatusTextBlock.Text = status;
        }
    }

    private void AppendLog(string message)
    {
        // A newline goes only between entries, so the log never starts with a blank line.
        if (LogTextBox.Text.Length > 0)
        {
            LogTextBox.AppendText(Environment.NewLine);
        }

        LogTextBox.AppendText(message);
        LogTextBox.ScrollToEnd();
    }

    private void ShowError(string message)
    {
        StatusTextBlock.Text = message;
        MessageBox.Show(message, AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ApplySettings(EchoTagSettings settings)
    {
        // The flag is set around the programmatic assignment so OfflineModeCheckBox_Changed
        // returns early instead of saving and clearing the estimate.
        _isApplyingSettingsPreference = true;
        OfflineModeCheckBox.IsChecked = !settings.OnlineLookupsEnabled;
        _isApplyingSettingsPreference = false;
        StatusTextBlock.Text = BuildSettingsStatus(settings);
    }

    private void OfflineModeCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isApplyingSettingsPreference)
        {
            return;
        }

        // The mode changes what a scan reports (its mode label and privacy candidates), so the new
        // choice is saved and the old scan is discarded.
        _settings.OnlineLookupsEnabled = !(OfflineModeCheckBox.IsChecked ?? false);
        AppSettingsService.Save(_settings);
        _lastScan = null;
        ClearEstimate();
        StatusTextBlock.Text = BuildSettingsStatus(_settings);
    }

    private static string BuildSettingsStatus(EchoTagSettings settings)
    {
        if (!settings.OnlineLookupsEnabled)
        {
            return "Offline/private mode is on. EchoTag will skip AcoustID, MusicBrainz, and automatic artwork lookups.";
        }

        // Fingerprinting needs a configured fpcalc path that points to an existing file; without
        // one, the third message explains that only text lookup will work.
        if (!string.IsNullOrWhiteSpace(settings.FpcalcPath) && File.Exists(settings.FpcalcPath))
        {
            return "Online lookup uses the EchoTag proxy on lanlevia.com. Choose source and output folders to begin.";
        }

        return "Online lookup is on. Text lookup will work, but fingerprinting needs bundled fpcalc.exe.";
    }

    private void ConfigureThemeToggle()
    {
        _isApplyingThemePreference = true;
        ThemeToggleButton.IsChecked = ThemeService.IsDarkTheme;
        UpdateThemeToggleContent();
        _isApplyingThemePreference = false;
    }

    private void ThemeToggleButton_Changed(object sender, RoutedEventArgs e)
    {
        // The label is updated before the guard, so it also follows the state set by
        // ConfigureThemeToggle at startup.
        UpdateThemeToggleContent();

        if (_isApplyingThemePreference)
        {
            return;
        }

        var useDarkTheme = ThemeToggleButton.IsChecked == true;
        // The theme is applied to the whole application first, then this window's chrome is
        // refreshed, and only then is the choice saved.
        ThemeService.ApplyApplicationTheme(useDarkTheme);
        ThemeService.ApplyWindowChrome(this);
        _settings.UseDarkTheme = useDarkTheme;
        AppSettingsService.Save(_settings);
    }

    private void UpdateThemeToggleContent()
    {
        ThemeToggleButton.Content = ThemeToggleButton.IsChecked == true ? "Dark theme" : "Light theme";
    }

    private void CreditLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute must be true for a URL to open in the default browser; on .NET Core it
        // defaults to false.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true
        });
        e.Handled = true;
    }

    private static string BuildConfirmationMessage(LibraryScan scan)
    {
        var availableSpace = scan.AvailableBytes is null
            ? "Unknown"
            : AudioLibraryOrganizer.FormatBytes(scan.AvailableBytes.Value);
        var remainingSpace = scan.AvailableBytes is null
            ? "Unknown"
            : FormatRemainingSpace(scan.AvailableBytes.Value, scan.TotalBytes);
        var spaceWarning = scan.HasEnoughSpace
            ? ""
            : "\nWarning: the output drive appears to have less free space than the copied files require.\n";

        var ignored = scan.IgnoredFileGroups.Count == 0
            ? "None"
            : string.Join(", ", scan.IgnoredFileGroups.Select(group => $"{group.Extension} ({group.Count:N0})"));

        // The note appears only when this scan was made with online lookups on and it flagged
        // candidates, which matches when the review window will be shown.
        var privacyNote = scan.Options.OnlineLookupsEnabled && scan.PrivacyCandidates.Count > 0
            ? $"\nPossible personal recordings: {scan.PrivacyCandidates.Count:N0} file(s) will be reviewed before online lookup.\n"
            : "";

        return
            $"{AppDisplayName} scanned {scan.TotalFiles:N0} total file(s).\n" +
            $"Supported audio files to process: {scan.AudioFiles.Count:N0}\n" +
            $"Ignored unsupported/non-audio files: {scan.IgnoredFiles:N0}\n\n" +
            $"Ignored file types: {ignored}\n" +
            $"Mode: {scan.Identification.ModeLabel}\n" +
            $"Required output space: {AudioLibraryOrganizer.FormatBytes(scan.TotalBytes)}\n" +
            $"Output drive free now: {availableSpace}\n" +
            $"Estimated free space after copy: {remainingSpace}\n" +
            $"Estimated process time: {scan.EstimatedTimeLabel}\n" +
            privacyNote + spaceWarning +
            "\nSource files will not be modified. Continue?";
    }

    /// <summary>
    /// For example, 10 GB available and 12 GB required gives -2 GB, which is shown as "short by"
    /// followed by the formatted 2 GB.
    /// </summary>
    private static string FormatRemainingSpace(long availableBytes, long requiredBytes)
    {
        var remaining = availableBytes - requiredBytes;
        if (remaining >= 0)
        {
            return AudioLibraryOrganizer.FormatBytes(remaining);
        }

        return "short by " + AudioLibraryOrganizer.FormatBytes(Math.Abs(remaining));
    }
}
