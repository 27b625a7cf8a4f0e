/*
 * Keeps the signed-in users and a multi-account id in one process-wide instance. That instance is
 * persisted as XML, encrypted with the Windows data protection API for the current Windows user.
 * Load reads the file at startup and deletes a file that cannot be decrypted. AddAccount,
 * RemoveAccount and SetMultiAccountId change the instance and then rewrite the whole file through
 * SaveState. The static queries such as IsLoggedIn, IsEndUser and IsLoggingEnabled all read the
 * same Users list, so their answers change as accounts are added or removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Desktop
{
    /// <summary>
    /// Users and MultiAccountId are public fields so XmlSerializer writes and reads them; the
    /// static fields are not part of the serialized data.
    /// </summary>
    [Serializable]
    public class Accounts
    {
        /// <summary>
        /// Creates the single instance on the first read of Instance; Lazy&lt;T&gt; in its default
        /// mode builds it only once even if several threads ask at the same time.
        /// </summary>
        private static readonly Lazy<Accounts> Lazy = new Lazy<Accounts>(() => new Accounts());
        public List<User> Users = new List<User>();
        /// <summary>
        /// Passed as the optional entropy to both Protect and Unprotect, so a file only decrypts
        /// with the same value it was encrypted with.
        /// </summary>
        static readonly byte[] AdditionalEntropy = {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
        public string MultiAccountId;

        /// <summary>
        /// First signed-in user in insertion order, or null when nobody is signed in.
        /// </summary>
        public static User ArbitraryUser
        {
            get
            {
                if (Instance.Users.Count <= 0) return null;
                return Instance.Users[0];
            }
        }

        public static bool IsLoggedIn()
        {
            return Instance.Users.Count > 0;
        }

        public static bool HasEmployeeAccount()
        {
            return Instance.Users.Any(user => user.Employee);
        }

        public static bool HasTesterAccount()
        {
            return Instance.Users.Any(user => user.Tester);
        }
        
        public static Accounts Instance
        {
            get { return Lazy.Value; }
        }

        public static User GetUser(string userId)
        {
            // Returns the first user whose id matches, or null when none does.
            return Instance.Users.FirstOrDefault(user => user.UserId.Equals(userId));
        }

        /// <summary>
        /// Returns true if we are not a testing or internal build, and there are no employee users.
        /// </summary>
        public static bool IsEndUser()
        {
            // Testers count as end users here but still enable logging: on a non-dev build with
            // only a tester account, IsEndUser is true and IsLoggingEnabled is also true.
            return !Build.IsDevBuild() && !Instance.Users.Any(user => user.Employee);
        }

        public static bool IsLoggingEnabled()
        {
            return Build.IsDevBuild() || Instance.Users.Any(user => user.Employee || user.Tester);
        }

        /// <summary>
        /// Does nothing when the file is absent. Any exception other than a decryption failure,
        /// such as malformed XML, is logged and leaves the in-memory state as it was.
        /// </summary>
        public void Load()
        {
            try
            {
                var path = GetCredentialsFilePath();
                if (File.Exists(path))
                {
                    var data = File.ReadAllBytes(path);
                    // Unprotect returns null instead of throwing when decryption fails, for
                    // example on a file written by another Windows user.
                    data = Unprotect(data);
                    if (data == null)
                    {
                        DeleteLoginFile();
                    }
                    else
                    {
                        var serializer = new XmlSerializer(typeof (Accounts));
                        Accounts accounts;
                        using (var stream = new MemoryStream(data))
                        {
                            accounts = (Accounts) serializer.Deserialize(stream);
                        }
                        // Users without a NotifyWebSocketUrl are dropped here. They stay in the
                        // file until the next SaveState rewrites it without them.
                        Users =
                            accounts.Users.Where(u => u.NotifyWebSocketUrl != null).ToList();
                        MultiAccountId = accounts.MultiAccountId;
                        if (Users.Any())
                        {
                            // Sends the first user's id with a summary of all accounts, for
                            // example "employee:True, tester:False".
                            HockeyApp.HockeyClient.Current.UpdateContactInfo(Users[0].UserId,
                                "employee:" + HasEmployeeAccount() + ", tester:" + HasTesterAccount());
                        }
                    }
                    // Runs whenever the file existed, including after a decryption failure, when
                    // Users is left unchanged.
                    if (IsLoggingEnabled())
                        ApplicationBridge.InitializeLogging();
                }
            }
            catch (Exception e)
            {
                Logging.Error("Failed to load credentials: " + e.Message);
            }
        }

        public void SetMultiAccountId(string multiAccountId)
        {
            MultiAccountId = multiAccountId;
            SaveState();
        }
        
        /// <summary>
        /// Changes memory only; nothing reaches the file until SaveState runs.
        /// </summary>
        public void Clear()
        {
            Users.Clear();
            MultiAccountId = null;
        }

        /// <summary>
        /// Appends without checking for an existing user with the same id, so two calls add two
        /// entries. The multi-account id is replaced by the argument, even when it is null, before
        /// the single SaveState.
        /// </summary>
        public static User AddAccount(string userId, 
            string authToken, 
            string desktopFolderId, 
            string webSocketUrl,
            string notifyWebSocketUrl, 
            bool employee, 
            bool tester, 
            string multiAccountId)
        {
            var user = new User(userId, authToken, desktopFolderId, webSocketUrl, notifyWebSocketUrl, employee, tester);
            Instance.Users.Add(user);
            Instance.MultiAccountId = multiAccountId;
            Instance.SaveState();
            if (IsLoggingEnabled())
                ApplicationBridge.InitializeLogging();
            foreach (var window in ApplicationController.OpenWindows)
                window.UpdateWindowButtons();
                
            // Unlike Load, this reports only the new user's employee flag, for example "True".
            HockeyApp.HockeyClient.Current.UpdateContactInfo(user.UserId, user.Employee + "");
            
            return user;
        }

        /// <summary>
        /// An unknown id makes GetUser return null. Remove then removes nothing, and the file is
        /// rewritten unchanged.
        /// </summary>
        public static void RemoveAccount(string userId)
        {
            var user = GetUser(userId);
            Instance.Users.Remove(user);
            Instance.SaveState();
        }

        /// <summary>
        /// Serializes the shared Instance rather than this object, so the saved state is always the
        /// singleton's. The whole file is replaced on each call.
        /// </summary>
        public void SaveState()
        {
            var stream = new MemoryStream();
            var serializer = new XmlSerializer(typeof (Accounts));
            serializer.Serialize(stream, Instance);
            stream.Position = 0;
            var buffer = stream.ToArray();
            buffer = Protect(buffer);
            File.WriteAllBytes(GetCredentialsFilePath(), buffer);
        }

        public static void DeleteLoginFile()
        {
            File.Delete(GetCredentialsFilePath());
        }
                
        private static string GetCredentialsFilePath()
        {
            var baseDataPath = Build.GetBaseDataPath();
            return Path.Combine(baseDataPath, "users.dat");
        }
        
        /// <summary>
        /// CurrentUser scope ties the encrypted bytes to the Windows user account. A
        /// CryptographicException is logged and null is returned instead.
        /// </summary>
        public static byte[] Protect(byte[] data)
        {
            try
            {
                return ProtectedData.Protect(data, AdditionalEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException e)
            {
                Logging.Error("Error occurred during encryption: " + e.Message);
                return null;
            }
        }

        public static byte[] Unprotect(byte[] data)
        {
            try
            {
                return ProtectedData.Unprotect(data, AdditionalEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException e)
            {
                Logging.Error("Error occurred during decryption: " + e.Message);
                return null;
            }
        }
    }
}
