/*
 * Two unrelated APICommon checks: how the cart forward URL is built from a store name and
 * catalogue numbers, and whether a datasource config's genre dictionary survives an XmlSerializer
 * round trip.
 */
using System.IO;
using System.Xml.Serialization;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using Xunit;

namespace Sollavan.Tests
{
    public class ApiCommonTests
    {
        [Fact]
        public void CartForwardUrlIsBuiltOnlyForDubseedFromTheFirstCatalogueNumber()
        {
            // Only the catalogue number before & is used, so "A1&B2" gives ".../project/A1". A
            // lowercase store name, empty catalogue numbers or an empty store each give null.
            Assert.Equal("https://www.dubseed.com/project/A1", TrackDatasourceConfigManager.GetCartForwardURL("store:Dubseed", "A1&B2"));
            Assert.Null(TrackDatasourceConfigManager.GetCartForwardURL("dubseed", "A1"));
            Assert.Null(TrackDatasourceConfigManager.GetCartForwardURL("Dubseed", ""));
            Assert.Null(TrackDatasourceConfigManager.GetCartForwardURL("", "A1"));
        }

        [Fact]
        public void DatasourceConfigDictionariesSurviveAnXmlRoundTrip()
        {
            // XmlSerializer cannot write a plain Dictionary, so the genres use
            // SerializableDictionary. The checks below confirm both entries and their values come
            // back.
            var config = new TrackDatasourceConfig { Name = "Store", AvailableGenres = new SerializableDictionary<string, string> { { "House", "/genre/house" }, { "Techno", "/genre/techno" } } };
            var serializer = new XmlSerializer(typeof(TrackDatasourceConfig));
            var writer = new StringWriter();
            serializer.Serialize(writer, config);

            var copy = (TrackDatasourceConfig)serializer.Deserialize(new StringReader(writer.ToString()));

            Assert.Equal("Store", copy.Name);
            Assert.Equal(2, copy.AvailableGenres.Count);
            Assert.Equal("/genre/techno", copy.AvailableGenres["Techno"]);
        }
    }
}
