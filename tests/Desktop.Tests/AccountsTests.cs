/*
 * Account storage must round-trip through an encrypted users.dat in the build's data folder, and a
 * users.dat that cannot be decrypted is expected to be deleted on load with nobody left signed in.
 * Each test begins with Fixture.Reset, and account changes go through Fixture.Run.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Desktop.Tests
{
    public class AccountsTests
    {
        /// <summary>
        /// Both tests read or plant this file, users.dat under Build.GetBaseDataPath().
        /// </summary>
        private static string UsersFile
        {
            get { return Path.Combine(Build.GetBaseDataPath(), "users.dat"); }
        }

        [Fact]
        public void AddedAccountsLoadBackFromTheEncryptedFile()
        {
            Fixture.Reset();
            Fixture.Run(() =>
            {
                Accounts.AddAccount("u1", "t1", "f1", "ws://localhost/1", "ws://localhost/n1", false, true, "m");
                Accounts.AddAccount("u2", "t2", "f2", "ws://localhost/2", null, false, false, "m");
                Accounts.AddAccount("u3", "t3", "f3", "ws://localhost/3", null, false, false, "m");
                Accounts.AddAccount("u4", "t4", "f4", "ws://localhost/4", null, false, false, "m");
            });
            // The root element name must not appear in the raw bytes, so the file is not readable
            // as plain text; after Accounts.Unprotect the same bytes must end with the closing
            // Accounts element.
            Assert.DoesNotContain("Accounts", Encoding.UTF8.GetString(File.ReadAllBytes(UsersFile)));
            Assert.EndsWith("</Accounts>", Encoding.UTF8.GetString(Accounts.Unprotect(File.ReadAllBytes(UsersFile))),
                StringComparison.Ordinal);

            // Clear before Load means the users asserted below come only from the file.
            Accounts.Instance.Clear();
            Accounts.Instance.Load();

            // Of the four accounts added, exactly one is expected back: u1, the only one added
            // with true as the seventh argument, which shows up as Tester.
            var user = Assert.Single(Accounts.Instance.Users);
            Assert.Equal("u1", user.UserId);
            Assert.Equal("t1", user.AuthToken);
            Assert.True(user.Tester);
            Assert.Equal("m", Accounts.Instance.MultiAccountId);
        }

        [Fact]
        public void AFileThatCannotBeDecryptedIsDeleted()
        {
            Fixture.Reset();
            // Plain UTF-8 text in place of protected data gives Unprotect nothing it can decode.
            File.WriteAllBytes(UsersFile, Encoding.UTF8.GetBytes("not encrypted"));

            Accounts.Instance.Load();

            Assert.False(File.Exists(UsersFile));
            Assert.False(Accounts.IsLoggedIn());
        }
    }
}
