/*
 * Exercises the licence stack with an in-memory hardware id store, a file token store in a
 * per-test temp directory and a verifier whose only key is one the test generates. The tests cover
 * the demo state with no token, refusal of malformed, unknown-key and badly signed tokens,
 * importing licence files through a LicenceManager handed this service, voucher activation against
 * a refusing server, the monotonic time store, and the classification of status changes. Every
 * refusal must leave no token file behind and the state at NotActivated.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BabylonServer;
using ELM.Licensing;
using ELM.Licensing.Demo;
using ELM.Licensing.Hardware;
using ELM.Licensing.Server;
using ELM.Licensing.Tokens;
using ELM.Licensing.Verification;
using ELM.Model.Licence;
using Xunit;

namespace ELM.Tests.Licensing
{
    /// <summary>
    /// The licence check as LicenceManager joins it: file token store, cached hardware id,
    /// verifier with a monotonic store, LicenseService and LicenseActivation. The DPAPI stores
    /// can't run here, so in-memory ones stand in; the production key is a hidden string, so
    /// the verifier holds only keys the test names.
    /// </summary>
    public sealed class LicensingTests : IDisposable
    {
        /// <summary>
        /// Seeded into the hardware id store and written into every token payload, so the tokens
        /// name the same id the store holds.
        /// </summary>
        private const string HardwareId = "HW-TEST-0001";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named
        /// directory, which Dispose removes.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "elm-lic-" + Guid.NewGuid().ToString("N"));
        private readonly string m_tokenPath;
        private readonly LicenseService m_service;
        private readonly IHardwareIdProvider m_hwid;

        public LicensingTests()
        {
            m_tokenPath = Path.Combine(m_dir, "License", "token.txt");
            // The caching provider is given a store that already holds a record for HardwareId.
            m_hwid = new CachingHardwareIdProvider(new DeviceIdHardwareIdProvider(),
                new MemoryHardwareIdStore(new HardwareIdRecord { HardwareId = HardwareId }));
            // Only the public half of a fresh 2048-bit key is kept, and the private half goes with
            // signer, so no token built here can carry a valid signature and every verification in
            // these tests is a refusal.
            var publicKey = RSA.Create();
            using (var signer = RSA.Create(2048))
                publicKey.ImportParameters(signer.ExportParameters(false));
            // Registered under kid k1: a header naming k1 reaches the signature check, while any
            // other kid is an unknown key.
            var keys = new EmbeddedPublicKeyStore().Add("k1", publicKey);
            var clock = new SystemClock();
            // The verifier and the service share one SystemClock, and the high-water time store
            // lives only in memory.
            m_service = new LicenseService(new FileTokenStore(m_tokenPath), m_hwid,
                new LicenseVerifier(keys, clock, new InMemoryMonotonicTimeStore()), clock);
        }

        public void Dispose()
        {
            // Deletes recursively; the existence check covers tests that never create the
            // directory.
            if (Directory.Exists(m_dir)) Directory.Delete(m_dir, true);
        }

        [Fact]
        public void NoStoredTokenRunsAsDemoUnderTheDemoPolicy()
        {
            LicenseStatus status = m_service.Evaluate();

            Assert.Equal(LicenseState.NotActivated, status.State);
            Assert.False(status.IsLicensed);
            LicenseNarrative narrative = LicenseStatusNarrator.Describe(status, 30, DateTimeOffset.UtcNow);
            Assert.Equal(LicenseTone.Demo, narrative.Tone);
            Assert.Equal("Demo mode", narrative.Headline);

            // The demo countdown of the service's policy blacks out once its run time is over.
            var start = DateTimeOffset.UtcNow;
            var nag = new DemoNagScheduler(m_service.DemoPolicy, start);
            // The scheduler counts from start: one second short of RunTime it stays quiet and at
            // exactly RunTime it shows, so the boundary itself counts as expired.
            Assert.False(nag.ShouldShow(start + m_service.DemoPolicy.RunTime - TimeSpan.FromSeconds(1)));
            Assert.True(nag.ShouldShow(start + m_service.DemoPolicy.RunTime));
        }

        [Fact]
        public void MalformedUnknownKeyAndTamperedTokensAreRefusedWithTheirReason()
        {
            // Both signed cases below use this payload, so only the header decides which rejection
            // reason comes back.
            string payload = "{\"iss\":null,\"lic\":\"L-1\",\"hwid\":\"" + HardwareId + "\",\"iat\":0}";
            // 256 random bytes, the length of a 2048-bit RSA signature, encoded like the other
            // parts.
            string badSignature = B64(RandomNumberGenerator.GetBytes(256));

            // Text with no token structure is refused as Malformed.
            Assert.Equal(LicenseRejectionReason.Malformed, m_service.AcceptToken("not-a-token").Reason);
            Assert.Equal(LicenseRejectionReason.UnknownKey,
                m_service.AcceptToken(Token("{\"alg\":\"RS256\",\"kid\":\"other\"}", payload, badSignature)).Reason);
            // This header has no alg but names k1, so the key is found and the random signature
            // fails to verify.
            Assert.Equal(LicenseRejectionReason.BadSignature,
                m_service.AcceptToken(Token("{\"kid\":\"k1\"}", payload, badSignature)).Reason);

            // A refused token is never stored and changes nothing.
            Assert.False(File.Exists(m_tokenPath));
            Assert.Equal(LicenseState.NotActivated, m_service.Current.State);
        }

        [Fact]
        public void ALicenceFileWithAnUnsignedOrForeignTokenIsRefusedAndAnUnreadableOneIsAnError()
        {
            // LicenceManager can't be built here (its production key is hidden), so it gets the
            // service its constructor would build, with this test's key.
            var manager = (LicenceManager)RuntimeHelpers.GetUninitializedObject(typeof(LicenceManager));
            // GetUninitializedObject skips LicenceManager's constructor, so every field stays at
            // its default except m_service, which is set by reflection; the field name here must
            // match the private field exactly.
            typeof(LicenceManager).GetField("m_service", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(manager, m_service);
            string payload = "{\"lic\":\"L-1\",\"hwid\":\"" + HardwareId + "\",\"iat\":0}";
            string file = Path.Combine(m_dir, "licence.lic");
            Directory.CreateDirectory(m_dir);

            // An unsigned token with alg none and an empty signature, followed by a line break,
            // imports nothing, and importFile returns 0.
            File.WriteAllText(file, Token("{\"alg\":\"none\"}", payload, "") + "\r\n");
            Assert.Equal(0, manager.importFile(file));
            // A token naming a kid the verifier does not hold also imports nothing.
            File.WriteAllText(file, Token("{\"alg\":\"RS256\",\"kid\":\"other\"}", payload, B64(RandomNumberGenerator.GetBytes(256))));
            Assert.Equal(0, manager.importFile(file));

            Assert.False(File.Exists(m_tokenPath));
            Assert.Equal(LicenseState.NotActivated, m_service.Current.State);
            // A file that can't be read is an error for the caller to report, not "no licence imported".
            Assert.Throws<FileNotFoundException>(() => manager.importFile(Path.Combine(m_dir, "missing.lic")));
        }

        [Fact]
        public async Task VoucherAgainstTheRefusingServerIsRefusedAndStatusStays()
        {
            using var server = new RefusingLicenceServer();
            // The URL variable is saved here and restored in finally, so other tests see its
            // earlier value.
            string previous = Environment.GetEnvironmentVariable(BabylonConfig.UrlSetting);
            Environment.SetEnvironmentVariable(BabylonConfig.UrlSetting, server.BaseUrl);
            try
            {
                // The config is read after the variable is set, so the endpoint points at the
                // local refusing server.
                BabylonEndpoint endpoint = BabylonConfig.Default().ToEndpoint();
                using var http = new HttpClient();
                var activation = new LicenseActivation(new BabylonClient(http, endpoint), m_service, m_hwid);

                ActivationOutcome outcome = await activation.ActivateAsync("VELX-ABCD-EFGH-JKLM-NPQR-STUV", "user@example.com");

                // Exactly one request reaches the server, and its HTTP 403 comes back as
                // ServerError with the status code in the error text, which the notice maps to
                // Invalid.
                Assert.Equal(1, server.RequestCount);
                Assert.Equal(ActivationStatus.ServerError, outcome.Status);
                Assert.Contains("HTTP 403", outcome.Error);
                Assert.Equal(VoucherNoticeKind.Invalid, VoucherActivationNotice.ForStatus(outcome.Status));
                // A refused activation leaves the service unlicensed and writes no token.
                Assert.False(m_service.Current.IsLicensed);
                Assert.Equal(LicenseState.NotActivated, m_service.Current.State);
                Assert.False(File.Exists(m_tokenPath));
            }
            finally
            {
                Environment.SetEnvironmentVariable(BabylonConfig.UrlSetting, previous);
            }
        }

        [Fact]
        public void HighWaterMarkNeverMovesBackWhenTheClockGoesBackwards()
        {
            var later = new DateTimeOffset(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);
            var store = new InMemoryMonotonicTimeStore();

            // Advancing to an earlier time after a later one leaves the high-water mark at the
            // later time.
            store.AdvanceTo(later);
            store.AdvanceTo(later - TimeSpan.FromHours(1));

            Assert.Equal(later, store.ReadHighWater());
        }

        [Fact]
        public void StatusChangesAreClassified()
        {
            var now = DateTimeOffset.UtcNow;
            LicenseStatus unlicensed = LicenseStatus.Invalid(LicenseState.NotActivated, now);
            // TestMode counts as licensed, so going from unlicensed to TestMode is classed as
            // Activated.
            LicenseStatus licensed = LicenseStatus.TestMode(now);

            Assert.Equal(LicenseChangeKind.Activated, LicenseChangeClassifier.Classify(unlicensed, licensed));
            Assert.Equal(LicenseChangeKind.Lost, LicenseChangeClassifier.Classify(licensed, unlicensed));
            Assert.Equal(LicenseChangeKind.None, LicenseChangeClassifier.Classify(licensed, licensed));
            // With no previous status the change is None, even though the new status is
            // unlicensed.
            Assert.Equal(LicenseChangeKind.None, LicenseChangeClassifier.Classify(null, unlicensed));
            Assert.True(LicenseChangeClassifier.IsToastWorthy(LicenseChangeKind.Lost));
            // Lost raises a toast and Renewed does not.
            Assert.False(LicenseChangeClassifier.IsToastWorthy(LicenseChangeKind.Renewed));
        }

        /// <summary>
        /// Joins base64url-encoded header and payload with dots; the signature is appended as
        /// given, so a test can pass an empty one or one already encoded.
        /// </summary>
        private static string Token(string header, string payload, string signature)
            => B64(Encoding.UTF8.GetBytes(header)) + "." + B64(Encoding.UTF8.GetBytes(payload)) + "." + signature;

        /// <summary>
        /// URL-safe base64: padding is removed, and plus and slash become minus and underscore.
        /// </summary>
        private static string B64(byte[] bytes)
            => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Holds one record in a field; Write replaces it and Read returns whichever was written
        /// last.
        /// </summary>
        private sealed class MemoryHardwareIdStore : IHardwareIdStore
        {
            private HardwareIdRecord m_record;

            public MemoryHardwareIdStore(HardwareIdRecord record) => m_record = record;

            public HardwareIdRecord Read() => m_record;

            public void Write(HardwareIdRecord record) => m_record = record;
        }
    }
}
