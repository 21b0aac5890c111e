using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Browser;
using System.Xml.Linq;
using System.Linq;

namespace HDViewSL
{
    public partial class Page : System.Windows.Controls.UserControl
    {
        const double DefaultMaxPixelMagnification = 2.0;
        const double DefaultMaxZoom = 8.0;
        const double DefaultMinZoom = 1.0;
        const double ZoomChangeFactor = 1.2;
        const double MinEmptyMargin = 5;
        /// <summary>
        /// emptyMargin is 5% of the element's shorter side and at least 5 pixels, so an 800 × 600
        /// element gets 30.
        /// </summary>
        const double EmptyMarginFraction = 0.05;
        const double AngleToleranceFor360 = 0.3; // maximum number of degrees a cylindrical or spherical image can be off from 360

        const double DragCoefficient = 0.9;
        /// <summary>
        /// These thresholds end easing: a quarter pixel of center movement and a 0.01% relative
        /// change in zoom.
        /// </summary>
        const double PixelChangeThreshold = 0.25;
        const double ZoomChangeThreshold = 0.0001;

        public event EventHandler Ready;
        public event EventHandler ReceivedInput;
        public event EventHandler ViewChanged;

        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        public double ImageAspectRatio
        {
            get { return imageAspectRatio; }
            private set
            {
                // Recompute the viewport scale and re-render.
                imageAspectRatio = value;
                isViewportScaleOutdated = true;
                IsRenderNeeded = true;
            }
        }

        string source;
        public string Source
        {
            get => source;
            set
            {
                // Every assignment reloads, even one that repeats the current value.
                source = value;
                ProcessSourceChange();
            }
        }

        public Point Center
        {
            get => currentCenter;
            set
            {
                // Set the current and target center to given value.
                value = ClosestPoint(value);
                // This value is applied immediately, so it is clamped now against currentZoom.
                // TargetCenter instead leaves clamping to the next frame.
                value = ClampCenter(value, currentZoom);
                if (currentCenter != value)
                {
                    currentCenter = targetCenter = value;
                    IsRenderNeeded = true;
                }
            }
        }

        public double Zoom
        {
            get => currentZoom;
            set
            {
                // Set the current and target zoom to given value.
                value = ClampZoom(value);
                if (currentZoom != value)
                {
                    currentZoom = targetZoom = value;
                    // The allowed range for the center depends on zoom, so the center is
                    // re-clamped for the new zoom.
                    currentCenter = targetCenter = ClampCenter(currentCenter, currentZoom);
                    IsRenderNeeded = true;
                }
            }
        }

        public Point TargetCenter
        {
            get => targetCenter;
            set
            {
                // Set the target center to given value.
                value = ClosestPoint(value);
                if (targetCenter != value)
                {
                    targetCenter = value;
                    // The new target is clamped against targetZoom on the next rendering frame,
                    // not here.
                    isTargetCenterOutdated = true;
                    IsRenderNeeded = true;
                }
            }
        }

        public double TargetZoom
        {
            get => targetZoom;
            set
            {
                // Set the target zoom to given value.
                value = ClampZoom(value);
                if (targetZoom != value)
                {
                    targetZoom = value;
                    // A new zoom changes where the target center may lie, so the target center is
                    // re-clamped on the next frame.
                    isTargetCenterOutdated = true;
                    IsRenderNeeded = true;
                }
            }
        }

        public Rect LogicalBounds { get; private set; }

        public HDViewImageSet ImageSet { get; private set; }

        DisplayMode displayMode = DisplayMode.Normal;
        public DisplayMode DisplayMode
        {
            get => displayMode;
            set
            {
                displayMode = value;
                if (displayMode == DisplayMode.Normal)
                {
                    // Remove the second image.
                    layoutRoot.Children.Remove(multiScaleImage2);
                }
                else if (!layoutRoot.Children.Contains(multiScaleImage2))
                {
                    // Add the second image just before the first image.
                    int index = layoutRoot.Children.IndexOf(multiScaleImage);
                    // The second copy exists only in the 360 modes. Render decides which copy is
                    // on top through ZIndex.
                    layoutRoot.Children.Insert(index, multiScaleImage2);
                }

                minZoom = DefaultMinZoom;
                // The 360 modes change how viewportScale is computed, so it is recomputed on the
                // next frame.
                isViewportScaleOutdated = true;
                IsRenderNeeded = true;
            }
        }

        public Color BackgroundColor
        {
            get => ((SolidColorBrush)layoutRoot.Background).Color;
            set => layoutRoot.Background = new SolidColorBrush(value);
        }

        public Color ForegroundColor
        {
            get => ((SolidColorBrush)messageTextBlock.Foreground).Color;
            set => messageTextBlock.Foreground = new SolidColorBrush(value);
        }

        private bool isRenderNeeded = false;
        public bool IsRenderNeeded
        {
            get { return isRenderNeeded; }
            private set
            {
                // If the value is changing, handle the CompositionTarget.Rendering
                // event; subscribe to it when IsRenderNeeded becomes true, and
                // unsubscribe from it when IsRenderNeeded becomes false.
                if (isRenderNeeded != value)
                {
                    isRenderNeeded = value;
                    // Subscribing only on a change from false to true keeps the handler from being
                    // attached twice. The rendering handler sets this back to false once the view
                    // settles.
                    if (isRenderNeeded)
                    {
                        CompositionTarget.Rendering += new EventHandler(CompositionTarget_Rendering);
                    }
                    else
                    {
                        // A new delegate for the same instance method compares equal, so this
                        // removes the one added above.
                        CompositionTarget.Rendering -= new EventHandler(CompositionTarget_Rendering);
                    }
                }
            }
        }

        double minZoom = DefaultMinZoom, maxZoom = DefaultMaxZoom, maxPixelMagnification = DefaultMaxPixelMagnification;

        Point currentCenter;
        double currentZoom;
        Point targetCenter;
        double targetZoom;
        bool isViewportInitialized = false;

        double elementWidth;
        double elementHeight;
        double imageAspectRatio;
        double viewportScale = 1.0;
        bool isViewportScaleOutdated = false;
        bool isTargetCenterOutdated = false;

        Point mousePosition;
        bool isDragging;
        bool isOpen = false;
        double emptyMargin = 10;

        WebClient webClient;
        MultiScaleImage multiScaleImage2 = new MultiScaleImage();

        // Constructor.
        public Page()
        {
            // Required to initialize variables.
            InitializeComponent();

            // Disable the built-in spring animation.
            multiScaleImage.UseSprings = false;
            multiScaleImage2.UseSprings = false;

            // Register event handlers.
            KeyDown += new KeyEventHandler(Page_KeyDown);
            homeButton.Click += new RoutedEventHandler(HomeButton_Click);
            zoomInButton.Click += new RoutedEventHandler(ZoomInButton_Click);
            zoomOutButton.Click += new RoutedEventHandler(ZoomOutButton_Click);
            fullScreenButton.Click += new RoutedEventHandler(FullScreenButton_Click);
            toolbar.MouseEnter += new MouseEventHandler(Toolbar_MouseEnter);
            toolbar.MouseLeave += new MouseEventHandler(Toolbar_MouseLeave);

            multiScaleImage.ImageOpenFailed += new EventHandler<ExceptionRoutedEventArgs>(MultiScaleImage_ImageOpenFailed);
            multiScaleImage.ImageFailed += new RoutedEventHandler(MultiScaleImage_ImageFailed);
            multiScaleImage.ImageOpenSucceeded += new RoutedEventHandler(MultiScaleImage_ImageOpenSucceeded);
            multiScaleImage.SizeChanged += new SizeChangedEventHandler(MultiScaleImage_SizeChanged);
            multiScaleImage.MouseLeftButtonDown += new MouseButtonEventHandler(MultiScaleImage_MouseLeftButtonDown);
            multiScaleImage2.MouseLeftButtonDown += new MouseButtonEventHandler(MultiScaleImage_MouseLeftButtonDown);
            multiScaleImage.MouseMove += new MouseEventHandler(MultiScaleImage_MouseMove);
            multiScaleImage2.MouseMove += new MouseEventHandler(MultiScaleImage_MouseMove);
            multiScaleImage.MouseLeftButtonUp += new MouseButtonEventHandler(MultiScaleImage_MouseLeftButtonUp);

            new MouseWheelHelper(multiScaleImage).MouseWheel += new EventHandler<MouseWheelEventArgs>(MultiScaleImage_MouseWheel);
            new MouseWheelHelper(multiScaleImage2).MouseWheel += new EventHandler<MouseWheelEventArgs>(MultiScaleImage_MouseWheel);
        }

        private void Page_KeyDown(object sender, KeyEventArgs e)
        {
            if (!e.Handled && isOpen)
            {
                switch (e.Key)
                {
                    case Key.F:
                        ToggleFullScreen();
                        break;
                    case Key.Home:
                        ShowAll();
                        break;
                    case Key.Left:
                        // Pan subtracts its deltas from the center, so +50 moves the view 50
                        // pixels to the left.
                        Pan(+50, 0);
                        break;
                    case Key.Up:
                        Pan(0, +50);
                        break;
                    case Key.Right:
                        Pan(-50, 0);
                        break;
                    case Key.Down:
                        Pan(0, -50);
                        break;
                    case Key.PageUp:
                    case Key.Add:
                        ZoomIn();
                        break;
                    case Key.PageDown:
                    case Key.Subtract:
                        ZoomOut();
                        break;
                    case Key.Unknown:
                        if (e.PlatformKeyCode == 187) // '+' key
                        {
                            ZoomIn();
                        }
                        else if (e.PlatformKeyCode == 189) // '-' key
                        {
                            ZoomOut();
                        }
                        break;
                }
                InvokeHandler(ReceivedInput);
                // While an image is open, every key, recognized or not, is marked handled and
                // reported as input.
                e.Handled = true;
            }
        }

        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            InvokeHandler(ReceivedInput);
            ShowAll();
        }

        private void ZoomInButton_Click(object sender, RoutedEventArgs e)
        {
            InvokeHandler(ReceivedInput);
            ZoomIn();
        }

        private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            InvokeHandler(ReceivedInput);
            ZoomOut();
        }

        private void FullScreenButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleFullScreen();
        }

        private void Toolbar_MouseEnter(object sender, MouseEventArgs e)
        {
            // The state names must match the VisualState names declared in the XAML.
            VisualStateManager.GoToState(this, "MouseOverToolbar", true);
        }

        private void Toolbar_MouseLeave(object sender, MouseEventArgs e)
        {
            VisualStateManager.GoToState(this, "Normal", true);
        }

        /// <summary>
        /// A failed tile only shows the message; the image stays open and keeps responding to
        /// input.
        /// </summary>
        private void MultiScaleImage_ImageFailed(object sender, RoutedEventArgs e)
        {
            ShowMessage("Could not load image tile.");
        }

        private void MultiScaleImage_ImageOpenFailed(object sender, ExceptionRoutedEventArgs e)
        {
            ShowMessage(string.Format(CultureInfo.CurrentCulture, "Could not open '{0}'.", Source));
        }

        private void MultiScaleImage_ImageOpenSucceeded(object sender, RoutedEventArgs e)
        {
            isOpen = true;
            // This is reset so the first frame jumps to the new view instead of easing from the
            // previous image's view.
            isViewportInitialized = false;
            messageTextBlock.Visibility = Visibility.Collapsed;

            // NaN marks a Deep Zoom source. Its aspect ratio comes from the loaded image, and its
            // bounds are 1 logical unit wide.
            if (double.IsNaN(ImageAspectRatio))
            {
                ImageAspectRatio = multiScaleImage.AspectRatio;
                LogicalBounds = new Rect(0, 0, 1, 1 / ImageAspectRatio);
            }

            UpdateMaxZoom();
            ShowAll();

            // Ready waits for a sized element. Otherwise MultiScaleImage_SizeChanged raises it,
            // and it does so again on every resize while an image is open.
            if (elementWidth > 0 && elementHeight > 0)
            {
                InvokeHandler(Ready);
            }
        }

        private void MultiScaleImage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            elementWidth = e.NewSize.Width;
            elementHeight = e.NewSize.Height;
            UpdateMaxZoom();

            // Update the tolerance that controls when zoomed-out images are centered.
            emptyMargin = Math.Max(MinEmptyMargin, EmptyMarginFraction * Math.Min(elementWidth, elementHeight));

            isViewportScaleOutdated = true;
            isTargetCenterOutdated = true;
            IsRenderNeeded = true;

            if (elementWidth > 0 && elementHeight > 0 && isOpen)
            {
                InvokeHandler(Ready);
            }
        }

        private void MultiScaleImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!e.Handled)
            {
                InvokeHandler(ReceivedInput);
                Focus();
                // Capture is always taken on multiScaleImage, even for a press on the second copy.
                // The release therefore reaches the button-up handler, which is registered only on
                // multiScaleImage.
                isDragging = multiScaleImage.CaptureMouse();
                if (isDragging)
                {
                    // Positions are always taken relative to multiScaleImage; both copies sit in
                    // the same grid cell, so coordinates agree.
                    mousePosition = e.GetPosition(multiScaleImage);
                    e.Handled = true;
                }
            }
        }

        private void MultiScaleImage_MouseMove(object sender, MouseEventArgs e)
        {
            // Pan if dragging occurs with the mouse captured
            // Get the current position
            var currentPosition = e.GetPosition(multiScaleImage);
            Focus();

            // mousePosition is updated on every move, dragging or not, because the wheel handler
            // zooms about it.
            if (isDragging)
            {
                // Compute the change in position
                Pan(currentPosition.X - mousePosition.X, currentPosition.Y - mousePosition.Y);
            }

            // Update mouse position
            mousePosition = currentPosition;
        }

        private void MultiScaleImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!e.Handled && isDragging)
            {
                multiScaleImage.ReleaseMouseCapture();
                isDragging = false;
                e.Handled = true;
            }
        }

        private void MultiScaleImage_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!e.Handled && isOpen)
            {
                InvokeHandler(ReceivedInput);
                // Each wheel event zooms by one 1.2 step, however large Delta is.
                double zoomFactor = e.Delta > 0 ? ZoomChangeFactor : 1 / ZoomChangeFactor;

                // Get the mouse position in logical coordinates.
                Point p = multiScaleImage.ElementToLogicalPoint(mousePosition);
                // In a 360 mode this keeps the zoom point on the copy nearest the current center.
                p = ClosestPoint(p);
                ZoomBy(zoomFactor, p);

                e.Handled = true;
            }
        }

        // Update the maxZoom according the current maxPixelMagnification (which might
        // have changed as a result of an image load) and the current viewport width
        // (which might have changed as a result of a viewport resize).
        private void UpdateMaxZoom()
        {
            // Example: a 20000-pixel-wide image in a 1000-pixel element with magnification 2
            // allows zoom up to 40.
            if (elementWidth > 0 && elementHeight > 0 && ImageWidth > 0 && ImageHeight > 0)
            {
                // Compute the current maxZoom based on the current maxPixelMagnification and
                // the current viewport width. However, make sure maxZoom is never less than 1,
                // because that would prevent the initial view of the image from filling the
                // viewport.
                maxZoom = Math.Max(DefaultMinZoom, maxPixelMagnification * ImageWidth / elementWidth);
            }
            else
            {
                // The viewport is not sized yet, so use a reasonable default value for maxZoom.
                // It will be recomputed once the viewport has been sized.
                maxZoom = DefaultMaxZoom;
            }

            // Clamp the current targetZoom to the available range of zoom values. The specific
            // targetZoom value does not matter, but we do this in order to force the current
            // currentZoom value to be recomputed, because that does matter.
            TargetZoom = targetZoom;
        }

        // Toggle between full-screen and non-full-screen modes. The current
        // mode determines whether we switch to full-screen mode or not.
        private void ToggleFullScreen()
        {
            System.Windows.Interop.Content content = Application.Current.Host.Content;
            content.IsFullScreen = !content.IsFullScreen;
            ToolTipService.SetToolTip(fullScreenButton, content.IsFullScreen ? "Exit full screen (Esc)" : "Enter full screen (F)");
        }

        // Set the zoom and center to center close to the image center.
        private void ShowAll()
        {
            TargetZoom = DefaultMinZoom;
            // ClosestPoint picks the copy of the image center nearest the current view, so Home in
            // a 360 mode doesn't pan back through earlier periods.
            TargetCenter = ClosestPoint(new Point(LogicalBounds.Left + 0.5 * LogicalBounds.Width, LogicalBounds.Top + 0.5 * LogicalBounds.Height));
        }

        // Zoom in by a factor.
        private void ZoomIn()
        {
            if (isOpen)
            {
                // Get the center of the viewport in logical coordinates.
                Point p = new Point(multiScaleImage.ActualWidth / 2, multiScaleImage.ActualHeight / 2);
                p = multiScaleImage.ElementToLogicalPoint(p);
                p = ClosestPoint(p);
                ZoomBy(ZoomChangeFactor, p);
            }
        }

        // Zoom out by a factor.
        private void ZoomOut()
        {
            if (isOpen)
            {
                // Get the center of the viewport in logical coordinates.
                Point p = new Point(multiScaleImage.ActualWidth / 2, multiScaleImage.ActualHeight / 2);
                p = multiScaleImage.ElementToLogicalPoint(p);
                p = ClosestPoint(p);
                ZoomBy(1 / ZoomChangeFactor, p);
            }
        }

        // Pan by specified number of pixels.
        private void Pan(double deltaX, double deltaY)
        {
            // Convert deltaX and deltaY to logical coordinates.
            var unitsPerPixel = multiScaleImage.ViewportWidth / multiScaleImage.ActualWidth;

            // Update the target center.
            targetCenter.X -= unitsPerPixel * deltaX;
            // Y uses the same coefficient because ViewportWidth fixes one scale for both axes.
            // With ViewportWidth 0.5 and ActualWidth 1000, 50 pixels is 0.025 logical units.
            targetCenter.Y -= unitsPerPixel * deltaY;

            // Writing the field directly bypasses the TargetCenter setter, so there is no 360 wrap
            // here. The next frame clamps the result.
            isTargetCenterOutdated = true;
            IsRenderNeeded = true;
        }

        // Zoom by a specified factor about a specified point.
        // If p is inside the viewport the resulting zoom has the effect
        // of zooming about that point: p remains at a fixed position on
        // the screen.
        private void ZoomBy(double zoomFactor, Point p)
        {
            // Clamp the new zoom value to respect both mininum and maximum zoom.
            double newTargetZoom = ClampZoom(zoomFactor * targetZoom);
            // The ratio uses the clamped zoom, so at a zoom limit it is 1 and the center stays
            // put. ClampZoom never returns less than minZoom, so the ratio never divides by zero.
            double ratioChange = targetZoom / newTargetZoom;

            // Zoom toward p regardless of whether it lies inside or outside the viewport.
            Point newTargetCenter = new Point(
                p.X + (targetCenter.X - p.X) * ratioChange,
                p.Y + (targetCenter.Y - p.Y) * ratioChange);

            // Example: zooming from 1 to 1.2 about p.X 0.8 with center 0.5 gives 0.8 + (0.5 − 0.8)
            // × 0.833 = 0.55, so p keeps its place on screen.
            TargetZoom = newTargetZoom;
            TargetCenter = newTargetCenter;
        }

        // Move the given point to the copy closest to the current center, based on the current display mode.
        private Point ClosestPoint(Point p)
        {
            double deltaX, deltaY, width, height;
            if (DisplayMode == DisplayMode.Horizontal360)
            {
                deltaX = p.X - currentCenter.X;
                width = LogicalBounds.Width;
                // Math.Round wraps the offset to within about half a period of the current center,
                // so the point moves to the copy nearest the view. With width 1, center 0.2 and p
                // 1.9, the offset 1.7 becomes -0.3 and p becomes -0.1.
                deltaX -= width * Math.Round(deltaX / width);
                p.X = currentCenter.X + deltaX;
            }
            else if (DisplayMode == DisplayMode.Vertical360)
            {
                deltaY = p.Y - currentCenter.Y;
                height = LogicalBounds.Height;
                deltaY -= height * Math.Round(deltaY / height);
                p.Y = currentCenter.Y + deltaY;
            }

            return p;
        }

        // Return zoom ensuring it is contained in the interval [minZoom, maxZoom].
        private double ClampZoom(double newZoom)
        {
            return Math.Max(minZoom, Math.Min(newZoom, maxZoom));
        }

        // Helper function to safely invoke an optional handler.
        private void InvokeHandler(EventHandler handler)
        {
            // The event's delegate is passed in as a value, so the null check and the call use the
            // same delegate even if a handler is removed in between.
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            // Whether another frame must be rendered.
            bool needsRerender = false;

            // If there is an image open
            if (isOpen && elementWidth > 0 && elementHeight > 0)
            {
                // Update the viewport scale
                if (isViewportScaleOutdated)
                {
                    // The viewport scale is recalculated after a resize or an image aspect ratio change.
                    UpdateViewportScale();
                    // The scale is refreshed before the target is clamped because ClampCenter
                    // reads viewportScale.
                    isViewportScaleOutdated = false;
                }

                // The target is clamped against targetZoom before easing, so the current center
                // eases toward a position that is already in bounds.
                if (isTargetCenterOutdated)
                {
                    // Ensure the target center is in a valid position.
                    targetCenter = ClampCenter(targetCenter, targetZoom);
                    isTargetCenterOutdated = false;
                }

                // The first frame after an image opens jumps straight to the target instead of
                // easing from the previous values.
                if (!isViewportInitialized)
                {
                    // Jump directly to the target values.
                    currentCenter = targetCenter;
                    currentZoom = targetZoom;
                    isViewportInitialized = true;
                }
                else
                {
                    // Fraction of change that is applied to current value in a frame
                    // Change the coefficients to control the rate at which the current center and zoom converge on the target center and zoom
                    double changeFraction = 1 - DragCoefficient;

                    // Apply a change to the current center and zoom based on the target center and zoom
                    double newCenterX = DragCoefficient * currentCenter.X + changeFraction * targetCenter.X;
                    double newCenterY = DragCoefficient * currentCenter.Y + changeFraction * targetCenter.Y;
                    // Zoom is eased harmonically, which moves the visible viewport width
                    // (proportional to 1 / zoom) 10% of the way per frame. Easing from zoom 1
                    // toward 2, the next value is 1 / (0.9 + 0.05) ≈ 1.053.
                    double newZoom = 1 / (DragCoefficient / currentZoom + changeFraction / targetZoom);

                    // Check the maximum change in any pixel
                    double pixelsPerUnit = elementWidth * newZoom / viewportScale;
                    double xPixelChange = Math.Abs(newCenterX - currentCenter.X) * pixelsPerUnit;
                    double yPixelChange = Math.Abs(newCenterY - currentCenter.Y) * pixelsPerUnit;
                    double relativeZoomChange = Math.Abs(newZoom - currentZoom) / currentZoom;

                    // If all changes are below threshold, no more rendering is needed
                    needsRerender = xPixelChange >= PixelChangeThreshold || yPixelChange >= PixelChangeThreshold || relativeZoomChange >= ZoomChangeThreshold;

                    // Update the current center and zoom
                    currentCenter = new Point(newCenterX, newCenterY);
                    currentZoom = newZoom;
                }

                Render();
            }
            else
            {
                // Initialize the current values so they will correspond to the
                // target values when the image finally does open
                currentCenter = targetCenter;
                currentZoom = targetZoom;
            }

            // needsRerender stays false after the initial jump and while nothing is open, so in
            // those cases the handler unsubscribes after one frame until a setter turns rendering
            // back on.
            if (!needsRerender)
            {
                // No rendering is needed
                IsRenderNeeded = false;
            }
        }

        /// <summary>
        /// viewportScale is the logical width visible at zoom 1; Render sets ViewportWidth to
        /// viewportScale / zoom. With no open image or an unsized element it stays at
        /// LogicalBounds.Width.
        /// </summary>
        private void UpdateViewportScale()
        {
            // Update the viewport scale, which is measured in logical coordinates.
            viewportScale = LogicalBounds.Width;
            if (isOpen && elementWidth > 0 && elementHeight > 0)
            {
                double elementAspectRatio = elementWidth / elementHeight;
                // If the image is relatively taller than the element, widening by the ratio of
                // aspect ratios fits the image height to the element. For an image of width 1 and
                // aspect 1 in an 800 × 400 element, the scale becomes 2.
                if (imageAspectRatio < elementAspectRatio)
                {
                    // Scale viewportScale up to fill the vertical extent of the image.
                    viewportScale *= elementAspectRatio / imageAspectRatio;

                    // Make sure that some background shows on all 4 sides of the image if we're not
                    // using a cylindrical or spherical projection in the vertical direction.
                    if (DisplayMode != DisplayMode.Vertical360)
                    {
                        // This adds emptyMargin pixels of background above and below. With margin
                        // 20 in the example above, the scale becomes 2 × 400 / 360 ≈ 2.22.
                        viewportScale *= elementHeight / (elementHeight - 2 * emptyMargin);
                    }
                }
                else
                {
                    // Make sure that some background shows on all 4 sides of the image if we're not
                    // using a cylindrical or spherical projection in the horizontal direction.
                    if (DisplayMode != DisplayMode.Horizontal360)
                    {
                        viewportScale *= elementWidth / (elementWidth - 2 * emptyMargin);
                    }
                }

                // Don't zoom out beyond a 360 view
                if (DisplayMode == DisplayMode.Horizontal360)
                {
                    // In horizontal 360 mode, zoom 1 shows at most one full period, so the same
                    // part of the panorama never appears twice across the view.
                    viewportScale = Math.Min(LogicalBounds.Width, viewportScale);
                }
                else if (DisplayMode == DisplayMode.Vertical360)
                {
                    // Height × element aspect ratio is the logical width at which exactly one
                    // vertical period fills the element height.
                    viewportScale = Math.Min(LogicalBounds.Height * elementAspectRatio, viewportScale);
                }

                // The margin factors above go negative for an element narrower or shorter than 2 ×
                // emptyMargin (at least 10 pixels). This keeps the scale from dropping below zero.
                viewportScale = Math.Max(0, viewportScale);
            }
        }

        /// <summary>
        /// An image smaller than the element minus its margins stays centered. A larger one shows
        /// at most emptyMargin pixels of background at any edge. Axes that wrap in a 360 mode are
        /// left alone, and with no open image or an unsized element the center comes back
        /// unchanged.
        /// </summary>
        private Point ClampCenter(Point center, double zoom)
        {
            // Center the image as appropriate for the current display mode
            if (isOpen && elementWidth > 0 && elementHeight > 0)
            {
                // corner.Y uses the viewport height, which is the viewport width divided by this
                // ratio.
                double elementAspectRatio = elementWidth / elementHeight;

                // Get the top-left corner of the viewport
                var corner = new Point(center.X - 0.5 * viewportScale / zoom, center.Y - 0.5 * viewportScale / zoom / elementAspectRatio);

                // Get the number of pixels per logical unit
                double pixelsPerUnit = elementWidth / viewportScale * zoom;
                double left, right;
                if (DisplayMode != DisplayMode.Horizontal360)
                {
                    // Adjust the horizontal position (if needed) to appear centered
                    left = (LogicalBounds.Left - corner.X) * pixelsPerUnit;
                    right = (LogicalBounds.Right - corner.X) * pixelsPerUnit;
                    // An image narrower than the element less both margins is centered on this
                    // axis, whatever center was requested.
                    if (right - left < elementWidth - 2.0 * emptyMargin)
                    {
                        center.X = LogicalBounds.Left + 0.5 * LogicalBounds.Width;
                    }
                    else if (left > emptyMargin)
                    {
                        // More than emptyMargin pixels show to the left of the image, so the left
                        // edge is pinned at exactly emptyMargin. Example: with an 800-pixel
                        // element, a 40-pixel margin and an image spanning 1000 px whose left edge
                        // is at 100 px, the left edge moves to 40 px.
                        corner.X = LogicalBounds.Left - emptyMargin / pixelsPerUnit;
                        center.X = corner.X + 0.5 * viewportScale / zoom;
                    }
                    else if (right < elementWidth - emptyMargin)
                    {
                        // The right edge is pinned the same way, emptyMargin pixels inside the
                        // element's right side.
                        corner.X = LogicalBounds.Right - (elementWidth - emptyMargin) / pixelsPerUnit;
                        center.X = corner.X + 0.5 * viewportScale / zoom;
                    }
                }

                double top, bottom;
                if (DisplayMode != DisplayMode.Vertical360)
                {
                    // Adjust the vertical position (if needed) to appear centered
                    top = (LogicalBounds.Top - corner.Y) * pixelsPerUnit;
                    bottom = (LogicalBounds.Bottom - corner.Y) * pixelsPerUnit;
                    // These are the vertical counterparts of the rules above, measured against
                    // elementHeight.
                    if (bottom - top < elementHeight - 2.0 * emptyMargin)
                    {
                        center.Y = LogicalBounds.Top + 0.5 * LogicalBounds.Height;
                    }
                    else if (top > emptyMargin)
                    {
                        corner.Y = LogicalBounds.Top - emptyMargin / pixelsPerUnit;
                        center.Y = corner.Y + 0.5 * viewportScale / zoom / elementAspectRatio;
                    }
                    else if (bottom < elementHeight - emptyMargin)
                    {
                        corner.Y = LogicalBounds.Bottom - (elementHeight - emptyMargin) / pixelsPerUnit;
                        center.Y = corner.Y + 0.5 * viewportScale / zoom / elementAspectRatio;
                    }
                }
            }

            return center;
        }

        private void Render()
        {
            // If an image is open and the viewport has dimensions:
            if (isOpen && elementWidth > 0 && elementHeight > 0)
            {
                // Viewport has been initialized
                isViewportInitialized = true;

                // Current viewportOrigin and viewportWidth
                double viewportWidth = viewportScale / currentZoom;
                double elementAspectRatio = elementWidth / elementHeight;

                // Specify the coordinates of the upper-left corner of the viewport.
                Point viewportOrigin = new Point(
                    currentCenter.X - 0.5 * viewportWidth,
                    currentCenter.Y - 0.5 * viewportWidth / elementAspectRatio);

                if (DisplayMode == DisplayMode.Normal)
                {
                    // Update the viewport
                    multiScaleImage.ViewportWidth = viewportWidth;
                    multiScaleImage.ViewportOrigin = viewportOrigin;
                }
                else
                {
                    // This is element pixels per logical unit, so its reciprocal below is the
                    // logical size of one pixel.
                    double pixelsPerUnit = elementWidth / viewportWidth;

                    // Initialize the origins of multiScaleImage and multiScaleImage2.
                    Point[] viewportOrigins = new Point[2];
                    viewportOrigins[0] = viewportOrigins[1] = viewportOrigin;

                    // Initialize which copy covers the viewport origin
                    bool isFirstImageVisible = true;

                    // Initialize variables that will be used in conditional code
                    int count;
                    double relativeLocation;
                    int visibleImageIndex;
                    double adjacentOffset;

                    // Display the two copies adjacent to each other so that the image wraps around.
                    if (DisplayMode == DisplayMode.Horizontal360)
                    {
                        // Compute the new horizontal origin viewport-relative to the visible image
                        count = (int)Math.Floor(viewportOrigin.X / LogicalBounds.Width);
                        relativeLocation = viewportOrigin.X - LogicalBounds.Width * count;

                        // Determine which of the two displayed images covers the origin of the viewport.
                        visibleImageIndex = Math.Abs(count % 2);

                        // Adjacent Image Offset:
                        adjacentOffset = LogicalBounds.Width - 1 / pixelsPerUnit;
                        viewportOrigins[visibleImageIndex].X = relativeLocation;
                        viewportOrigins[1 - visibleImageIndex].X = relativeLocation - adjacentOffset;

                        isFirstImageVisible = visibleImageIndex == 0;

                    }
                    else
                    {
                        // Compute the new vertical origin and determine which of the two displayed images
                        // covers the origin of the viewport.
                        // The image starts at LogicalBounds.Top, which is above 0 for a lower-left origin.
                        count = (int)Math.Floor((viewportOrigin.Y - LogicalBounds.Top) / LogicalBounds.Height);
                        relativeLocation = viewportOrigin.Y - LogicalBounds.Height * count;
                        visibleImageIndex = Math.Abs(count % 2);

                        adjacentOffset = LogicalBounds.Height - 1 / pixelsPerUnit;
                        viewportOrigins[visibleImageIndex].Y = relativeLocation;
                        viewportOrigins[1 - visibleImageIndex].Y = relativeLocation - adjacentOffset;

                        isFirstImageVisible = visibleImageIndex == 0;
                    }

                    // Update the viewport for the original MultiScaleImage.
                    multiScaleImage.ViewportWidth = viewportWidth;
                    multiScaleImage.ViewportOrigin = viewportOrigins[0];
                    // The copy covering the viewport origin gets ZIndex 0 and the adjacent copy 1,
                    // so the adjacent copy is drawn in the shared pixel.
                    multiScaleImage.SetValue(Canvas.ZIndexProperty, isFirstImageVisible ? 0 : 1);

                    // Update the viewport for the new MultiScaleImage.
                    multiScaleImage2.ViewportWidth = viewportWidth;
                    multiScaleImage2.ViewportOrigin = viewportOrigins[1];
                    multiScaleImage2.SetValue(Canvas.ZIndexProperty, isFirstImageVisible ? 1 : 0);
                }

                // ViewChanged fires on every rendered frame, including each step of an animation.
                InvokeHandler(ViewChanged);
            }
        }

        private void ProcessSourceChange()
        {
            // A null source is ignored and leaves the current image showing.
            if (Source != null)
            {
                // If an image is already loading, cancel that operation.
                if (webClient != null && webClient.IsBusy)
                {
                    webClient.CancelAsync();
                }

                ShowMessage("Opening image...");

                // Check whether the source is in the form of '#scriptID'.
                if (Source.Length > 1 && Source[0] == '#')
                {
                    // Because of the Length > 1 test, a lone '#' takes the address path instead.
                    string scriptElementId = Source.Substring(1);

                    // Check whether it's possible to access the browser's HTML DOM.
                    if (!HtmlPage.IsEnabled)
                    {
                        // Unable to access the HTML DOM, so show a message.
                        ShowMessage(string.Format(
                            CultureInfo.CurrentCulture,
                            "Cannot access HTML page to find script element with ID '{0}'.",
                            scriptElementId));
                        return;
                    }

                    // Get the script element that has the given id.
                    HtmlElement scriptElement = HtmlPage.Document.GetElementById(scriptElementId);
                    if (scriptElement == null || scriptElement.TagName != "script")
                    {
                        // That element doesn't exist or isn't a script element,
                        // so just show a message.
                        ShowMessage(string.Format(
                            CultureInfo.CurrentCulture,
                            "This HTML page does not contain a script element with ID '{0}'.",
                            scriptElementId));
                        return;
                    }

                    // Get the text content of the script element, falling back
                    // to the 'text' property if innerHTML is empty.
                    string xml = scriptElement.GetProperty("innerHTML") as string;
                    if (string.IsNullOrEmpty(xml))
                    {
                        xml = scriptElement.GetProperty("text") as string;
                    }

                    // Parse the XML.
                    Parser parser = new Parser();
                    if (parser.Parse(xml, HtmlPage.Document.DocumentUri, null))
                    {
                        // success
                        UseImageSet(parser.ImageSet);
                    }
                    else
                    {
                        // failure
                        ShowMessage(string.Format(
                            CultureInfo.CurrentCulture,
                            "Error in content of script element with ID '{0}': {1}",
                            scriptElementId, parser.ErrorMessage));
                    }
                }
                else
                {
                    Uri documentUri;
                    if (HtmlPage.IsEnabled)
                    {
                        // We're running in a web page, so we can get the URL of the main document file
                        // using browser interop.
                        documentUri = HtmlPage.Document.DocumentUri;
                    }
                    else
                    {
                        // We're running outside of a web page, so instead we use parts of the URL of this
                        // Silverlight application in place of the main document's file path.
                        documentUri = Application.Current.Host.Source;
                    }

                    // Try to parse the source as XML.
                    var parser = new Parser();
                    if (parser.Parse(Source, documentUri, null))
                    {
                        // success
                        UseImageSet(parser.ImageSet);
                    }
                    else
                    {
                        // failure
                        string url = Source;

                        // See if the URL contains a fragment with an embedded type.
                        string embeddedType = null;
                        int index = url.LastIndexOf("//", StringComparison.Ordinal);
                        // Only a '//' not preceded by '/' or ':' counts, so a scheme's '://' is
                        // never taken. For example, 'a.xml//t' splits into 'a.xml' and '//t', with
                        // the slashes kept in the type.
                        if (index > 0 && url[index - 1] != '/' && url[index - 1] != ':')
                        {
                            embeddedType = url.Substring(index);
                            url = url.Substring(0, index);
                        }

                        // Use WebClient to download the file from the given URL.
                        webClient = new WebClient();

                        Uri sourceUri;
                        // On Unix, Uri reads a path such as '/a.xml' as an absolute file URI; here it
                        // is a path on the document's server.
                        if (!Uri.TryCreate(url, UriKind.Absolute, out sourceUri) || url.StartsWith("/", StringComparison.Ordinal))
                        {
                            // The given source was not an absolute URI, so combine
                            // it with the URI of the current document file to make
                            // an absolute URI. If the source is still relative then
                            // it means we're out of the web page, in which case
                            // the source is combined with the current application's
                            // URI to make it absolute.
                            sourceUri = new Uri(documentUri, url);
                        }

                        // Check that we are not crossing schemes.
                        if (sourceUri.Scheme != documentUri.Scheme)
                        {
                            ShowMessage(string.Format(
                                CultureInfo.CurrentCulture,
                                "Cannot access the XML file using a '{0}' URL when the HTML page is accessed using a '{1}' URL.",
                                sourceUri.Scheme, documentUri.Scheme));
                        }
                        else if (sourceUri.Scheme == "file")
                        {
                            // Treat the file as a Deep Zoom image.
                            UseDeepZoomSource(new Uri(url, UriKind.RelativeOrAbsolute));
                        }
                        else
                        {
                            // Load the file that was given by the URL to see if it contains XML.
                            webClient.DownloadStringCompleted += WebClient_DownloadStringCompleted;
                            // The address and embedded type travel in UserState so the completion
                            // handler can tell what was requested.
                            webClient.DownloadStringAsync(sourceUri, new object[] { sourceUri, embeddedType });
                        }
                    }
                }
            }
        }

        private void WebClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // Results of a cancelled download, such as one superseded by a newer Source, are
            // dropped.
            if (!e.Cancelled)
            {
                // A failed download and XML that doesn't parse both fall back to Deep Zoom, so any
                // source that isn't an image set is tried as a tile pyramid.
                object[] sourceInfo = (object[])e.UserState;
                Uri sourceUri = sourceInfo[0] as Uri;
                string embeddedType = sourceInfo[1] as string;

                // If the download failed, then consider this
                // source to be a Deep Zoom image.
                if (e.Error != null)
                {
                    // failure
                    UseDeepZoomSource(sourceUri);
                }
                else
                {
                    // success

                    // The file was successfully loaded! Parse the result as XML.
                    var parser = new Parser();
                    if (parser.Parse(e.Result, sourceUri, embeddedType))
                    {
                        // success
                        UseImageSet(parser.ImageSet);
                    }
                    else
                    {
                        // failure

                        // We still don't know what kind of source this is, so just
                        // treat it as a Deep Zoom image.
                        UseDeepZoomSource(sourceUri);
                    }
                }
            }
        }

        // Specify that the given URI refers to a Deep Zoom image.
        private void UseDeepZoomSource(Uri newSource)
        {
            ImageSet = null;
            // A Deep Zoom image is flat, and its width is unknown, so an earlier image set's mode
            // and size don't carry over.
            DisplayMode = DisplayMode.Normal;
            ImageWidth = ImageHeight = 0;
            // NaN tells MultiScaleImage_ImageOpenSucceeded to take the aspect ratio and bounds
            // from the loaded image.
            ImageAspectRatio = double.NaN;

            multiScaleImage.Source = new DeepZoomImageTileSource(newSource);
            // Both copies get the same image so either one can draw the wrapped side.
            multiScaleImage2.Source = new DeepZoomImageTileSource(newSource);
        }

        // Specify that the given ImageSet should be used.
        private void UseImageSet(HDViewImageSet imageSet)
        {
            // Initialize runs before the sizes and projection are read.
            imageSet.Initialize();
            ImageSet = imageSet;
            // Update the image width and height.
            ImageWidth = imageSet.Width;
            ImageHeight = imageSet.Height;
            // A non-NaN aspect ratio keeps MultiScaleImage_ImageOpenSucceeded from replacing the
            // bounds set below.
            ImageAspectRatio = (double)imageSet.Width / imageSet.Height;
            // The magnification is never below 1, whatever MaxZoom the image set gives.
            maxPixelMagnification = Math.Max(1, imageSet.MaxZoom);

            // Compute the width and height of the image in logical coordinates.
            double logicalWidth = (double)imageSet.Width / imageSet.PaddedWidth;
            // The padded width maps to 1 logical unit. For example, a 3000 × 2000 image padded to
            // 4096 gives a width of about 0.732 and a height of about 0.488.
            double logicalHeight = logicalWidth / ImageAspectRatio;

            // Compute the origin of the image in logical coordinates.
            double originX = 0;
            double originY = 0;
            if (imageSet.IsLowerLeftOrigin)
            {
                // This places the image at the bottom of the padded area. With 4096 × 4096 padding
                // and height 0.488, the origin Y is 1 − 0.488 = 0.512.
                originY = ((double)imageSet.PaddedHeight / imageSet.PaddedWidth) - logicalHeight;
            }

            // Set the location of the image within the viewport in logical coordinates.
            LogicalBounds = new Rect(originX, originY, logicalWidth, logicalHeight);

            // Set the display mode.
            switch (imageSet.Projection)
            {
                case HDViewProjection.Cylindrical:
                case HDViewProjection.Spherical:
                    // A span within 0.3 degrees of 360 counts as a full turn, so 359.8 wraps and
                    // 359.6 does not.
                    DisplayMode = (Math.Abs(imageSet.ThetaMax - imageSet.ThetaMin - 360) <= AngleToleranceFor360) ? DisplayMode.Horizontal360 : DisplayMode.Normal;
                    break;
                case HDViewProjection.CylindricalTransverse:
                case HDViewProjection.SphericalTransverse:
                    DisplayMode = (Math.Abs(imageSet.PhiMax - imageSet.PhiMin - 360) <= AngleToleranceFor360) ? DisplayMode.Vertical360 : DisplayMode.Normal;
                    break;
                default:
                    DisplayMode = DisplayMode.Normal;
                    break;
            }

            multiScaleImage.Source = new HDViewTileSource(imageSet);
            multiScaleImage2.Source = new HDViewTileSource(imageSet);
        }

        // Show a message to the user.
        private void ShowMessage(string message)
        {
            messageTextBlock.Text = message;
            messageTextBlock.Visibility = Visibility.Visible;
        }
    }
}
