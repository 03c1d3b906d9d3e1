/*
 * Checks the host-facing helpers that need no terminal: parsing of connection strings, a factory
 * whose driver library can't be loaded, and ping.
 */
using System.Collections.Specialized;
using GarleLio;
using Xunit;

namespace Tests
{
    public class CoreTests
    {
        [Fact]
        public void ConnectionStringIsParsedIntoLowerCaseTrimmedKeysAndValues()
        {
            // Keys and values are trimmed and lowercased, an absent key reads as null, and
            // ToString writes every pair back as key=value followed by ';'.
            ConnectionStringHandler handler = new ConnectionStringHandler("Driver = BioStation; IP=127.0.0.1;port=1470");

            Assert.Equal("biostation", handler[ConnectionStringHandler.PARAM_NAME_DRIVER]);
            Assert.Equal("127.0.0.1", handler[ConnectionStringHandler.PARAM_NAME_IP]);
            Assert.True(handler.ContainsKey("port"));
            Assert.Null(handler["user"]);
            Assert.Equal("driver=biostation;ip=127.0.0.1;port=1470;", handler.ToString());
        }

        [Fact]
        public void FactoryWithoutLoadableDriversGivesNoDevice()
        {
            DeviceFactory factory = new DeviceFactory(new StringCollection { "NoSuchDriver.dll" });

            Assert.Empty(factory.DeviceTypes);
            // With no driver types loaded, both GetDevice overloads return null instead of
            // throwing.
            Assert.Null(factory.GetDevice(new ConnectionStringHandler("driver=biostation;ip=127.0.0.1")));
            Assert.Null(factory.GetDevice(null, "127.0.0.1", null));
        }

        [Fact]
        public void PingAnswersOnlyForAReachableAddress()
        {
            Assert.True(Utilities.DoPing("127.0.0.1", 1000));
            // A null address gives false rather than an exception.
            Assert.False(Utilities.DoPing(null, 1000));
        }
    }
}
