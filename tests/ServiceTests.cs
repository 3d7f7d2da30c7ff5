/*
 * Integration tests that drive SolvoMexService, AccountHelper and EventLogger against a running
 * stub service, covering sign-in, stored accounts, refresh merging, saved libraries, per-account
 * configs, search, streaming, coded downloads and event sending. All tests share the
 * SolvoMexService singleton and the user data folder under ApplicationData, so the constructor
 * wipes that folder and reloads the default config before each test, and the assembly attribute
 * turns off parallel runs. Most tests first sign in through SignIn, which stores the credential
 * and refreshes every library, then work on Library(id).
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using IxdaVan.Model;
using IxdaVan.ViewModel;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvoMex.Tests
{
    /// <summary>
    /// The service-side jobs, run through the program's own classes against stubs/api_server.py,
    /// which tests/run.sh starts and points config.json at.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// The stub answers the first pair with account 101 and the second with 202, the ids the
        /// assertions use.
        /// </summary>
        private const string AnnEmail = "ann@example.com";
        private const string AnnPassword = "ann-secret";
        private const string BoEmail = "bo@example.com";
        private const string BoPassword = "bo-secret";

        /// <summary>
        /// A process-wide singleton, so state set in one test carries into the next unless the
        /// constructor resets it.
        /// </summary>
        private static readonly SolvoMexService Service = SolvoMexService.Instance;

        /// <summary>
        /// Each test starts as the program does on a new computer: empty folders, default config.
        /// </summary>
        public ServiceTests()
        {
            // Recursive deletion removes accounts.json, libraries.json, event logs and downloads
            // left by an earlier test.
            if (Directory.Exists(SolvoMexService.UserDataPath))
                Directory.Delete(SolvoMexService.UserDataPath, true);
            // Creating DownloadPath also recreates UserDataPath above it, which the JSON and log
            // writers need, since File.WriteAllText creates no folders.
            Directory.CreateDirectory(SolvoMexService.DownloadPath);
            // Sets the address every service call is posted to; the test fails here when
            // config.json is missing or has no ApiUrl.
            Assert.True(Service.LoadConfig(null));
            // With no libraries.json left, this resets UserLibraries to an empty collection and
            // drops libraries the previous test kept in memory.
            Service.UserLibrariesLoadFromFile();
            // SearchText lives only in memory, so it is reset here by hand.
            Service.SearchText = null;
        }

        /// <summary>
        /// What the login dialog does with a good e-mail and password, then the refresh that
        /// follows it.
        /// </summary>
        private static void SignIn(string email, string password)
        {
            // The fetched library supplies the User object that gets the e-mail and password and
            // is stored as the credential.
            AccountHelper.SaveAccount(email, password, Service.GetUserDetails(email, password));
            // Refetches every stored account and adds or replaces its library; true when at least
            // one account was fetched.
            Assert.True(Service.LoadUserDetails());
        }

        private static UserLibrary Library(int accountId)
        {
            // Single throws unless exactly one library has this id, so it also checks that
            // refreshes never duplicate a library.
            return Service.UserLibraries.Single(u => u.User.AccountId == accountId);
        }

        [Fact]
        public void SignInGivesTheLibraryWithBackReferencesAndNullForAWrongPassword()
        {
            // Calls the service directly and stores nothing, so the back-references come from
            // GetUserDetails alone.
            var library = Service.GetUserDetails(AnnEmail, AnnPassword);

            Assert.Equal(101, library.User.AccountId);
            var product = library.Products.Single();
            // Same compares references: Link points every product at the library's own User
            // object.
            Assert.Same(library.User, product.User);
            Assert.Equal(101, product.AccountId);
            Assert.Equal(4, product.Resources.Count);
            Assert.All(product.Resources, r => Assert.Same(product, r.Product));

            // Post turns the stub's 401 for a wrong password into null, which GetUserDetails
            // returns before deserializing.
            Assert.Null(Service.GetUserDetails(AnnEmail, "wrong"));
        }

        [Fact]
        public void AccountsAreStoredFoundRefusedAsStoredAndDeleted()
        {
            // The fresh folder has no accounts.json, which reads as an empty list.
            Assert.False(AccountHelper.UserExists());
            SignIn(AnnEmail, AnnPassword);
            SignIn(BoEmail, BoPassword);

            Assert.True(AccountHelper.UserExists());
            Assert.True(AccountHelper.AccountExists(AnnEmail, AnnPassword));
            Assert.False(AccountHelper.AccountExists(AnnEmail, "other"));
            AccountHelper.SaveAccount(AnnEmail, AnnPassword, Service.GetUserDetails(AnnEmail, AnnPassword));
            Assert.Equal(new[] { 202, 101 }, AccountHelper.GetLoginCredentials().Select(c => c.AccountId));
            Assert.Equal(AnnPassword, AccountHelper.getLoginCredential(101).Password);

            // What MainViewModel.DeleteAccount does once the user confirms.
            var ann = new AccountViewModel(null, AccountHelper.getLoginCredential(101));
            // Credentials and in-memory libraries are changed separately, and the libraries reach
            // disk only through the explicit save.
            AccountHelper.DeleteCredential(ann.UserCredential);
            Service.DeleteUserLibraries(ann);
            Service.UserLibrariesSaveToFile();

            Assert.Null(AccountHelper.getLoginCredential(101));
            Assert.Equal(202, AccountHelper.GetLoginCredentials().Single().AccountId);
            // Reading libraries.json back shows the deletion was written, not just applied in
            // memory.
            Service.UserLibrariesLoadFromFile();
            Assert.Equal(202, Service.UserLibraries.Single().User.AccountId);
        }

        [Fact]
        public void ARefreshKeepsLocalStateAndAFailedAccountKeepsItsLibrary()
        {
            SignIn(AnnEmail, AnnPassword);
            // Local state is set on the in-memory resource; the refresh must carry it to the new
            // object by ResourceId.
            var stored = Library(101).Products[0].Resources[1];
            stored.IsFavorite = true;
            stored.IsDownloaded = true;
            stored.FileHeader = "AAAA";
            stored.Position = 42;

            // The refresh swaps in a freshly deserialized library, copying IsFavorite,
            // IsDownloaded, FileHeader and Position from the stored resource with the same id.
            Assert.True(Service.LoadUserDetails());
            var fetched = Library(101).Products[0].Resources[1];
            // NotSame proves the object was replaced, so the equal values below came from the
            // copy.
            Assert.NotSame(stored, fetched);
            Assert.Equal(stored.ResourceId, fetched.ResourceId);
            Assert.True(fetched.IsFavorite);
            Assert.True(fetched.IsDownloaded);
            Assert.Equal("AAAA", fetched.FileHeader);
            Assert.Equal(42, fetched.Position);
            // A resource left at its defaults stays unflagged, so only each resource's own state
            // is copied.
            Assert.False(Library(101).Products[0].Resources[0].IsFavorite);

            // The service now refuses the stored password: nothing is fetched, the library stays.
            AccountHelper.SaveAccount(AnnEmail, "changed", Service.GetUserDetails(AnnEmail, AnnPassword));
            // The 401 makes Post return null and the account is skipped; with no account fetched
            // the call returns false.
            Assert.False(Service.LoadUserDetails());
            // Same object as before: the failed account's library was not replaced.
            Assert.Same(fetched, Library(101).Products[0].Resources[1]);
        }

        [Fact]
        public void LibrariesAreSavedAndReadBackWithBackReferences()
        {
            SignIn(AnnEmail, AnnPassword);
            Library(101).Products[0].Resources[0].IsFavorite = true;
            // Product.User and Resource.Product are JsonIgnore, so only the data and local flags
            // reach libraries.json.
            Service.UserLibrariesSaveToFile();

            // Reloading creates new objects and rebuilds the back-references through Link.
            Service.UserLibrariesLoadFromFile();

            var library = Library(101);
            var product = library.Products.Single();
            Assert.Same(library.User, product.User);
            Assert.Equal(101, product.AccountId);
            Assert.All(product.Resources, r => Assert.Same(product, r.Product));
            Assert.True(product.Resources[0].IsFavorite);
            // The account's Config is stored inside its library, so its display colours survive
            // the round trip.
            Assert.Equal("#1E7145", library.Config.DisplaySettings.PrimaryColor);

            // A product without a resource list reads back with an empty one and counts no videos.
            product.Resources = null;
            // Null Resources is written as JSON null; Link replaces it with an empty list on load.
            Service.UserLibrariesSaveToFile();
            Service.UserLibrariesLoadFromFile();
            Assert.Empty(Library(101).Products.Single().Resources);
            // A bare Product has null Resources, which ProductViewModel.VideoCount counts as zero.
            Assert.Equal(" / 0 videos", new ProductViewModel(null, new Product(), null).VideoCount);
        }

        [Fact]
        public void TheDefaultConfigAndEachAccountsColours()
        {
            // Before any account is chosen, AppConfig is the default read by the constructor's
            // LoadConfig(null).
            Assert.Equal("#2B5797", Service.AppConfig.DisplaySettings.PrimaryColor);
            SignIn(AnnEmail, AnnPassword);
            SignIn(BoEmail, BoPassword);

            // The id string is compared with each library's AccountId.ToString() to pick that
            // library's Config.
            Assert.True(Service.LoadConfig("101"));
            Assert.Equal("#1E7145", Service.AppConfig.DisplaySettings.PrimaryColor);
            Assert.True(Service.LoadConfig("202"));
            Assert.Equal("#603CBA", Service.AppConfig.DisplaySettings.PrimaryColor);
            Assert.Equal("#E6DDF5", Service.AppConfig.DisplaySettings.SecondaryColor);

            // An unknown id sets AppConfig to null and returns false.
            Assert.False(Service.LoadConfig("999"));
            Assert.Null(Service.AppConfig);
            // The service address stays after an account's config replaced the default one.
            Assert.NotNull(Service.GetUserDetails(AnnEmail, AnnPassword));
        }

        [Fact]
        public void SearchFindsTheCurrentAccountsResourcesIgnoringCase()
        {
            SignIn(AnnEmail, AnnPassword);
            SignIn(BoEmail, BoPassword);
            // SearchResult looks only in the library of CurrentAccount, so account 202's resources
            // are never matched.
            Service.CurrentAccount = AccountHelper.getLoginCredential(101);

            // Uppercase text still matches because Contains compares with OrdinalIgnoreCase.
            Service.SearchText = "PROTOTYPING";
            Assert.Equal(5002, Service.SearchResult.Single().ResourceId);
            Service.SearchText = "workbook";
            Assert.Equal(5003, Service.SearchResult.Single().ResourceId);
            Service.SearchText = "serif";
            // No match gives an empty list, not null.
            Assert.Empty(Service.SearchResult);
            Service.SearchText = "";
            // An empty SearchText gives null rather than an empty list.
            Assert.Null(Service.SearchResult);
        }

        [Fact]
        public void TheStreamingAddressIsTheServicesUrl()
        {
            SignIn(AnnEmail, AnnPassword);
            var resource = Library(101).Products[0].Resources[0];

            // Posts to the video call and wraps the returned Url in a Uri; the media itself is not
            // fetched.
            var url = Service.GetStreamingUrl(AnnEmail, AnnPassword, resource);

            Assert.Equal("/media/5001", url.AbsolutePath);
            // The stub serves 4096 bytes at this address.
            Assert.Equal(4096, new WebClient().DownloadData(url).Length);
            // A refused password makes Post return null, so GetVideo and then GetStreamingUrl
            // return null.
            Assert.Null(Service.GetStreamingUrl(AnnEmail, "wrong", resource));
        }

        [Fact]
        public void ADownloadCompletesCodedAndDecodesToTheServedBytes()
        {
            SignIn(AnnEmail, AnnPassword);
            var resource = Library(101).Products[0].Resources[1];
            // The download completes asynchronously, so the test blocks on this event for up to 30
            // seconds.
            var done = new ManualResetEventSlim();
            // Stays non-null until the handler replaces it with e.Error or a coding exception.
            Exception error = new Exception("no completion");
            int progressEvents = 0;
            resource.DownloadProgressChanged += e => progressEvents++;
            // What each ResourceViewModel over the resource does on completion.
            resource.DownloadFileCompleted += e =>
            {
                try
                {
                    // A failed download reports its exception in e.Error; the file is coded only
                    // when there is none.
                    error = e.Error;
                    if (error == null)
                        resource.CodeFile();
                }
                catch (Exception ex)
                {
                    // A coding failure is recorded for the assertion instead of escaping the
                    // callback.
                    error = ex;
                }
                finally
                {
                    // Set in finally so the wait ends even when coding throws.
                    done.Set();
                }
            };

            // True only means the download started after the video answer gave a DownloadUrl.
            Assert.True(Service.DownloadResource(AnnEmail, AnnPassword, resource));
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            Assert.Null(error);

            // The served bytes, fetched again as the reference for the coded file.
            var served = new WebClient().DownloadData(Service.GetStreamingUrl(AnnEmail, AnnPassword, resource));
            Assert.True(progressEvents > 0);
            // After coding, the first 50 bytes on disk are zeros and the original 50 are kept in
            // Base64 as FileHeader.
            Assert.Equal(new byte[50], File.ReadAllBytes(resource.FilePath).Take(50));
            Assert.Equal(Convert.ToBase64String(served, 0, 50), resource.FileHeader);
            // A second CodeFile returns at once because FileHeader is set, so the header is not
            // overwritten.
            resource.CodeFile();
            // DecodeFile returns the path of a restored file whose bytes must equal the served
            // ones.
            Assert.Equal(served, File.ReadAllBytes(resource.DecodeFile()));

            // Removes the file and its .k side file and clears FileHeader, so a later CodeFile
            // would code again.
            resource.DeleteFile();
            Assert.False(File.Exists(resource.FilePath));
            Assert.Null(resource.FileHeader);
            // With a refused password GetVideo returns null and no download starts.
            Assert.False(Service.DownloadResource(AnnEmail, "wrong", resource));
        }

        [Fact]
        public void SendDataSendsStoredEventsAndKeepsThemWhenRefused()
        {
            SignIn(AnnEmail, AnnPassword);
            SignIn(BoEmail, BoPassword);
            // Each call writes one account's logs file holding a single event.
            WriteLog(101, 5001);
            WriteLog(202, 6001);
            // A changed stored password makes the stub refuse the second account's log.
            AccountHelper.SaveAccount(BoEmail, "changed", Service.GetUserDetails(BoEmail, BoPassword));

            EventLogger.Singleton.SendData();

            // No logs file remains after SendData, whether its events were sent or refused.
            Assert.Empty(Directory.GetFiles(SolvoMexService.UserDataPath, "*.logs.xml"));
            var left = Directory.GetFiles(SolvoMexService.UserDataPath, "*.to_send");
            // Only the refused account's log is left, as a to_send file starting with its id.
            Assert.StartsWith("202.", Path.GetFileName(left.Single()));
            // STUB_EVENTS names the stub's record file, read as one JSON object per line; the last
            // line is the first account's log.
            var sent = JObject.Parse(File.ReadAllLines(Environment.GetEnvironmentVariable("STUB_EVENTS")).Last());
            Assert.Equal(AnnEmail, (string)sent["email"]);
            Assert.Equal(5001, (int)sent["log"]["events"][0]["ResourceId"]);
            // The Segment from WriteLog survives the XML-to-JSON round trip with End 9.
            Assert.Equal(9, (int)sent["log"]["events"][0]["Segment"]["End"]);

            // A later log of the refused account is kept beside the one still waiting.
            WriteLog(202, 6002);
            // The new log gets its own to_send file beside the one still waiting, so two are left.
            EventLogger.Singleton.SendData();
            Assert.Equal(2, Directory.GetFiles(SolvoMexService.UserDataPath, "202.*.to_send").Length);

            // A log that can't be read counts as empty, so an event can still be added to it.
            File.WriteAllText(Path.Combine(SolvoMexService.UserDataPath, "101.logs.xml"), "<EventLog><events>");
            // LoadFromFile takes the account id and reads that account's logs file.
            Assert.Empty(EventLogger.Singleton.LoadFromFile(101).events);
        }

        /// <summary>
        /// An account's event log as EventLogger.SaveToFile writes it.
        /// </summary>
        private static void WriteLog(int accountId, int resourceId)
        {
            var log = new EventLog();
            log.events.Add(new Event { Type = "view_segment", AccountId = accountId, ResourceId = resourceId, Segment = new Segment { Start = 3, End = 9 } });
            // FileMode.Create truncates an existing log, so each call leaves exactly one event for
            // that account.
            using (var fs = new FileStream(Path.Combine(SolvoMexService.UserDataPath, accountId + ".logs.xml"), FileMode.Create))
                new XmlSerializer(typeof(EventLog)).Serialize(fs, log);
        }
    }
}
