using System.Collections.Generic;

namespace IxdaVan.Model
{
    /// <summary>
    /// One account's library as the service answers it: the user, the products and the display
    /// settings.
    /// </summary>
    public class UserLibrary
    {
        public UserCredential User { get; set; }
        public List<Product> Products { get; set; }
        public AppConfig Config { get; set; }
    }
}
