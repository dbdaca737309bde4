/*
 * Checks Check_WebStore against the shared Hosts server. A content ID whose store container
 * answers should give the web page link and the container URL, along with the language flag; a
 * failing ID gives its error text in both slots.
 */
using Xunit;

namespace CID_Info_Provider.Tests
{
    [Collection("Hosts")]
    public class CheckWebStoreTests
    {
        private readonly Hosts hosts;

        public CheckWebStoreTests(Hosts hosts) => this.hosts = hosts;

        [Theory]
        [InlineData("UP0001-NPUB30000_00-USSTORE000000000", "US/en", "en-us", true)]
        [InlineData("EP0001-NPEB30000_00-GERMANSTORE00000", "DE/de", "de-de", false)]
        [InlineData("JP0001-NPJB30000_00-JAPANSTORE000000", "JP/ja", "ja-jp", false)]
        public void FirstStoreThatAnswersGivesThePageAndLanguage(string cid, string container, string page, bool english)
        {
            // The expected second element is the container URL on the store host. Put returns a
            // pkg.test link, but the server answers the same path on any host.
            string json = "https://store.playstation.com/" + Hosts.Container + container + "/999/" + cid;
            hosts.Put(Hosts.Container + container + "/999/" + cid, "{}");
            Check_WebStore cw = new Check_WebStore();

            Assert.Equal(new[] { "https://store.playstation.com/#!/" + page + "/cid=" + cid, json }, cw.GetStoreLink(cid));
            Assert.Equal(english, cw.IsEnglish);
        }

        [Theory]
        [InlineData("UP0001-NPUB30001_00-NOSTORE000000000", " not found (HTTP error 404)")]
        [InlineData("FP0001-NPFB30001_00-UNKNOWNREGION000", " is invalid or belongs to an unknown region (Unknown Region)")]
        public void FailureGivesTheTextCallersMatch(string cid, string text)
        {
            Assert.Equal(new[] { cid + text, cid + text }, new Check_WebStore().GetStoreLink(cid));
        }
    }
}
