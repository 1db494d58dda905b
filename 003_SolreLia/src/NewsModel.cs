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

public class NewsTabData
{
    /// <summary>
    /// Observable so a bound list refreshes as items are added.
    /// </summary>
    public ObservableCollection<NewsItemModel> NewsList { get; set; } = new ObservableCollection<NewsItemModel>();
    public List<NewsItemModel> CarouselList { get; set; } = new List<NewsItemModel>();
    public string MoreUrl { get; set; } = string.Empty;
}
