/*
 * Runs Get_PKG_URL_Info.GetInfo against package headers and store replies served by the shared
 * Hosts server. The tests check which header layout yields which fields, where the content ID and
 * title come from, and that a missing package surfaces as an HTTP 404 WebException.
 */
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace CID_Info_Provider.Tests
{
    [Collection("Hosts")]
    public class GetInfoTests
    {
        private const string Cid = "UP0001-NPUB20000_00-GETINFO000000000";
        private readonly Hosts hosts;

        public GetInfoTests(Hosts hosts) => this.hosts = hosts;

        [Theory]
        [InlineData(0xA0, 0x109, 0x130, "Undefined")]
        [InlineData(0xC0, 0x129, 0x130, "Undefined")]
        [InlineData(0xD0, 0x109, 0x130, "GAME")]
        [InlineData(0xE0, 0x2FD, 0x130, "Undefined")]
        [InlineData(0xF0, 0x129, 0x150, "GAME")]
        public void LayoutBytePicksVersionsInstallFolderAndLicense(byte layout, int versionOffset, int installOffset, string installDirectory)
        {
            // Of these layouts, only 0xD0 and 0xF0 find "GAME", with the install folder at 0x130
            // and 0x150. In every row, the bytes 0x03 0x55 at versionOffset come back as "03.55",
            // and 0x01 three bytes further on comes back as "01.00". Size 1536 is the 0x600-byte
            // package, and 7 and 2 are the item count and license bytes that Package writes.
            string link = hosts.Put(Cid + ".pkg", Hosts.Package(Cid, layout, versionOffset, installOffset));

            Get_PKG_URL_Info.PKG_Information pi = new Get_PKG_URL_Info().GetInfo(link);

            Assert.Equal(new object[] { Cid, 1536UL, 7U, (byte)2, "03.55", "01.00", "Undefined", installDirectory },
                new object[] { pi.cid, pi.size, pi.FilesAndFolders, pi.license, pi.ps3SystemVersion, pi.packageVersion, pi.appVersion, pi.installDirectory });
        }

        [Fact]
        public void OtherLayoutLeavesVersionsEmpty()
        {
            // With layout 0xB0, the three versions come back as empty strings rather than null.
            string link = hosts.Put(Cid + ".pkg", Hosts.Package(Cid, 0xB0));

            Get_PKG_URL_Info.PKG_Information pi = new Get_PKG_URL_Info().GetInfo(link);

            Assert.Equal(new[] { "", "", "", "Undefined" }, new[] { pi.ps3SystemVersion, pi.packageVersion, pi.appVersion, pi.installDirectory });
        }

        [Fact]
        public void PspHeaderHasItsContentIdAt64()
        {
            byte[] header = new byte[0x400];
            // This header starts with a different four-byte signature from the one Package writes,
            // so the content ID is expected at 64 and no PS3 version is filled in.
            new byte[] { 0x7F, 0x43, 0x4E, 0x54 }.CopyTo(header, 0);
            Encoding.ASCII.GetBytes(Cid).CopyTo(header, 64);

            Get_PKG_URL_Info.PKG_Information pi = new Get_PKG_URL_Info().GetInfo(hosts.Put("psp.pkg", header));

            Assert.Equal(Cid, pi.cid);
            Assert.Null(pi.ps3SystemVersion);
        }

        [Theory]
        [InlineData("_1.pkg")]
        [InlineData("_01.pkg")]
        [InlineData("_12.pkg")]
        public void SplitPartTakesTheContentIdFromTheLink(string suffix)
        {
            const string partCid = "UP0001-NPUB20000_00-SPLITPART0000000";
            // The header holds Cid, but a link ending in _N.pkg with one or two digits takes its
            // content ID from the file name instead.
            string link = hosts.Put(partCid + suffix, Hosts.Package(Cid));

            Assert.Equal(partCid, new Get_PKG_URL_Info().GetInfo(link).cid);
        }

        [Fact]
        public void KnownContentIdAndSizeSkipHeaderAndSizeRequests()
        {
            // Passing the content ID and size means the missing file is never fetched, so no 404
            // is thrown; the license then reads 69 and the versions stay null.
            Get_PKG_URL_Info.PKG_Information pi = new Get_PKG_URL_Info().GetInfo("http://pkg.test/missing.pkg", Cid, 1234);

            Assert.Equal(new object[] { Cid, 1234UL, (byte)69, null }, new object[] { pi.cid, pi.size, pi.license, pi.ps3SystemVersion });
        }

        [Fact]
        public void TitleComesFromStoreThenUpdateXmlThenContentId()
        {
            string[] cids = { "UP0001-NPUB20001_00-TITLENAME0000000", "UP0001-NPUB20002_00-PARENTNAME000000",
                "UP0001-NPUB20003_00-UPDATEXML0000000", "UP0001-NPUB20004_00-NOWHERE000000000" };
            hosts.Put(Hosts.Container + "US/en/999/" + cids[0], "{\"title_name\":\"Title\",\"parent_name\":\"Parent\"}");
            hosts.Put(Hosts.Container + "US/en/999/" + cids[1], "{\"parent_name\":\"Parent\"}");
            hosts.Put("tpl/np/NPUB20003/NPUB20003-ver.xml", "<titlepatch><tag><package><paramsfo><TITLE>Update</TITLE></paramsfo></package></tag></titlepatch>");

            // The expected titles show the order of sources: title_name from the store container,
            // then parent_name, then TITLE from the update XML named by the ID's middle part, and
            // last the ID's final segment.
            Assert.Equal(new[] { "Title", "Parent", "Update", "NOWHERE000000000" },
                cids.Select(cid => new Get_PKG_URL_Info().GetInfo("http://pkg.test/missing.pkg", cid, 1).title));
        }

        [Fact]
        public void MissingPackageThrows404()
        {
            // GetInfo lets the failed download propagate, and the WebException carries the
            // HttpWebResponse with its status.
            WebException e = Assert.Throws<WebException>(() => new Get_PKG_URL_Info().GetInfo("http://pkg.test/missing.pkg"));

            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
        }
    }
}
