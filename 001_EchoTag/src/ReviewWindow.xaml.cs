using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using EchoTag.Services;

namespace EchoTag;

public partial class ReviewWindow : Window
{
    /// <summary>
    /// Edits stay in the window's own items until Continue, so Cancel leaves every plan item as it
    /// was.
    /// </summary>
    public ReviewWindow(IReadOnlyList<OrganizationPlanItem> items)
    {
        InitializeComponent();
        ThemeService.ApplyWindowTheme(this);
        Items = new ObservableCollection<ReviewItem>(items.Select(item => new ReviewItem(item)));
        SummaryText =
            $"{Items.Count:N0} file(s) could not be identified with confidence. " +
            "Correct their tags, then continue to copy them. Cancel copies none of them.";
        DataContext = this;
    }

    public ObservableCollection<ReviewItem> Items { get; }

    public string SummaryText { get; }

    /// <summary>
    /// Every number is checked before any item is written back, so a bad field leaves all items
    /// unchanged and the window open.
    /// </summary>
    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in Items)
        {
            var invalidField = item.FindInvalidNumber();
            if (invalidField is not null)
            {
                MessageBox.Show(this, $"{item.FileName}: {invalidField} must be a whole number.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        foreach (var item in Items)
        {
            item.Apply();
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

public sealed class ReviewItem
{
    private readonly OrganizationPlanItem _planItem;

    public ReviewItem(OrganizationPlanItem planItem)
    {
        _planItem = planItem;
        var metadata = planItem.Metadata;
        Path = planItem.File.Path;
        FileName = System.IO.Path.GetFileName(Path);
        Reason = planItem.Lookup?.Message ?? "";
        Title = metadata.Title;
        Artist = metadata.Artist;
        AlbumArtist = metadata.AlbumArtist;
        Album = metadata.Album;
        Track = metadata.Track.ToString(CultureInfo.InvariantCulture);
        Disc = metadata.Disc.ToString(CultureInfo.InvariantCulture);
        Year = metadata.Year.ToString(CultureInfo.InvariantCulture);
        HasArtwork = planItem.Artwork is not null;
        RemoveArtwork = planItem.RemoveArtwork;
    }

    public string Path { get; }
    public string FileName { get; }
    public string Reason { get; }
    public bool HasArtwork { get; }
    public string Title { get; set; }
    public string Artist { get; set; }
    public string AlbumArtist { get; set; }
    public string Album { get; set; }
    public string Track { get; set; }
    public string Disc { get; set; }
    public string Year { get; set; }
    public bool RemoveArtwork { get; set; }

    /// <summary>
    /// Names the first of Track, Disc and Year that is not a whole number; null when all are.
    /// </summary>
    public string? FindInvalidNumber()
    {
        if (!uint.TryParse(Track, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            return "Track";
        }

        if (!uint.TryParse(Disc, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            return "Disc";
        }

        return uint.TryParse(Year, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ? null : "Year";
    }

    /// <summary>
    /// The "Manual review" source is what marks the item for copying in FinalizeRunAsync.
    /// </summary>
    public void Apply()
    {
        _planItem.Metadata = _planItem.Metadata with
        {
            Title = Title.Trim(),
            Artist = Artist.Trim(),
            AlbumArtist = AlbumArtist.Trim(),
            Album = Album.Trim(),
            Track = uint.Parse(Track, NumberStyles.Integer, CultureInfo.InvariantCulture),
            Disc = uint.Parse(Disc, NumberStyles.Integer, CultureInfo.InvariantCulture),
            Year = uint.Parse(Year, NumberStyles.Integer, CultureInfo.InvariantCulture),
            Source = "Manual review",
        };
        _planItem.RemoveArtwork = RemoveArtwork;
    }
}
