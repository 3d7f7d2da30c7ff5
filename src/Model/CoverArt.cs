using Newtonsoft.Json;

namespace IxdaVan.Model
{
    public class CoverArt
    {
        public string Thumbnail { get; set; }

        /// <summary>
        /// The address an Image shows: the thumbnail's own.
        /// </summary>
        [JsonIgnore]
        public string ThumbnailImage
        {
            get { return Thumbnail; }
        }
    }
}
