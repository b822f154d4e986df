using System.Collections.Generic;
using System.IO;
using ELM.ViewModel;
using Xunit;

namespace ELM.Tests.Start
{
    /// <summary>
    /// MainViewModel's static rules: they touch no WPF type, so they run here.
    /// </summary>
    public class MainViewModelTests
    {
        [Fact]
        public void AnOpenedProjectMovesToTheHeadOfTheRecentList()
        {
            var recent = new List<string> { @"C:\shows\a.elm", @"C:\shows\b.elm" };

            MainViewModel.addRecentProject(recent, @"C:\SHOWS\B.elm");

            // The same file under another case is one project, listed once, most recent first.
            Assert.Equal(new[] { @"C:\SHOWS\B.elm", @"C:\shows\a.elm" }, recent);
        }

        [Fact]
        public void OnlyAReadOnlyProjectFileCountsAsReadOnly()
        {
            string path = Path.GetTempFileName();
            try
            {
                Assert.False(MainViewModel.isReadOnlyFile(path));
                File.SetAttributes(path, FileAttributes.ReadOnly);
                Assert.True(MainViewModel.isReadOnlyFile(path));
                // A new project (no path) and a vanished file are never read-only.
                Assert.False(MainViewModel.isReadOnlyFile(""));
                Assert.False(MainViewModel.isReadOnlyFile(path + ".missing"));
            }
            finally
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
    }
}
