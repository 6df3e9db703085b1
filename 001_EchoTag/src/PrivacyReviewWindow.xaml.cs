/*
 * Shows the files a scan flagged as possible personal recordings and lets the user decide, file by
 * file, whether each may be looked up online. Each candidate is wrapped in a PrivacyReviewItem
 * that starts unchecked, so a file stays private unless the user opts it in. The window is its own
 * data context and refreshes its online/private tally whenever any item's checkbox changes. After
 * the dialog returns true, the caller reads PrivateLookupPaths to get the files to keep private.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using EchoTag.Services;

namespace EchoTag;

public partial class PrivacyReviewWindow : Window, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public PrivacyReviewWindow(IReadOnlyList<PrivacyCandidate> candidates)
    {
        InitializeComponent();
        ThemeService.ApplyWindowTheme(this);
        Items = new ObservableCollection<PrivacyReviewItem>(candidates.Select(candidate => new PrivacyReviewItem(candidate)));
        SummaryText =
            $"{Items.Count:N0} audio file(s) look like they may be personal recordings. " +
            "Files left unchecked will skip AcoustID/MusicBrainz and go straight to manual review.";
        foreach (var item in Items)
        {
            // Each checkbox change raises ChoiceSummary again, so the bound tally stays current
            // without a separate refresh.
            item.PropertyChanged += (_, _) => OnPropertyChanged(nameof(ChoiceSummary));
        }
        DataContext = this;
    }

    public ObservableCollection<PrivacyReviewItem> Items { get; }

    public string SummaryText { get; }

    public string ChoiceSummary
    {
        get
        {
            var online = Items.Count(item => item.AllowOnlineLookup);
            var localOnly = Items.Count - online;
            return $"{online:N0} online, {localOnly:N0} private";
        }
    }

    /// <summary>
    /// Recomputed on every read from the items' current state, with paths compared
    /// case-insensitively.
    /// </summary>
    public IReadOnlySet<string> PrivateLookupPaths
        => Items
            .Where(item => !item.AllowOnlineLookup)
            .Select(item => item.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private void SelectAllOnline_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in Items)
        {
            item.AllowOnlineLookup = true;
        }

        OnPropertyChanged(nameof(ChoiceSummary));
    }

    private void KeepAllPrivate_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in Items)
        {
            item.AllowOnlineLookup = false;
        }

        OnPropertyChanged(nameof(ChoiceSummary));
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window and makes ShowDialog return this value to the
        // caller.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public sealed class PrivacyReviewItem : INotifyPropertyChanged
{
    private bool _allowOnlineLookup;

    public PrivacyReviewItem(PrivacyCandidate candidate)
    {
        Path = candidate.Path;
        FileName = candidate.FileName;
        Extension = candidate.Extension;
        DurationLabel = FormatDuration(candidate.Duration);
        ReasonsLabel = string.Join("; ", candidate.Reasons);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string Path { get; }
    public string FileName { get; }
    public string Extension { get; }
    public string DurationLabel { get; }
    public string ReasonsLabel { get; }
    public bool AllowOnlineLookup
    {
        get => _allowOnlineLookup;
        set
        {
            // Raises PropertyChanged only on a real change, so setting an item to its current
            // value does not trigger a tally refresh.
            if (_allowOnlineLookup == value)
            {
                return;
            }

            _allowOnlineLookup = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllowOnlineLookup)));
        }
    }

    private static string FormatDuration(TimeSpan? duration)
    {
        if (!duration.HasValue)
        {
            return "Unknown";
        }

        // Hours appear only for one hour or more: 1 h 5 min 3 s gives "1:05:03", while 3 min 7 s
        // gives "3:07".
        return duration.Value.TotalHours >= 1
            ? duration.Value.ToString(@"h\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
            : duration.Value.ToString(@"m\:ss", System.Globalization.CultureInfo.InvariantCulture);
    }
}
