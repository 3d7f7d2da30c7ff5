using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using IxdaVan.ViewModel;
using Newtonsoft.Json;

namespace IxdaVan.Model
{
    /// <summary>
    /// The client of the video library service and the store of the users' libraries. Every call
    /// goes to the ApiUrl of config.json beside the exe.
    /// </summary>
    public class SolvoMexService
    {
        public static readonly string UserDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolvoMex");
        public static readonly string DownloadPath = Path.Combine(UserDataPath, "Downloads");

        private static readonly SolvoMexService instance = new SolvoMexService();

        private string _apiUrl;
        private ObservableCollection<UserLibrary> _userLibraries = new ObservableCollection<UserLibrary>();

        public static SolvoMexService Instance
        {
            get { return instance; }
        }

        public AppConfig AppConfig { get; private set; }

        public UserCredential CurrentAccount { get; set; }

        public string SearchText { get; set; }

        public ObservableCollection<UserLibrary> UserLibraries
        {
            get { return _userLibraries; }
        }

        /// <summary>
        /// The current account's resources whose title or description holds SearchText, ignoring
        /// case; null while SearchText is empty.
        /// </summary>
        public List<Resource> SearchResult
        {
            get
            {
                if (string.IsNullOrEmpty(SearchText))
                    return null;
                var library = UserLibraries.FirstOrDefault(u => u.User.AccountId == CurrentAccount.AccountId);
                if (library == null)
                    return new List<Resource>();
                return library.Products.SelectMany(p => p.Resources)
                    .Where(r => Contains(r.Title) || Contains(r.Description)).ToList();
            }
        }

        private bool Contains(string text)
        {
            return text != null && text.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// With no account id, reads config.json beside the exe and keeps its ApiUrl for every
        /// call. With one, takes that account's config from its library.
        /// </summary>
        public bool LoadConfig(string accountId)
        {
            if (accountId == null)
            {
                try
                {
                    AppConfig = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json")));
                }
                catch (Exception)
                {
                    AppConfig = null;
                }
                if (AppConfig == null || string.IsNullOrEmpty(AppConfig.ApiUrl))
                    return false;
                _apiUrl = AppConfig.ApiUrl;
                return true;
            }

            var library = UserLibraries.FirstOrDefault(u => u.User.AccountId.ToString() == accountId);
            AppConfig = library == null ? null : library.Config;
            return AppConfig != null;
        }

        /// <summary>
        /// The user's library, or null when the service refuses the e-mail and password.
        /// </summary>
        public UserLibrary GetUserDetails(string email, string password)
        {
            var answer = Post("user_details", new NameValueCollection { { "email", email }, { "password", password } });
            if (answer == null)
                return null;
            var library = JsonConvert.DeserializeObject<UserLibrary>(answer);
            Link(library);
            return library;
        }

        /// <summary>
        /// Fetches the library of every stored account. A fetched library replaces the stored one
        /// but keeps its local state; an account that fails keeps its stored library.
        /// </summary>
        public bool LoadUserDetails()
        {
            var libraries = new ObservableCollection<UserLibrary>(UserLibraries);
            bool fetched = false;
            foreach (var credential in AccountHelper.GetLoginCredentials())
            {
                UserLibrary library;
                try
                {
                    library = GetUserDetails(credential.Email, credential.Password);
                }
                catch (Exception)
                {
                    continue;
                }
                if (library == null)
                    continue;

                var stored = libraries.FirstOrDefault(u => u.User.AccountId == library.User.AccountId);
                if (stored != null)
                {
                    var storedResources = stored.Products.SelectMany(p => p.Resources).ToDictionary(r => r.ResourceId);
                    foreach (var resource in library.Products.SelectMany(p => p.Resources))
                    {
                        Resource old;
                        if (!storedResources.TryGetValue(resource.ResourceId, out old))
                            continue;
                        resource.IsFavorite = old.IsFavorite;
                        resource.IsDownloaded = old.IsDownloaded;
                        resource.FileHeader = old.FileHeader;
                        resource.Position = old.Position;
                    }
                    libraries[libraries.IndexOf(stored)] = library;
                }
                else
                {
                    libraries.Add(library);
                }
                fetched = true;
            }
            _userLibraries = libraries;
            UserLibrariesSaveToFile();
            return fetched;
        }

        private static string LibrariesFile
        {
            get { return Path.Combine(UserDataPath, "libraries.json"); }
        }

        public void UserLibrariesLoadFromFile()
        {
            var libraries = File.Exists(LibrariesFile)
                ? JsonConvert.DeserializeObject<ObservableCollection<UserLibrary>>(File.ReadAllText(LibrariesFile))
                : null;
            _userLibraries = libraries ?? new ObservableCollection<UserLibrary>();
            foreach (var library in _userLibraries)
                Link(library);
        }

        public void UserLibrariesSaveToFile()
        {
            File.WriteAllText(LibrariesFile, JsonConvert.SerializeObject(UserLibraries, Formatting.Indented));
        }

        public void DeleteUserLibraries(AccountViewModel account)
        {
            foreach (var library in UserLibraries.Where(u => u.User.AccountId == account.UserCredential.AccountId).ToList())
                UserLibraries.Remove(library);
        }

        /// <summary>
        /// The streaming address of a resource, or null when the service gives none.
        /// </summary>
        public Uri GetStreamingUrl(string email, string password, Resource resource)
        {
            var video = GetVideo(email, password, resource);
            return video == null ? null : new Uri(video.Url);
        }

        /// <summary>
        /// Starts downloading the resource to its FilePath; its DownloadProgressChanged and
        /// DownloadFileCompleted events report the progress. False when it could not start.
        /// </summary>
        public bool DownloadResource(string email, string password, Resource resource)
        {
            try
            {
                var video = GetVideo(email, password, resource);
                if (video == null)
                    return false;
                var client = new WebClient();
                client.DownloadProgressChanged += resource.OnDownloadProgressChanged;
                client.DownloadFileCompleted += resource.OnDownloadFileCompleted;
                client.DownloadFileAsync(new Uri(video.DownloadUrl), resource.FilePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends an account's event log, as JSON; true when the service took it.
        /// </summary>
        public bool SendEvents(string email, string password, string json)
        {
            try
            {
                return Post("log_events", new NameValueCollection { { "email", email }, { "password", password }, { "events", json } }) != null;
            }
            catch (WebException)
            {
                return false;
            }
        }

        private VideoData GetVideo(string email, string password, Resource resource)
        {
            try
            {
                var answer = Post("video", new NameValueCollection { { "email", email }, { "password", password }, { "resource_id", resource.ResourceId.ToString() } });
                return answer == null ? null : JsonConvert.DeserializeObject<VideoData>(answer);
            }
            catch (WebException)
            {
                return null;
            }
        }

        /// <summary>
        /// Posts the form to the service; null when the service refuses the credentials (401).
        /// </summary>
        private string Post(string call, NameValueCollection values)
        {
            using (var client = new WebClient())
            {
                try
                {
                    return Encoding.UTF8.GetString(client.UploadValues(_apiUrl + call, values));
                }
                catch (WebException ex)
                {
                    var response = ex.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                        return null;
                    throw;
                }
            }
        }

        /// <summary>
        /// Sets the back-references that are not stored: each product's user and account, and
        /// each resource's product. A product without a resource list gets an empty one.
        /// </summary>
        private static void Link(UserLibrary library)
        {
            foreach (var product in library.Products)
            {
                product.Resources = product.Resources ?? new List<Resource>();
                product.User = library.User;
                product.AccountId = library.User.AccountId;
                foreach (var resource in product.Resources)
                    resource.Product = product;
            }
        }
    }
}
