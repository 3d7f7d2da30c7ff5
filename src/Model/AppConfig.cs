namespace IxdaVan.Model
{
    /// <summary>
    /// The default config (config.json beside the exe) or an account's config from its library.
    /// </summary>
    public class AppConfig
    {
        public string ApiUrl { get; set; }
        public DisplaySettings DisplaySettings { get; set; }
    }

    public class DisplaySettings
    {
        public string PrimaryColor { get; set; }
        public string SecondaryColor { get; set; }
    }
}
