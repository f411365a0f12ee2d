// Stand-in for the downloader's library AppDownloader.Core (another program): the data objects of
// the transfer file that the downloader writes for PatchManager, XML-serialisable.
using System.Collections.Generic;

namespace AppDownloader.Core.DataObjects
{
    /// <summary>
    /// The updates the downloader fetched: report templates and one plugin update.
    /// </summary>
    public class TransactionOfUpdates
    {
        public List<TemplateUpdateInfo> TemplateUpdateInfo { get; set; } = new List<TemplateUpdateInfo>();

        public PluginUpdate PluginUpdate { get; set; }
    }

    public class TemplateUpdateInfo
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// The plugin files fetched and the folder holding their patch package.
    /// </summary>
    public class PluginUpdate
    {
        public List<PluginUpdateInfo> PluginUpdateInfo { get; set; } = new List<PluginUpdateInfo>();

        public string PluginUpdatesPath { get; set; }
    }

    public class PluginUpdateInfo
    {
        public string Url { get; set; }
    }
}
