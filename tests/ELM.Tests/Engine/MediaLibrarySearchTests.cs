using ELM.Model.Media.Anim;
using ELM.Model.Media.Library;
using Xunit;

namespace ELM.Tests.Engine
{
    /// <summary>
    /// Waits (.pending) until the media library (MediaCatalogEntry reads AnimationMediaSource) is in the
    /// build, which it is once the central cycle compiles. The catalog itself localizes its names through
    /// the WPF Localizer; the corpus here is built from the same parts it indexes for an animation tile.
    /// </summary>
    public class MediaLibrarySearchTests
    {
        private static MediaCatalogEntry Tile(AnimationMediaSource.EAnimation type, string name) => new MediaCatalogEntry
        {
            Id = type.ToString(),
            SearchText = MediaSearchCorpus.build(new[] { name, type.ToString(), MediaSearchSynonyms.forGroup(MediaGroup.BasicEffects), MediaSearchSynonyms.forAnimation(type) }),
        };

        [Fact]
        public void SearchFindsATileByItsNameBySynonymAndByAKnownMisspelling()
        {
            var squares = Tile(AnimationMediaSource.EAnimation.bouncingSquares, "Bouncing Squares");
            var snake = Tile(AnimationMediaSource.EAnimation.snake, "Snake");

            Assert.True(MediaSearchQuery.parse("SQUARES").matches(squares));
            Assert.True(MediaSearchQuery.parse("dvd").matches(squares));
            Assert.False(MediaSearchQuery.parse("dvd").matches(snake));
            Assert.True(MediaSearchQuery.parse("animaton").matches(squares));
        }

        [Fact]
        public void EveryTermMustMatchAndAQuotedPhraseStaysOneTerm()
        {
            var squares = Tile(AnimationMediaSource.EAnimation.bouncingSquares, "Bouncing Squares");

            Assert.True(MediaSearchQuery.parse("bounce dvd").matches(squares));
            Assert.False(MediaSearchQuery.parse("bounce rain").matches(squares));
            Assert.True(MediaSearchQuery.parse("\"bouncing squares\"").matches(squares));
            Assert.False(MediaSearchQuery.parse("\"dvd bounce\"").matches(squares));
            Assert.True(MediaSearchQuery.parse("  ").matches(squares));
        }
    }
}
