/*
 * Checks how image set XML is read and drawn: which tiles the first view asks for, which
 * projections make the viewer repeat the image in a second copy, and the message the parser gives
 * for each kind of bad input. Each viewer test starts on an inline image set built by Set and
 * reads the result back from the page and its images.
 */
using Xunit;
using static HDViewSL.Tests.Viewer;

namespace HDViewSL.Tests
{
    public class ImageSetTests
    {
        // At zoom 1 in 800 × 600 the image takes 740 pixels, so level 2, 750 × 500: columns 0-2, rows 0-1.
        [Theory]
        [InlineData("upperLeft")]
        [InlineData("lowerLeft")]
        public void ViewDrawsTheTilesThatHoldTheImage(string origin)
        {
            var host = Start("source=" + Set("width='3000' height='2000' origin='" + origin + "'"));

            // Tile addresses are cut to file names and both lists are sorted, so the check ignores
            // the order the tiles were drawn in. Both origins must give the same six tiles.
            var drawn = host.Image(1).DrawnTiles.Select(tile => Path.GetFileName(((Uri)tile).LocalPath)).Order();
            var expected = from c in Enumerable.Range(0, 3) from r in Enumerable.Range(0, 2) select $"2_{c}_{r}.jpg";
            Assert.Equal(expected.Order(), drawn);
        }

        [Theory]
        [InlineData("projection='Cylindrical' thetaMin='-180' thetaMax='179.8'", DisplayMode.Horizontal360)]
        [InlineData("projection='sphericalTransverse' phiMin='0' phiMax='360' origin='lowerLeft'", DisplayMode.Vertical360)]
        [InlineData("projection='spherical' thetaMin='0' thetaMax='359.5'", DisplayMode.Normal)]
        public void ProjectionSpanningAFullTurnRepeatsTheImage(string projection, DisplayMode mode)
        {
            var host = Start("source=" + Set("width='3000' height='2000' " + projection));

            Assert.Equal(mode, host.Page.DisplayMode);
            // A second image exists only in the two 360 modes. The third case spans 359.5 degrees
            // and is expected to stay Normal.
            Assert.Equal(mode != DisplayMode.Normal, host.Image(2) != null);
            Assert.NotEmpty(host.Image(1).DrawnTiles);
        }

        [Theory]
        [InlineData("not an image set", "Data at the root level is invalid")]
        [InlineData("<Image TileSize='256'/>", "The XML holds no imageset element.")]
        [InlineData("<imageset width='10' height='10'/>", "The imageset element has no 'url' attribute.")]
        [InlineData("<imageset url='a' width='10' height='ten'/>", "The 'height' attribute of the imageset element is not a number: 'ten'.")]
        [InlineData("<imageset url='a' width='10' height='10' projection='flat'/>", "Unknown projection 'flat'.")]
        public void ParseTellsWhyItReadsNoImageSet(string xml, string message)
        {
            var parser = new Parser();

            Assert.False(parser.Parse(xml, new Uri("file:///images/"), null));
            // StartsWith leaves room for text after the expected start, such as the line and
            // position that the XML parser adds to its own message.
            Assert.StartsWith(message, parser.ErrorMessage);
        }
    }
}
