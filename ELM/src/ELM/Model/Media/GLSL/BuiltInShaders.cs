/*
 * Keeps the built-in shader presets in two string tables keyed by preset name: one holds fragment
 * source text and the other holds base64 thumbnail text. The source table and the first 30
 * thumbnails come from field initializers. The static constructor then adds the rest of the
 * thumbnails through five helper methods, called in a fixed order. Every key and value in both
 * tables is the result of an awe.jlw call with an integer argument. Callers find presets with
 * Names or Contains, get GLSL text with GetSource to pair with the shared VertexShader, and get
 * decoded image bytes with GetThumbnail.
 */
using System;

namespace ELM.Model.Media.GLSL
{
    /// <summary>
    /// Source text + thumbnail bytes for ELM's built-in pixel shaders.
    /// Embedded directly in the assembly so no .fs / .dds file has to ship
    /// alongside the exe.
    ///
    /// Thumbnails are base64'd because they're binary payloads.
    /// </summary>
    public static class BuiltInShaders
    {
        // --- Vertex shader (shared by all built-in presets) ---------------
        // ELM drives the filter as a fullscreen quad. The vertex stage takes
        // attributes position(vec3) + texcoords(vec2) and passes the
        // texture coordinates on to the fragment stage.
        public const string VertexShader = @"#version 330 core

in vec3 position;
in vec2 texcoords;

varying vec2 texc;

void main(void) {
	texc = texcoords;
	gl_Position = vec4(position, 1.0);
}";

        // --- Pixel shader sources by preset name --------------------------
        private static readonly System.Collections.Generic.Dictionary<string, string> s_sources =
            new System.Collections.Generic.Dictionary<string, string>
        {
            // ShaderEffectRGBFilter
            [awe.jlw(173212)] = awe.jlw(172863),

            // Pixelation
            [awe.jlw(167151)] = awe.jlw(167080),

            // Alien Grid
            [awe.jlw(225295)] = awe.jlw(225530),

            // Alien Blob
            [awe.jlw(222818)] = awe.jlw(222799),

            // Underwater Swirl
            [awe.jlw(220804)] = awe.jlw(220818),

            // Liquidify I
            [awe.jlw(210404)] = awe.jlw(210429),

            // Paint Strokes
            [awe.jlw(212934)] = awe.jlw(212519),

            // Shimmering Heat
            [awe.jlw(205547)] = awe.jlw(205524),

            // Volumetric Volcano
            [awe.jlw(202309)] = awe.jlw(202335),

            // Warp Speed
            [awe.jlw(201017)] = awe.jlw(201208),

            // Shapeshift
            [awe.jlw(254637)] = awe.jlw(254647),

            // Fractal Pyramid
            [awe.jlw(257033)] = awe.jlw(256891),

            // Just Snow
            [awe.jlw(250600)] = awe.jlw(250566),

            // Spikeball
            [awe.jlw(252655)] = awe.jlw(252609),

            // Wiggle Wobble
            [awe.jlw(243182)] = awe.jlw(243147),

            // CRT Filter
            [awe.jlw(241374)] = awe.jlw(241323),

            // Lasers
            [awe.jlw(234306)] = awe.jlw(234043),

            // Simple Snow
            [awe.jlw(233401)] = awe.jlw(233061),

            // Simple Rain
            [awe.jlw(293747)] = awe.jlw(293829),

            // Color,Twist,
            [awe.jlw(286898)] = awe.jlw(286858),

            // Color Squares,
            [awe.jlw(282742)] = awe.jlw(282717),

            // Chromatic Aberration
            [awe.jlw(268311)] = awe.jlw(268503),

            // Bad Signal
            [awe.jlw(264815)] = awe.jlw(264819),

            // Toonify
            [awe.jlw(327126)] = awe.jlw(327087),

            // Supernova
            [awe.jlw(320299)] = awe.jlw(320271),

            // Strange Shapeshift
            [awe.jlw(311332)] = awe.jlw(311352),

            // Spring Bumps
            [awe.jlw(313472)] = awe.jlw(309113),

            // CUTE? Donut
            [awe.jlw(311088)] = awe.jlw(311057),

            // BW Symmetry
            [awe.jlw(303278)] = awe.jlw(303234),

            // Mirror LR
            [awe.jlw(301023)] = awe.jlw(300739),

            // Spherized
            [awe.jlw(297766)] = awe.jlw(297776),

            // Spikey Shadows
            [awe.jlw(357412)] = awe.jlw(354091),

            // Spiky Snow
            [awe.jlw(349785)] = awe.jlw(349759),

            // Glitch
            [awe.jlw(350998)] = awe.jlw(351002),

            // Flowify
            [awe.jlw(350248)] = awe.jlw(350265),

            // Hexagon Dot Grid
            [awe.jlw(345033)] = awe.jlw(344997),

            // Flying in the Distance
            [awe.jlw(340669)] = awe.jlw(340272),

            // Infinite Fruits
            [awe.jlw(335715)] = awe.jlw(335631),

            // Puzzle Solver (uses 5 inputs)
            [awe.jlw(327928)] = awe.jlw(331767),

            // Mirror Fun
            [awe.jlw(390928)] = awe.jlw(391157),

            // Bumpy Chrome
            [awe.jlw(389449)] = awe.jlw(389391),

            // Red Squares
            [awe.jlw(392768)] = awe.jlw(392757),

            // RGB Swirls
            [awe.jlw(391565)] = awe.jlw(391579),

            // Quad Cells
            [awe.jlw(385738)] = awe.jlw(385376),

            // From the Deep
            [awe.jlw(381703)] = awe.jlw(381453),

            // Tunnel Swirl
            [awe.jlw(384917)] = awe.jlw(384592),

            // Two Turn
            [awe.jlw(383757)] = awe.jlw(383574),

            // Happy Ghost
            [awe.jlw(376985)] = awe.jlw(380790),

            // Frozen Rainbow
            [awe.jlw(379206)] = awe.jlw(374769),

            // Noice
            [awe.jlw(370474)] = awe.jlw(370459),

            // Flame Mandala
            [awe.jlw(371595)] = awe.jlw(370707),

            // Slow Colours
            [awe.jlw(362277)] = awe.jlw(362255),

            // Toasty Sketch
            [awe.jlw(362637)] = awe.jlw(423780),

            // Double Look
            [awe.jlw(422837)] = awe.jlw(422786),

            // Lemon Sorbet
            [awe.jlw(394197)] = awe.jlw(394156),

            // Starburst
            [awe.jlw(395693)] = awe.jlw(395668),

            // Colour Loop
            [awe.jlw(458285)] = awe.jlw(458468),

            // Dense Stars
            [awe.jlw(452600)] = awe.jlw(452553),

            // Faded Star Field
            [awe.jlw(451110)] = awe.jlw(451076),

            // Tiny Spinning Tubes
            [awe.jlw(447334)] = awe.jlw(447296),

            // Spin Colours
            [awe.jlw(449762)] = awe.jlw(449737),

            // Colour Spin
            [awe.jlw(443708)] = awe.jlw(443398),

            // Famiclima 01
            [awe.jlw(444930)] = awe.jlw(445149),

            // Cybergrid
            [awe.jlw(440800)] = awe.jlw(436217),

            // Circular Disks
            [awe.jlw(437430)] = awe.jlw(437047),

            // Solid Copper
            [awe.jlw(430622)] = awe.jlw(430789),

            // Radial Rays
            [awe.jlw(429674)] = awe.jlw(428480),

            // Colour Swirl
            [awe.jlw(491443)] = awe.jlw(491416),

            // Mini Black Hole
            [awe.jlw(489524)] = awe.jlw(489487),

            // Tomorrow
            [awe.jlw(487189)] = awe.jlw(487422),

            // Radiocity
            [awe.jlw(485397)] = awe.jlw(485613),

            // Toon Star
            [awe.jlw(482954)] = awe.jlw(482672),

            // Equal Colours
            [awe.jlw(476650)] = awe.jlw(476581),

            // Misty Road
            [awe.jlw(472105)] = awe.jlw(472089),

            // Rainbow Ray
            [awe.jlw(468128)] = awe.jlw(468148),

            // Matrix Tubes
            [awe.jlw(470542)] = awe.jlw(470701),

            // Hypnotic Circles
            [awe.jlw(463967)] = awe.jlw(464052),

            // Tropical Paradise
            [awe.jlw(459659)] = awe.jlw(459336),

            // Lava Simplex
            [awe.jlw(522001)] = awe.jlw(522221),

            // Thunder Cloud
            [awe.jlw(520433)] = awe.jlw(520399),

            // Dark Galaxies
            [awe.jlw(517550)] = awe.jlw(517519),

            // Plasma Speed
            [awe.jlw(519004)] = awe.jlw(518643),

            // Nexus VI
            [awe.jlw(515128)] = awe.jlw(515286),

            // Aurora Flipper
            [awe.jlw(508414)] = awe.jlw(508350),

            // Melting Butter
            [awe.jlw(504008)] = awe.jlw(504026),

            // Transition Circles
            [awe.jlw(505918)] = awe.jlw(506100),

            // Radar Stripes
            [awe.jlw(503629)] = awe.jlw(503256),

            // Luminous
            [awe.jlw(502119)] = awe.jlw(502142),

            // Living Cells
            [awe.jlw(499548)] = awe.jlw(499123),

            // Lightning Web
            [awe.jlw(493045)] = awe.jlw(492309),

            // Electro Grid
            [awe.jlw(555640)] = awe.jlw(555572),

            // Space Flower
            [awe.jlw(552823)] = awe.jlw(552738),

            // Circle 12

            [awe.jlw(551414)] = awe.jlw(551388),

            // Circle 11
            [awe.jlw(546046)] = awe.jlw(545961),

            // Mix All The Colours
            [awe.jlw(547186)] = awe.jlw(542275),

            // Envy
            [awe.jlw(544226)] = awe.jlw(544203),

            // Funky Grid
            [awe.jlw(539252)] = awe.jlw(538983),

            // The Milky Way
            [awe.jlw(532500)] = awe.jlw(532723),

            // Disco Journey

            [awe.jlw(529279)] = awe.jlw(529398),

            // Colour Meld
            [awe.jlw(530433)] = awe.jlw(525635),

            // Warm Bubbles
            [awe.jlw(528218)] = awe.jlw(528132),

            // Stationary
            [awe.jlw(589302)] = awe.jlw(588830),

            // Space Tunnel
            [awe.jlw(587832)] = awe.jlw(587800),

            // Crazy In Colours
            [awe.jlw(585501)] = awe.jlw(585672),

            // Sinusoid
            [awe.jlw(578860)] = awe.jlw(578824),

            // Blackhole
            [awe.jlw(580231)] = awe.jlw(579941),

            // Smokey Gradient
            [awe.jlw(569622)] = awe.jlw(573273),

            // Particle Tunnel
            [awe.jlw(562072)] = awe.jlw(561786),

            // Prism
            [awe.jlw(564296)] = awe.jlw(564315),

            // Fractal Harmonograph
            [awe.jlw(560797)] = awe.jlw(559688),

            // Fractal Warp
            [awe.jlw(620907)] = awe.jlw(620873),

            // Fractal Flame
            [awe.jlw(615901)] = awe.jlw(615858),

            // UFOs
            [awe.jlw(618265)] = awe.jlw(618182),

            // Diène Mandalisé
            [awe.jlw(612005)] = awe.jlw(611751),

            // Immortal
            [awe.jlw(614227)] = awe.jlw(613809),

            // Sundown Sweep
            [awe.jlw(607497)] = awe.jlw(607697),

            // Creepy Lawn
            [awe.jlw(609821)] = awe.jlw(610028),

            // Raincoat
            [awe.jlw(608687)] = awe.jlw(608653),

            // Hot Jupiter
            [awe.jlw(600166)] = awe.jlw(600132),

            // CMYK Wave Field
            [awe.jlw(596885)] = awe.jlw(596601),

            // Film Flare
            [awe.jlw(591693)] = awe.jlw(591705),

            // Ripples
            [awe.jlw(590751)] = awe.jlw(590412),

            // Surging Lines
            [awe.jlw(592357)] = awe.jlw(592329),

            // Sonar
            [awe.jlw(650570)] = awe.jlw(650546),

            // Softwarez
            [awe.jlw(649251)] = awe.jlw(649460),

            // Hoops
            [awe.jlw(646896)] = awe.jlw(646837),

            // Turbulence
            [awe.jlw(642628)] = awe.jlw(642635),

            // Rotating cube in 3D
            [awe.jlw(635588)] = awe.jlw(635577),

            // Dream Fun
            [awe.jlw(631076)] = awe.jlw(631269),

            // Peanut Butter Jelly Time
            [awe.jlw(628467)] = awe.jlw(627654),

            // The Battle
            [awe.jlw(629157)] = awe.jlw(628843),

            // Rainbowise
            [awe.jlw(685180)] = awe.jlw(685067),

            // Colour Streaks
            [awe.jlw(681022)] = awe.jlw(681165),

            // Flora
            [awe.jlw(683237)] = awe.jlw(683145),

            // False Color 3D
            [awe.jlw(676443)] = awe.jlw(676415),

            // Subspace Projection
            [awe.jlw(673051)] = awe.jlw(673221),

            // Matrix Digital Rain
            [awe.jlw(674326)] = awe.jlw(674485),

            // Eruption
            [awe.jlw(671027)] = awe.jlw(670989),

            // Intro + Backdrop
            [awe.jlw(665134)] = awe.jlw(665105),

            // Particle Vortex
            [awe.jlw(667369)] = awe.jlw(667349),

            // Watergrid
            [awe.jlw(662686)] = awe.jlw(662392),

            // Atmospheric Turbine
            [awe.jlw(658595)] = awe.jlw(658285),

            // Foggy Sunset
            [awe.jlw(717611)] = awe.jlw(716891),

            // Holographic projections
            [awe.jlw(712741)] = awe.jlw(712930),

            // Plasma Fields
            [awe.jlw(709262)] = awe.jlw(708963),

            // Tunnel
            [awe.jlw(707924)] = awe.jlw(707888),

            // Cave 3001
            [awe.jlw(702122)] = awe.jlw(701174),

            // Little Buddy
            [awe.jlw(703688)] = awe.jlw(703670),

            // Cube Twist
            [awe.jlw(697516)] = awe.jlw(697493),

            // StarNest
            [awe.jlw(699579)] = awe.jlw(699549),

            // Ray traced Ground
            [awe.jlw(699012)] = awe.jlw(699028),
        };

        // Thumbnail base64 blobs by preset name.
        private static readonly System.Collections.Generic.Dictionary<string, string> s_thumbs =
            new System.Collections.Generic.Dictionary<string, string>
            {
                [awe.jlw(173212)] = awe.jlw(693355),
                [awe.jlw(167151)] = awe.jlw(739817),
                [awe.jlw(225295)] = awe.jlw(771398),
                [awe.jlw(222818)] = awe.jlw(798838),
                [awe.jlw(220804)] = awe.jlw(797312),
                [awe.jlw(210404)] = awe.jlw(843114),
                [awe.jlw(212934)] = awe.jlw(871412),
                [awe.jlw(205547)] = awe.jlw(864823),
                [awe.jlw(202309)] = awe.jlw(863944),
                [awe.jlw(201017)] = awe.jlw(911999),
                [awe.jlw(254637)] = awe.jlw(895623),
                [awe.jlw(257033)] = awe.jlw(948875),
                [awe.jlw(250600)] = awe.jlw(976747),
                [awe.jlw(252655)] = awe.jlw(972337),
                [awe.jlw(243182)] = awe.jlw(1043907),
                [awe.jlw(241374)] = awe.jlw(1035135),
                [awe.jlw(234306)] = awe.jlw(1065653),
                [awe.jlw(233401)] = awe.jlw(1102205),
                [awe.jlw(293747)] = awe.jlw(1100220),
                [awe.jlw(286898)] = awe.jlw(1131531),
                [awe.jlw(282742)] = awe.jlw(1149120),
                [awe.jlw(268311)] = awe.jlw(1229458),
                [awe.jlw(264815)] = awe.jlw(1226814),
                [awe.jlw(327126)] = awe.jlw(1247121),
                [awe.jlw(320299)] = awe.jlw(1297859),
                [awe.jlw(311332)] = awe.jlw(1293365),
                [awe.jlw(313472)] = awe.jlw(1279690),
                [awe.jlw(311088)] = awe.jlw(1311608),
                [awe.jlw(303278)] = awe.jlw(1352486),
                [awe.jlw(301023)] = awe.jlw(1438929),
            };

        /// <summary>
        /// Runs once, the first time any member of the class is used, and only after both
        /// dictionary field initializers have finished, so s_thumbs already holds its first entries
        /// when the helpers write to it. If an awe.jlw call here or in a field initializer throws,
        /// the runtime raises a TypeInitializationException. Every later use of BuiltInShaders in
        /// the same app domain then fails the same way, and there is no partial fallback.
        /// </summary>
        static BuiltInShaders()
        {
            // The five helpers only write to s_thumbs and never read it, so their order matters
            // only when two of them set the same key. In that case the later assignment wins,
            // because the indexer replaces the value instead of throwing. For example, if
            // InitThumbs1 and InitThumbs3 both set key K, GetThumbnail(K) decodes the value
            // written by InitThumbs3.
            InitThumbs1();
            // Runs after InitThumbs1 and after the field initializer, so any key it shares with
            // either of them ends up with this batch's value.
            InitThumbs2();
            InitThumbs3();
            InitThumbs4();
            // InitThumbs5 makes a single assignment, so the helpers make 121 assignments in all.
            // With the 30 initializer entries, the table holds at most 151 thumbnails, and fewer
            // if any keys repeat.
            InitThumbs5();
        }

        /// <summary>
        /// Adds a batch of thumbnails with the dictionary indexer, so an existing entry with an
        /// equal key is overwritten instead of raising the ArgumentException that Dictionary.Add
        /// would throw. The method is private and called only from the static constructor, so it
        /// runs once per app domain.
        /// </summary>
        private static void InitThumbs1()
        {
            // Each line pairs a key string with a base64 string, and the value is not decoded
            // here. A malformed payload is therefore stored without complaint and only fails
            // later, when GetThumbnail converts it.
            s_thumbs[awe.jlw(1465476)] = awe.jlw(1465494);
            s_thumbs[awe.jlw(1447432)] = awe.jlw(1447452);
            s_thumbs[awe.jlw(1498831)] = awe.jlw(1498791);
            s_thumbs[awe.jlw(1525298)] = awe.jlw(1525254);
            s_thumbs[awe.jlw(1569401)] = awe.jlw(1569352);
            s_thumbs[awe.jlw(1604531)] = awe.jlw(1604495);
            s_thumbs[awe.jlw(1595553)] = awe.jlw(1595568);
            s_thumbs[awe.jlw(1625451)] = awe.jlw(1625410);
            s_thumbs[awe.jlw(1643237)] = awe.jlw(1643249);
            s_thumbs[awe.jlw(1689072)] = awe.jlw(1689037);
            s_thumbs[awe.jlw(1677459)] = awe.jlw(1673071);
            s_thumbs[awe.jlw(1719822)] = awe.jlw(1720033);
            s_thumbs[awe.jlw(1708495)] = awe.jlw(1708506);
            s_thumbs[awe.jlw(1783061)] = awe.jlw(1783266);
            s_thumbs[awe.jlw(1829157)] = awe.jlw(1829180);
            s_thumbs[awe.jlw(1812370)] = awe.jlw(1812072);
            s_thumbs[awe.jlw(1856815)] = awe.jlw(1856772);
            s_thumbs[awe.jlw(1839639)] = awe.jlw(1839852);
            s_thumbs[awe.jlw(1893662)] = awe.jlw(1893864);
            s_thumbs[awe.jlw(1884418)] = awe.jlw(1884433);
            s_thumbs[awe.jlw(1920200)] = awe.jlw(1920216);
            s_thumbs[awe.jlw(1908478)] = awe.jlw(1908437);
            s_thumbs[awe.jlw(1944428)] = awe.jlw(1944446);
            s_thumbs[awe.jlw(1970961)] = awe.jlw(1971180);
            s_thumbs[awe.jlw(2062123)] = awe.jlw(2062082);
            s_thumbs[awe.jlw(2059484)] = awe.jlw(2059426);
            s_thumbs[awe.jlw(2047844)] = awe.jlw(2047859);
            s_thumbs[awe.jlw(2080906)] = awe.jlw(2080923);
            s_thumbs[awe.jlw(2118818)] = awe.jlw(2118844);
            s_thumbs[awe.jlw(2143963)] = awe.jlw(2143916);
        }

        /// <summary>
        /// Second batch of 30 assignments into the same s_thumbs table, with the same overwrite
        /// behaviour. It depends on InitThumbs1 only where a key repeats.
        /// </summary>
        private static void InitThumbs2()
        {
            s_thumbs[awe.jlw(2190091)] = awe.jlw(2190316);
            s_thumbs[awe.jlw(2174938)] = awe.jlw(2174899);
            s_thumbs[awe.jlw(2258506)] = awe.jlw(2258477);
            s_thumbs[awe.jlw(2232516)] = awe.jlw(2232529);
            s_thumbs[awe.jlw(2282071)] = awe.jlw(2282017);
            s_thumbs[awe.jlw(2358420)] = awe.jlw(2358114);
            s_thumbs[awe.jlw(2327957)] = awe.jlw(2327652);
            s_thumbs[awe.jlw(2379215)] = awe.jlw(2379224);
            s_thumbs[awe.jlw(2365630)] = awe.jlw(2365577);
            s_thumbs[awe.jlw(2414867)] = awe.jlw(2415085);
            s_thumbs[awe.jlw(2402123)] = awe.jlw(2402086);
            s_thumbs[awe.jlw(2452669)] = awe.jlw(2452617);
            s_thumbs[awe.jlw(2472008)] = awe.jlw(2472019);
            s_thumbs[awe.jlw(2462157)] = awe.jlw(2462172);
            s_thumbs[awe.jlw(2548483)] = awe.jlw(2548501);
            s_thumbs[awe.jlw(2606836)] = awe.jlw(2606790);
            s_thumbs[awe.jlw(2601492)] = awe.jlw(2601697);
            s_thumbs[awe.jlw(2715928)] = awe.jlw(2716151);
            s_thumbs[awe.jlw(2705149)] = awe.jlw(2705097);
            s_thumbs[awe.jlw(2736728)] = awe.jlw(2736692);
            s_thumbs[awe.jlw(2729094)] = awe.jlw(2729110);
            s_thumbs[awe.jlw(2756361)] = awe.jlw(2756580);
            s_thumbs[awe.jlw(2807366)] = awe.jlw(2807382);
            s_thumbs[awe.jlw(2830757)] = awe.jlw(2830773);
            s_thumbs[awe.jlw(2892908)] = awe.jlw(2892926);
            s_thumbs[awe.jlw(2924969)] = awe.jlw(2924941);
            s_thumbs[awe.jlw(2968292)] = awe.jlw(2968316);
            s_thumbs[awe.jlw(3006447)] = awe.jlw(3006406);
            s_thumbs[awe.jlw(3000632)] = awe.jlw(3000594);
            s_thumbs[awe.jlw(2983212)] = awe.jlw(2983173);
        }

        /// <summary>
        /// Third batch of 30 assignments, with no checks. If awe.jlw returned null as a key, the
        /// indexer would throw ArgumentNullException and abort type initialization along with it.
        /// </summary>
        private static void InitThumbs3()
        {
            // Within a batch, the order of lines matters only for a repeated key, where the later
            // assignment is the one kept.
            s_thumbs[awe.jlw(3034620)] = awe.jlw(3034580);
            s_thumbs[awe.jlw(3029054)] = awe.jlw(3029003);
            s_thumbs[awe.jlw(3078853)] = awe.jlw(3078867);
            s_thumbs[awe.jlw(3107246)] = awe.jlw(3107205);
            s_thumbs[awe.jlw(3174324)] = awe.jlw(3174331);
            s_thumbs[awe.jlw(3150714)] = awe.jlw(3150676);
            s_thumbs[awe.jlw(3242999)] = awe.jlw(3242945);
            s_thumbs[awe.jlw(3257096)] = awe.jlw(3257115);
            s_thumbs[awe.jlw(3255533)] = awe.jlw(3255550);
            s_thumbs[awe.jlw(3288453)] = awe.jlw(3288465);
            s_thumbs[awe.jlw(3327352)] = awe.jlw(3327306);
            s_thumbs[awe.jlw(3369721)] = awe.jlw(3369675);
            s_thumbs[awe.jlw(3342626)] = awe.jlw(3342646);
            s_thumbs[awe.jlw(3402752)] = awe.jlw(3402763);
            s_thumbs[awe.jlw(3390989)] = awe.jlw(3391003);
            s_thumbs[awe.jlw(3378577)] = awe.jlw(3378285);
            s_thumbs[awe.jlw(3440011)] = awe.jlw(3440027);
            s_thumbs[awe.jlw(3449070)] = awe.jlw(3449029);
            s_thumbs[awe.jlw(3534508)] = awe.jlw(3534527);
            s_thumbs[awe.jlw(3519801)] = awe.jlw(3519766);
            s_thumbs[awe.jlw(3511764)] = awe.jlw(3511714);
            s_thumbs[awe.jlw(3512984)] = awe.jlw(3512687);
            s_thumbs[awe.jlw(3507657)] = awe.jlw(3507620);
            s_thumbs[awe.jlw(3569186)] = awe.jlw(3569202);
            s_thumbs[awe.jlw(3570852)] = awe.jlw(3570859);
            s_thumbs[awe.jlw(3565321)] = awe.jlw(3565337);
            s_thumbs[awe.jlw(3558959)] = awe.jlw(3558974);
            s_thumbs[awe.jlw(3550288)] = awe.jlw(3550247);
            s_thumbs[awe.jlw(3542581)] = awe.jlw(3542532);
            s_thumbs[awe.jlw(3598046)] = awe.jlw(3598000);
        }

        /// <summary>
        /// Fourth batch of 30 assignments into s_thumbs.
        /// </summary>
        private static void InitThumbs4()
        {
            // Values stay stored as base64 text, and thumbnail bytes exist only briefly inside
            // GetThumbnail. The table's memory cost is therefore the encoded text, roughly four
            // thirds the size of each decoded image.
            s_thumbs[awe.jlw(3584098)] = awe.jlw(3584124);
            s_thumbs[awe.jlw(3627383)] = awe.jlw(3627330);
            s_thumbs[awe.jlw(3646841)] = awe.jlw(3646797);
            s_thumbs[awe.jlw(3692040)] = awe.jlw(3692059);
            s_thumbs[awe.jlw(3724402)] = awe.jlw(3724365);
            s_thumbs[awe.jlw(3714387)] = awe.jlw(3714336);
            s_thumbs[awe.jlw(3705318)] = awe.jlw(3705333);
            s_thumbs[awe.jlw(3748164)] = awe.jlw(3748170);
            s_thumbs[awe.jlw(3824137)] = awe.jlw(3824352);
            s_thumbs[awe.jlw(3801691)] = awe.jlw(3801655);
            s_thumbs[awe.jlw(3926834)] = awe.jlw(3926786);
            s_thumbs[awe.jlw(3944505)] = awe.jlw(3944460);
            s_thumbs[awe.jlw(3976695)] = awe.jlw(3976640);
            s_thumbs[awe.jlw(4014031)] = awe.jlw(4013989);
            s_thumbs[awe.jlw(3997939)] = awe.jlw(3997909);
            s_thumbs[awe.jlw(4059235)] = awe.jlw(4059250);
            s_thumbs[awe.jlw(4045781)] = awe.jlw(4045730);
            s_thumbs[awe.jlw(4034696)] = awe.jlw(4034714);
            s_thumbs[awe.jlw(4075673)] = awe.jlw(4079467);
            s_thumbs[awe.jlw(4113250)] = awe.jlw(4113221);
            s_thumbs[awe.jlw(4158308)] = awe.jlw(4158314);
            s_thumbs[awe.jlw(4152180)] = awe.jlw(4152142);
            s_thumbs[awe.jlw(4142640)] = awe.jlw(4142606);
            s_thumbs[awe.jlw(4173549)] = awe.jlw(4173554);
            s_thumbs[awe.jlw(4220624)] = awe.jlw(4220578);
            s_thumbs[awe.jlw(4309977)] = awe.jlw(4309929);
            s_thumbs[awe.jlw(4328884)] = awe.jlw(4328835);
            s_thumbs[awe.jlw(4361558)] = awe.jlw(4361505);
            s_thumbs[awe.jlw(4406924)] = awe.jlw(4406943);
            s_thumbs[awe.jlw(4398465)] = awe.jlw(4398483);
        }

        /// <summary>
        /// Holds a single assignment. Because the constructor calls it last, its entry replaces any
        /// earlier entry with the same key.
        /// </summary>
        private static void InitThumbs5()
        {
            // This is the last write to s_thumbs, so the value set here is the one GetThumbnail
            // decodes for this key.
            s_thumbs[awe.jlw(4519442)] = awe.jlw(4519650);
        }

        /// <summary>
        /// Returns the key collection of the source table, not the thumbnail table, so a preset is
        /// listed only if it has GLSL text; a name that exists only in s_thumbs never appears. The
        /// collection is a live read-only view over the dictionary rather than a snapshot. It stays
        /// stable because nothing here changes s_sources after type initialization.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> Names
            => s_sources.Keys;

        /// <summary>
        /// Null is rejected before the lookup because Dictionary.ContainsKey throws
        /// ArgumentNullException on a null key; with the short-circuit, Contains(null) simply
        /// returns false. Matching uses the default string comparer, which is ordinal and
        /// case-sensitive, so a name that differs only in letter case returns false. Only s_sources
        /// is checked, so true does not mean GetThumbnail will find an image.
        /// </summary>
        public static bool Contains(string name)
            => name != null && s_sources.ContainsKey(name);

        /// <summary>
        /// Returns a preset's fragment shader text, which is compiled together with VertexShader.
        /// VertexShader writes texc as its output varying.
        /// </summary>
        public static string GetSource(string name)
        {
            // Guards against null for the same reason as in Contains: TryGetValue would throw on a
            // null key, whereas callers of this method get null back.
            if (name == null) return null;
            // Unknown names return null rather than throwing, so a caller can test the result
            // instead of calling Contains first. For example, GetSource with a name not in the
            // table returns null, and GetSource(null) also returns null, so the caller cannot tell
            // the two cases apart.
            return s_sources.TryGetValue(name, out var src) ? src : null;
        }

        /// <summary>
        /// Decodes the stored base64 text into raw image bytes on every call, with no caching. Each
        /// call allocates a new array, and repeated calls for the same name repeat the decode work.
        /// </summary>
        public static byte[] GetThumbnail(string name)
        {
            // Returns null for a null name before the dictionary is touched, so no lookup
            // exception reaches the caller.
            if (name == null) return null;
            // A missing thumbnail is not treated as an error. Both a name that exists in s_sources
            // but has no thumbnail entry and a name unknown to both tables return null here.
            if (!s_thumbs.TryGetValue(name, out var b64)) return null;
            // Convert.FromBase64String throws FormatException if the stored text is not valid
            // base64, so a bad entry surfaces only when its thumbnail is requested, not during
            // type initialization. Each 4-character group decodes to 3 bytes, minus one byte for
            // each padding character. For example, a 400-character string with no padding gives
            // 300 bytes.
            return Convert.FromBase64String(b64);
        }
    }
}
