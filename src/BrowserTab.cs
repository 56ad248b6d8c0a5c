/*
 * Holds one tab's state: a random 8-character Id, title, address, last-active time, sleeping,
 * loading and translation flags, and its WebView2 control.
 */
using System;
using GalteVio.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GalteVio
{
    /// <summary>
    /// Per-tab WebView2 instance.
    /// </summary>
    internal sealed class BrowserTab
    {
        /// <summary>
        /// Eight hex characters cut from a new GUID, so two tabs can share an Id only by rare
        /// chance.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N").Substring(0, 8);
        public string Title { get; set; } = "New Tab";
        public string Url { get; set; } = NewTabPage.Url;
        public DateTime LastActiveUtc { get; set; } = DateTime.UtcNow;

        public bool IsSleeping { get; set; }
        public bool IsLoading { get; set; }
        public bool IsTranslated { get; set; }

        public WebView2 WebView { get; set; }
        public bool CoreReady { get; set; }
    }
}
