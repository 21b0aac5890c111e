/*
 * Checks how the view moves: panorama copies and wrapping, moves set at once or eased over frames,
 * and which commands raise the page's input and ready signals. Tests drive the viewer through Run
 * commands and single frames, then read the page and its images.
 */
using System.Text.RegularExpressions;
using System.Windows;
using HDViewSL.Example;
using Xunit;
using static HDViewSL.Tests.Viewer;

namespace HDViewSL.Tests
{
    public class ViewTests
    {
        [Theory]
        [InlineData("projection='cylindrical' thetaMin='-180' thetaMax='180'", true)]
        [InlineData("projection='sphericalTransverse' phiMin='-180' phiMax='180'", false)]
        public void PanoramaCopiesSitAPeriodApartAndPanningPastTheEdgeWraps(string projection, bool horizontal)
        {
            Host host = Start("source=" + Set("width='3000' height='2000' " + projection));
            host.Run("down 400 300");
            // Dragging 1200 pixels left and 1200 up pans far past the image's edge along either
            // axis.
            host.Run("move -800 -900");
            host.Run("up -800 -900");

            double Axis(Point p) => horizontal ? p.X : p.Y;
            Rect bounds = host.Page.LogicalBounds;
            double period = horizontal ? bounds.Width : bounds.Height;
            Point first = host.Image(1).ViewportOrigin, second = host.Image(2).ViewportOrigin;
            Assert.True(Axis(host.Page.Center) > period);
            // The two copies' origins must differ by one period less one pixel's worth of logical
            // units. The larger origin must stay within one period, which is what makes panning
            // past the edge wrap.
            Assert.Equal(period - host.Image(1).ViewportWidth / 800, Math.Abs(Axis(first) - Axis(second)), 9);
            Assert.InRange(Math.Max(Axis(first), Axis(second)), 0, period);
        }

        [Fact]
        public void CallersMoveTheViewAtOnceOrOverFrames()
        {
            Host host = Start("source=" + Set());
            int changes = 0;
            host.Page.ViewChanged += (sender, e) => changes++;

            host.Page.Zoom = 2;
            // Zoom and Center apply at once. Centring on the corner is then held back, so after
            // Settle the image's top-left corner sits at element (30, 30).
            host.Page.Center = new Point(0, 0);
            Assert.Equal(2, host.Page.Zoom);
            host.Settle();
            Assert.Equal(0, host.Image(1).ElementToLogicalPoint(new Point(30, 30)).X, 4);
            Assert.Equal(0, host.Image(1).ElementToLogicalPoint(new Point(30, 30)).Y, 4);

            host.Page.TargetZoom = 3;
            host.Page.TargetCenter = new Point(0.4, 0.3);
            // Targets ease, so one frame moves the zoom only part of the way from 2 to 3.
            Application.Current.RunFrame();
            Assert.InRange(host.Page.Zoom, 2.01, 2.99);
            host.Settle();
            Assert.Equal(3, host.Page.Zoom, 2);
            Assert.Equal(0.4, host.Page.Center.X, 3);
            Assert.Equal(0.3, host.Page.Center.Y, 3);
            // Once settled, no further frame is asked for, and each eased frame has raised
            // ViewChanged.
            Assert.False(Application.IsRenderingRequested);
            Assert.True(changes > 10);
        }

        [Fact]
        public void InputAndResizeRaiseTheirEvents()
        {
            var output = new StringWriter();
            var host = new Host(new[] { "source=" + Set() }, output);
            int inputs = 0;
            host.Page.ReceivedInput += (sender, e) => inputs++;

            foreach (string command in new[] { "key Home", "click zoomInButton", "click fullScreenButton", "down 1 1", "wheel 1 1 -120", "size 400 300" })
            {
                host.Run(command);
            }

            // Of the six commands only four raise ReceivedInput, and the output gets a second
            // "ready" on top of the one from starting.
            Assert.Equal(4, inputs);
            Assert.Equal(2, Regex.Matches(output.ToString(), "ready").Count);
        }
    }
}
