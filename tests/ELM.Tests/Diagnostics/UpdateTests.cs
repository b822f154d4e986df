/*
 * Exercises the update feed end to end: parsing the version history JSON, picking the newest entry
 * of a channel, fetching the feed over HTTP from a listener on the loopback address, deciding
 * whether an update is offered, and the what's-new service that reads a marker file once. The
 * shared Feed constant is the input for parsing, for the local server and for the what's-new
 * fetch.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ELM.Model.Update;
using Xunit;

namespace ELM.Tests.Diagnostics
{
    public class UpdateTests
    {
        /// <summary>
        /// Three entries: two on the stable channel, the later of them carrying release notes with
        /// one feature, and one on the preview channel that stable lookups must skip.
        /// </summary>
        private const string Feed = @"{""versions"":[
            {""version"":""26.1201.1"",""channel"":""win-x64-stable"",""releaseDate"":""2026-12-01"",""showPopup"":false},
            {""version"":""26.1213.2"",""channel"":""win-x64-stable"",""releaseDate"":""2026-12-13"",""showPopup"":true,
             ""releaseNotes"":{""summary"":""s"",""features"":[""Faster output""],""improvements"":[],""fixes"":[]}},
            {""version"":""26.1220.1"",""channel"":""win-x64-preview"",""releaseDate"":""2026-12-20""}]}";

        [Fact]
        public void TheVersionHistoryFeedParsesAndAMalformedOneIsRefused()
        {
            VersionHistoryResponse feed = UpdateFeed.Parse(Feed);
            Assert.Equal(3, feed.Versions.Count);
            // The preview entry is ignored, so the newest stable entry is the middle one.
            Assert.Equal("26.1213.2", UpdateFeed.LatestForChannel(feed, UpdateFeed.StableChannel).Version);
            Assert.True(feed.Versions[1].ReleaseNotes.HasContent);

            // The JSON breaks off inside an object; Parse throws on it while TryParse returns null
            // for the same text.
            Assert.Throws<JsonException>(() => UpdateFeed.Parse(@"{""versions"":[{""version"":"));
            Assert.Null(UpdateFeed.TryParse(@"{""versions"":[{""version"":"));
        }

        [Fact]
        public void ReleaseNotesWithOnlyASummaryHaveNoContent()
        {
            VersionHistoryResponse feed = UpdateFeed.Parse(@"{""versions"":[{""version"":""26.1213.2"",""releaseNotes"":{""summary"":""s""}}]}");
            // A summary alone is not content, whereas the full feed's second entry has a feature
            // and so does count.
            Assert.False(feed.Versions[0].ReleaseNotes.HasContent);
        }

        [Fact]
        public async Task TheCheckAgainstAFeedOnThisMachineSaysUpToDateForTheSameVersionAndOffersANewerOne()
        {
            int port = LoopbackPort.Free();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Answers every request with the Feed text, whatever its path, for as long as the
            // listener runs; once it stops, GetContextAsync throws and the loop returns.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); } catch { return; }
                    byte[] body = Encoding.UTF8.GetBytes(Feed);
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            // FetchAsync takes no address, so the feed URL setting is pointed at the local
            // listener before the call.
            ELM.Properties.Settings.Default.updateFeedUrl = $"http://127.0.0.1:{port}/elm/elm-versions.json";

            VersionHistoryResponse feed = await UpdateFeed.FetchAsync();

            BuildIdentity.TryParseVersion("26.1213.2", out var same);
            BuildIdentity.TryParseVersion("26.1201.1", out var older);
            Assert.False(UpdateFeed.IsUpdateAvailable(feed, same, UpdateFeed.StableChannel, null, out _));
            Assert.True(UpdateFeed.IsUpdateAvailable(feed, older, UpdateFeed.StableChannel, null, out var latest));
            Assert.Equal("26.1213.2", latest.Version);
            // With the newest version passed as the fifth argument, the same older build is
            // offered nothing.
            Assert.False(UpdateFeed.IsUpdateAvailable(feed, older, UpdateFeed.StableChannel, "26.1213.2", out _));
        }

        [Fact]
        public async Task TheWhatsNewMarkerWrittenAfterAnUpdateIsReadOnceThenCleared()
        {
            // A fresh GUID-named directory under the temp path keeps runs apart; the marker file
            // itself is written inside it.
            string marker = Path.Combine(Path.GetTempPath(), "elm-whatsnew-" + Guid.NewGuid().ToString("N"), "whats-new");
            // As Program.cs writes it after an update: the applied version as text.
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            File.WriteAllText(marker, "26.1213.2");
            // The fetch delegate returns the parsed Feed, so the service reads no network.
            var service = new WhatsNewService(marker, ct => Task.FromResult<VersionHistoryResponse?>(UpdateFeed.Parse(Feed)));

            WhatsNewDecision first = await service.CheckAsync();
            Assert.Equal("26.1213.2", Assert.Single(first.Entries).Version);
            Assert.Equal("26.1213.2", first.AdvanceLastShownTo);
            // Reading the marker deletes it, which is why the second check finds nothing to show
            // and nothing to advance.
            Assert.False(File.Exists(marker));

            WhatsNewDecision second = await service.CheckAsync();
            Assert.False(second.HasEntries);
            Assert.Null(second.AdvanceLastShownTo);
        }
    }
}
