using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace IxdaVan.Model
{
    /// <summary>
    /// One item of a product: a video, an audio or another document. IsFavorite, IsDownloaded,
    /// FileHeader and Position are local state that a refresh from the service keeps.
    /// </summary>
    public class Resource
    {
        public int ResourceId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public int? Duration { get; set; }

        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public long EndDate { get; set; }
        public string ShareUrl { get; set; }
        public CoverArt CoverArt { get; set; }
        public int Position { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsDownloaded { get; set; }

        /// <summary>
        /// The Base64 header that CodeFile moved to the side file; empty while not downloaded.
        /// </summary>
        public string FileHeader { get; set; }

        [JsonIgnore]
        public string FilePath
        {
            get { return Path.Combine(SolvoMexService.DownloadPath, ResourceId.ToString()); }
        }

        /// <summary>
        /// The product holding this resource, set whenever a library is read.
        /// </summary>
        [JsonIgnore]
        public Product Product { get; set; }

        public event Action<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        public event Action<AsyncCompletedEventArgs> DownloadFileCompleted;

        internal void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            var handler = DownloadProgressChanged;
            if (handler != null) handler(e);
        }

        internal void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            var handler = DownloadFileCompleted;
            if (handler != null) handler(e);
        }

        /// <summary>
        /// Codes the downloaded file once: every view model over this resource calls it on
        /// completion, and coding twice would lose the header.
        /// </summary>
        public void CodeFile()
        {
            if (!string.IsNullOrEmpty(FileHeader))
                return;
            VideoData.CodeFile(FilePath);
            FileHeader = File.ReadAllText(FilePath + ".k");
        }

        public string DecodeFile()
        {
            return VideoData.DecodeFile(FilePath);
        }

        public void DeleteFile()
        {
            File.Delete(FilePath);
            File.Delete(FilePath + ".k");
            FileHeader = null;
        }
    }
}
