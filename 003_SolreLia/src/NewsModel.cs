using System.Collections.Generic;
using System.Collections.ObjectModel;

/// <summary>
/// Root of the deserialized news payload; Data starts empty so a missing field yields no items
/// instead of null.
/// </summary>
public class NewsRootModel
{
    public List<NewsItemModel> Data { get; set; } = new List<NewsItemModel>();
}

/// <summary>
/// One news entry as the news list and carousel show it; Type is the tab key it was parsed into.
/// </summary>
public class NewsItemModel
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string PublishDate { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public string LinkUrl { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}

public class NewsTabData
{
    /// <summary>
    /// Observable so a bound list refreshes as items are added.
    /// </summary>
    public ObservableCollection<NewsItemModel> NewsList { get; set; } = new ObservableCollection<NewsItemModel>();
    public List<NewsItemModel> CarouselList { get; set; } = new List<NewsItemModel>();
    public string MoreUrl { get; set; } = string.Empty;
}
