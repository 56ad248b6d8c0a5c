/*
 * Holds the title, address, body text and word count of one tab's page, plus a flag and channel
 * name for YouTube pages.
 */
namespace GalteVio.Core
{
    /// <summary>Details about the page shown in a tab.</summary>
    public sealed class PageContext
    {
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
        public string BodyText { get; set; } = "";
        public bool IsYouTube { get; set; }
        public int WordCount { get; set; }
        public string YouTubeChannel { get; set; } = "";
    }
}
