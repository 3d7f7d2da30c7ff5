/*
 * Keeps the stored logins as a JSON list in accounts.json under UserDataPath. Every public call
 * rereads the file, so nothing is cached between calls. Changes read the list, edit it and rewrite
 * the whole file through Save. Entries are keyed by AccountId: saving removes any entry with that
 * id before adding, and deleting removes by id.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace IxdaVan.Model
{
    /// <summary>
    /// The accounts stored on this computer: their login credentials, as JSON in UserDataPath.
    /// </summary>
    public static class AccountHelper
    {
        private static string CredentialsFile
        {
            get { return Path.Combine(SolvoMexService.UserDataPath, "accounts.json"); }
        }

        public static List<UserCredential> GetLoginCredentials()
        {
            if (!File.Exists(CredentialsFile))
                return new List<UserCredential>();
            // A missing file gives an empty list, and so does a file that holds JSON null, which
            // deserializes to null.
            return JsonConvert.DeserializeObject<List<UserCredential>>(File.ReadAllText(CredentialsFile)) ?? new List<UserCredential>();
        }

        public static UserCredential getLoginCredential(int accountId)
        {
            return GetLoginCredentials().FirstOrDefault(c => c.AccountId == accountId);
        }

        public static bool UserExists()
        {
            return GetLoginCredentials().Count > 0;
        }

        public static bool AccountExists(string email, string password)
        {
            return GetLoginCredentials().Any(c => c.Email == email && c.Password == password);
        }

        /// <summary>
        /// Stores the library's user with this e-mail and password, in place of a credential of
        /// the same account.
        /// </summary>
        public static void SaveAccount(string email, string password, UserLibrary library)
        {
            var credentials = GetLoginCredentials();
            // The library's own User object is changed and stored, so the caller's library sees
            // the new e-mail and password too.
            var user = library.User;
            user.Email = email;
            user.Password = password;
            // Removing first keeps one entry per account and moves a re-saved account to the end:
            // ids 101, 202 become 202, 101 after 101 is saved again.
            credentials.RemoveAll(c => c.AccountId == user.AccountId);
            credentials.Add(user);
            Save(credentials);
        }

        public static void DeleteCredential(UserCredential credential)
        {
            var credentials = GetLoginCredentials();
            credentials.RemoveAll(c => c.AccountId == credential.AccountId);
            Save(credentials);
        }

        private static void Save(List<UserCredential> credentials)
        {
            File.WriteAllText(CredentialsFile, JsonConvert.SerializeObject(credentials, Formatting.Indented));
        }
    }
}
