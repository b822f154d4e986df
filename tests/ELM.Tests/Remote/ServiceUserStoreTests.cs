/*
 * Checks that a store which could not read its file, and so saw no users, does not wipe the users
 * already on disk when it later saves a new one. The file is held exclusively while the store
 * first reads it, and afterwards a fresh store must still find the first user.
 */
using System;
using System.IO;
using ELM.Model.RemoteAccess;
using ELM.Model.RemoteAccess.Identity;
using Xunit;

namespace ELM.Tests.Remote
{
    public class ServiceUserStoreTests
    {
        [Fact]
        public void UsersOnDiskSurviveAChangeMadeAfterTheFileCouldNotBeRead()
        {
            string dir = Path.Combine(Path.GetTempPath(), "elm-users-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(dir, "users.json");
            var protector = new PlaintextServiceSecretProtector();
            try
            {
                // A throwaway store writes the first user to disk.
                new ServiceUserStore(path, protector).Add("alice", "correct horse 1", ServiceRole.Operator, new[] { "sentry" }, out _);
                var store = new ServiceUserStore(path, protector);

                // Another program holds the file while the store first reads it.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Assert.True(store.IsEmpty);
                // This save happens after the failed read, the case that must keep the existing
                // file's users.
                store.Add("bob", "correct horse 2", ServiceRole.Viewer, new[] { "sentry" }, out _);

                Assert.NotNull(new ServiceUserStore(path, protector).FindByName("alice"));
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
