/*
 * Holds one video's metadata, deserialized from JSON with a few snake_case field names mapped
 * explicitly, plus local download state, and raises change notification when the favorite flag is
 * toggled. Its two static helpers hide a downloaded file's first 50 bytes. CodeFile moves them
 * into a Base64 sidecar named with a trailing ".k" and zeroes them in place. DecodeFile rebuilds a
 * playable copy under the user data folder from the file and its sidecar. CodeFile must run on a
 * path before DecodeFile, since DecodeFile opens that sidecar.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;

namespace IxdaVan.Model
{
    public class VideoData : INotifyPropertyChanged
    {
        [JsonProperty(PropertyName = "video_id")]
        public int VideoId { get; set; }
        public int AccountId { get; set; }
        public int ProductId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int Duration { get; set; }
        public string Thumbnail { get; set; }
        
        [JsonProperty(PropertyName = "product_name")]
        public string ProductName { get; set; }
        public string Url { get; set; }

        [JsonProperty(PropertyName = "download_url")]
        public string DownloadUrl { get; set; }
        
        private bool isFav;
        /// <summary>
        /// Required.Default lets the JSON omit this field, which then keeps its default of false.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public bool IsFav
        {
            get { return isFav; }
            set
            {
                isFav = value;
                // Only IsFav notifies, so the download flags and progress change without raising
                // PropertyChanged, and bindings on them do not refresh by themselves.
                OnPropertyChanged("IsFav");
            }
        }
        public bool IsDownloaded { get; set; }
        public bool IsDownloading { get; set; }
        public double DownloadProgress { get; set; }
        public bool IsPicDownloaded { get; set; }
        public string FileHeader { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public static void CodeFile(string filepath)
        {
            using (FileStream fs = new FileStream(filepath, FileMode.Open))
            {
                byte[] bytes = new byte[50];
                fs.Read(bytes, 0, bytes.Length);
                using (FileStream fs_k = new FileStream(filepath + ".k", FileMode.Create))
                {
                    using (StreamWriter sw = new StreamWriter(fs_k))
                    {
                        sw.Write(System.Convert.ToBase64String(bytes));
                    }
                }

                // Rewind so the zeros overwrite exactly the bytes just saved to the sidecar.
                fs.Seek(0, SeekOrigin.Begin);
                Array.Clear(bytes, 0, bytes.Length);
                fs.Write(bytes, 0, bytes.Length);
            }
        }

        public static string DecodeFile(string filepath)
        {
            string header = "";
            using (FileStream fs = new FileStream(filepath + ".k", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader sr = new StreamReader(fs))
                {
                    header = sr.ReadToEnd();
                }
            }

            string tmpPath = Path.Combine(SolvoMexService.UserDataPath, string.Format("tmp_{0}.mp3", Guid.NewGuid()));
            using (FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (FileStream wfs = new FileStream(tmpPath, FileMode.Create))
                {
                    fs.CopyTo(wfs);
                    // The copy is rewound so the saved header overwrites its zeroed start; for
                    // example, a 50-byte header replaces bytes 0 to 49 and leaves the rest as
                    // copied.
                    wfs.Seek(0, SeekOrigin.Begin);
                    byte[] bytes = System.Convert.FromBase64String(header);
                    wfs.Write(bytes, 0, bytes.Length);
                }
            }
            // Each call makes a new, uniquely named temp file, which the caller receives.
            return tmpPath;
        }
    }
}
