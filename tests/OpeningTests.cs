/*
 * Checks how the viewer finds and opens its image: an image set given in the source init param,
 * one in a script element on the HTML page, one in a downloaded XML file, or a Deep Zoom file
 * where the address holds no image set. Pages come from a temporary folder or a local HTTP server.
 * Each failure is checked by the message that the page state ends with.
 */
using HDViewSL.Example;
using Xunit;
using static HDViewSL.Tests.Viewer;

namespace HDViewSL.Tests
{
    public class OpeningTests
    {
        [Fact]
        public void StartOpensTheImageSetInTheSourceInitParam()
        {
            // The folder holds the tiles the first view asks for, so no tile fails to load and the
            // message stays empty.
            string folder = Folder(("page.html", "<html/>"), ("1_0_0.jpg", ""), ("1_1_0.jpg", ""));
            var output = new StringWriter();
            var host = new Host(new[] { "--page", Path.Combine(folder, "page.html"), "source=" + Set("width='512' height='256'") }, output);

            Assert.Equal(512, host.Page.ImageSet.Width);
            Assert.EndsWith("message=\"\"", host.State());
            Assert.Equal("ready" + Environment.NewLine, output.ToString());
        }

        [Theory]
        [InlineData(true, "#set", "")]
        [InlineData(false, "#set", "Cannot access HTML page to find script element with ID 'set'.")]
        [InlineData(true, "#other", "This HTML page does not contain a script element with ID 'other'.")]
        [InlineData(true, "#bad", "Error in content of script element with ID 'bad': The XML holds no imageset element.")]
        public void ScriptElementSourceOpensOrTellsWhy(bool onPage, string source, string message)
        {
            // Only the script with id 'set' holds an image set. 'bad' holds XML without one, and
            // 'other' is a div, not a script.
            string page = "<html><script type='text/xml' id='set'>" + Set("width='256' height='256'") + "</script>"
                + "<script id=\"bad\"><root/></script><div id='other'></div></html>";
            string folder = Folder(("page.html", page), ("0_0_0.jpg", ""));
            // Without --page there is no HTML page to search, which gives the second case's error.
            var args = onPage ? new[] { "--page", Path.Combine(folder, "page.html"), "source=" + source } : new[] { "source=" + source };

            Host host = Start(args);

            Assert.EndsWith("message=\"" + message + "\"", host.State());
            Assert.Equal(message == "", host.Page.ImageSet != null);
        }

        [Fact]
        public void AddressIsDownloadedAndItsEmbeddedTypePicksTheImageSet()
        {
            string xml = "<doc><imageset url='a/{l}.jpg' width='10' height='10'/><other>" + Set("width='20' height='10'") + "</other></doc>";
            using var server = new Server(("sub/page.html", "<html/>"), ("set.xml", xml));

            // The leading slash takes set.xml from the server root, not from sub/. The part after
            // // picks the other element, so the 20-pixel-wide set is used rather than the first
            // one.
            Host host = Start("--page", server.Address + "sub/page.html", "source=/set.xml//other");

            Assert.Equal(20, host.Page.ImageSet.Width);
            // Tile addresses resolve against set.xml's address, so this small image draws a single
            // tile at the server root.
            Assert.Equal(server.Address + "0_0_0.jpg", host.Image(1).DrawnTiles.Single().ToString());
        }

        [Fact]
        public void DeepZoomImageIsOpenedWhereTheAddressHoldsNoImageSet()
        {
            string dzi = "<Image TileSize='256' Overlap='1' Format='png'><Size Width='1000' Height='500'/></Image>";
            using var server = new Server(("page.html", "<html/>"), ("a.dzi", dzi));
            Host host = Start("--page", server.Address + "page.html", "source=" + Set("width='3000' height='2000' projection='cylindrical' thetaMin='0' thetaMax='360'"));

            Assert.Equal(DisplayMode.Horizontal360, host.Page.DisplayMode);
            host.Page.Source = "a.dzi";
            host.Settle();

            Assert.Null(host.Page.ImageSet);
            Assert.Equal(DisplayMode.Normal, host.Page.DisplayMode);
            Assert.Null(host.Image(2));
            // The logical height is 500 / 1000, since logical 1 is the image's width.
            Assert.Equal(0.5, host.Page.LogicalBounds.Height);
            // Level 10 is the full 1000 pixels, because ceil(log2 1000) is 10. In its 256-pixel
            // grid, tile 3_1 covers x 768 to 1000 and y 256 to 500.
            Assert.Contains(server.Address + "a_files/10/3_1.png", host.Image(1).DrawnTiles.Select(tile => tile.ToString()));
            host.Page.Zoom = 100;
            Assert.Equal(8, host.Page.Zoom);
        }

        [Theory]
        [InlineData("http", "missing.xml", "Could not open 'missing.xml'.")]
        [InlineData("file", "http://127.0.0.1:1/set.xml", "Cannot access the XML file using a 'http' URL when the HTML page is accessed using a 'file' URL.")]
        [InlineData("file", "<imageset url='{l}.jpg' width='10' height='10'/>", "Could not load image tile.")]
        public void FailuresShowAMessage(string pageScheme, string source, string message)
        {
            using var server = new Server(("page.html", "<html/>"));
            // In the http case the server does not hold missing.xml, so it answers 404. The file
            // cases either point at an http address or give tile addresses that hold no files.
            string page = pageScheme == "http" ? server.Address + "page.html" : Path.Combine(Folder(("page.html", "<html/>")), "page.html");

            Host host = Start("--page", page, "source=" + source);

            Assert.EndsWith("message=\"" + message + "\"", host.State());
        }
    }
}
