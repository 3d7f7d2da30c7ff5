using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxdaVan.Model
{
    public class Product
    {
        public int ProductId { get; set; }
        public int AccountId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ShareUrl { get; set; }
        public List<Resource> Resources { get; set; }

        /// <summary>
        /// The library's user, set whenever a library is read.
        /// </summary>
        [JsonIgnore]
        public UserCredential User { get; set; }
    }
}
