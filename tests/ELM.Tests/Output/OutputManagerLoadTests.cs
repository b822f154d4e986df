using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using ELM.Model;
using ELM.Model.Output;
using Xunit;

namespace ELM.Tests.Output
{
    /// <summary>
    /// Loading a project's universe addresses. OutputManager's constructor builds the KiNet servers,
    /// whose Windows Forms timer does not load here, so the load runs on an instance built without it.
    /// </summary>
    public class OutputManagerLoadTests
    {
        [Fact]
        public void AKiNetUniverseSavedWithTheDefaultPortLoadsBackToIt()
        {
            var config = new OutputManager.UniverseOutputConfig { UniverseType = StripFixture.EDMXUniverseType.KiNetV2 };
            config.Port = 5;
            // Universes at the default port and address are left out of the file.
            var doc = new XmlDocument();
            XmlNode universes = doc.AppendChild(doc.CreateElement("universes"));
            var manager = (OutputManager)RuntimeHelpers.GetUninitializedObject(typeof(OutputManager));

            typeof(OutputManager).GetMethod("loadOutputConfig", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(manager, new object[] { new[] { config }, universes });

            Assert.Equal(OutputManager.UniverseOutputConfig.DEFAULT_PORT, config.Port);
        }
    }
}
