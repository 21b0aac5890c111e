/*
 * Drives the viewer through keys, toolbar buttons, dragging and the wheel, and checks the zoom and
 * centre that result. Pans are measured in element pixels by dividing logical moves by Pixel.
 * Eased moves stop short, so they are compared within Settled.
 */
using System.Windows;
using HDViewSL.Example;
using Xunit;
using static HDViewSL.Tests.Viewer;

namespace HDViewSL.Tests
{
    public class NavigationTests
    {
        // The image's middle: 3000 × 2000 padded to 4096 in logical units.
        const double MiddleX = 1500.0 / 4096, MiddleY = 1000.0 / 4096;

        // Easing stops once a frame moves less than a quarter pixel, up to 2.5 pixels short.
        const double Settled = 2.5;

        /// <summary>
        /// Gives logical units per element pixel: the viewport width spread over the 800-pixel-wide
        /// view. It turns a logical move into a pixel count.
        /// </summary>
        static double Pixel(Host host) => host.Image(1).ViewportWidth / 800;

        [Fact]
        public void KeysPanZoomShowAllAndToggleFullScreenOnceAnImageIsOpen()
        {
            // With no source, no image is open, so PageUp must leave the zoom as it was.
            Host closed = Start();
            double zoom = closed.Page.Zoom;
            closed.Run("key PageUp");
            Assert.Equal(zoom, closed.Page.Zoom);

            Host host = Start("source=" + Set());
            host.Run("key PageUp");
            Assert.Equal(1.2, host.Page.Zoom, 2);
            // A key with no name but platform code 187 is expected to zoom in by the same 1.2
            // step, so 1.2 × 1.2 gives 1.44.
            host.Run("key Unknown 187");
            Assert.Equal(1.44, host.Page.Zoom, 2);
            Assert.Equal(MiddleX, host.Page.Center.X, 3);
            double x = host.Page.Center.X, pixel = Pixel(host);
            host.Run("key Left");
            // Left moves the centre towards smaller X by about 50 element pixels.
            Assert.Equal(50, (x - host.Page.Center.X) / pixel, Settled);
            host.Run("key Home");
            Assert.Equal(1, host.Page.Zoom, 2);
            Assert.Equal(MiddleX, host.Page.Center.X, 3);
            Assert.Contains("full=true", host.Run("key F"));
        }

        [Fact]
        public void ButtonsZoomShowAllAndToggleFullScreen()
        {
            Host host = Start("source=" + Set());
            host.Run("click zoomInButton");
            Assert.Equal(1.2, host.Page.Zoom, 2);
            host.Run("key Right");
            host.Run("click homeButton");
            Assert.Equal(MiddleX, host.Page.Center.X, 3);
            host.Run("click zoomOutButton");
            Assert.Equal(1, host.Page.Zoom, 2);

            Assert.Contains("full=true toolbar=0.5000 tip=\"Exit full screen (Esc)\"", host.Run("click fullScreenButton"));
            Assert.Contains("full=false toolbar=0.5000 tip=\"Enter full screen (F)\"", host.Run("click fullScreenButton"));
        }

        [Fact]
        public void DraggingPans()
        {
            Host host = Start("source=" + Set());
            // Zoom 2 makes the image larger than the view, so the pan has room to move. Settle
            // lets the zoom take hold before the start centre is read.
            host.Page.Zoom = 2;
            host.Settle();
            Point center = host.Page.Center;
            double pixel = Pixel(host);

            host.Run("down 400 300");
            host.Run("move 300 250");
            host.Run("up 300 250");
            // The drag moves the pointer 100 left and 50 up, so the centre moves 100 right and 50
            // down. This move after the button is up must not pan again.
            host.Run("move 200 200");

            Assert.Equal(100, (host.Page.Center.X - center.X) / pixel, Settled);
            Assert.Equal(50, (host.Page.Center.Y - center.Y) / pixel, Settled);
        }

        [Fact]
        public void WheelZoomsAboutThePointer()
        {
            Host host = Start("source=" + Set());
            host.Run("click zoomInButton");
            // The logical point under the pointer is read before and after the wheel step. Zooming
            // about the pointer must keep it in place while the zoom goes from 1.2 to 1.44.
            Point before = host.Image(1).ElementToLogicalPoint(new Point(600, 200));

            host.Run("wheel 600 200 120");

            Assert.Equal(1.44, host.Page.Zoom, 2);
            Point after = host.Image(1).ElementToLogicalPoint(new Point(600, 200));
            Assert.Equal(before.X, after.X, 3);
            Assert.Equal(before.Y, after.Y, 3);
        }

        // The most is 2 image pixels to an element pixel: 2 × 3000 / 800, or 2 × 3000 / 1500.
        [Fact]
        public void ZoomStaysWithinItsLimits()
        {
            Host host = Start("source=" + Set());
            // Zoom 1 is the lower limit, so zooming out from it leaves 1.
            host.Run("key PageDown");
            Assert.Equal(1, host.Page.Zoom);

            host.Page.Zoom = 100;
            Assert.Equal(7.5, host.Page.Zoom);
            host.Run("size 1500 1000");
            Assert.Equal(4, host.Page.Zoom, 2);
        }

        // At zoom 1 the image is 760 × 507 pixels: shorter than the view less its 30-pixel
        // margins, so centred, and wider, so its edges are held at the margin.
        [Fact]
        public void SmallImageStaysCentredAndLargeOneKeepsItsEdgeAtTheMargin()
        {
            Host host = Start("source=" + Set());
            // Up cannot move an image that is centred vertically. Left stops where the image's
            // left edge, logical 0, sits at element x 30.
            host.Run("key Up");
            host.Run("key Left");

            Assert.Equal(MiddleY, host.Page.Center.Y, 4);
            Assert.Equal(0, host.Image(1).ElementToLogicalPoint(new Point(30, 0)).X, 4);
        }

        [Fact]
        public void ToolbarBrightensUnderTheMouse()
        {
            Host host = Start("source=" + Set());

            // The toolbar's opacity goes to full under the mouse and back to half once the mouse
            // leaves.
            Assert.Contains("toolbar=1.0000", host.Run("enter toolbar"));
            Assert.Contains("toolbar=0.5000", host.Run("leave toolbar"));
        }
    }
}
