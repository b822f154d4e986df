using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using ELM.Model.RemoteAccess;
using ELM.Model.RemoteAccess.Routes;
using ELM.Model.Sentry;
using Xunit;

namespace ELM.Tests.Remote
{
    /// <summary>
    /// The Sentry service mounted on the portal as Console registers it; its rule list answers a signed-in user.
    /// The route's own path is a hidden string (awe.jlw), read here through the program's own call.
    /// </summary>
    public class SentryRoutesTests
    {
        [Fact]
        public async Task RulesRouteListsTheStoredRules()
        {
            (HttpStatusCode status, string body) = await GetRules(licensed: true);

            Assert.Equal(HttpStatusCode.OK, status);
            using var doc = JsonDocument.Parse(body);
            Assert.Equal("Hot", doc.RootElement[0].GetProperty("name").GetString());
        }

        [Fact]
        public async Task SentryIsNotMountedWithoutTheLicenceForIt()
        {
            (HttpStatusCode status, _) = await GetRules(licensed: false);

            Assert.Equal(HttpStatusCode.NotFound, status);
        }

        /// <summary>Reads the rule list as a signed-in user; <paramref name="licensed"/> is the service's licence check.</summary>
        private static Task<(HttpStatusCode, string)> GetRules(bool licensed)
        {
            var rules = new RuleStore();
            rules.AddOrUpdateRule(new SentryRule { Name = "Hot", Threshold = 60, Comparison = ThresholdComparison.Above });
            return PortalService.Get("sentry", audit => new RemoteServiceDescriptor("sentry", "Sentry", "RDM monitoring and alerts", () => licensed,
                group => SentryRoutes.Map(group, new SentryRoutesContext { Rules = rules, Audit = audit }), "sentry"),
                "/api/sentry/" + awe.jlw(143863));
        }
    }
}
