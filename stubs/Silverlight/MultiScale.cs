// Stand-in for Silverlight: the multi-scale renderer. It opens tile sources, works out which tiles
// a view needs and loads them once each, but draws nothing.
using System.Globalization;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows.Media
{
    public abstract class MultiScaleTileSource
    {
        static readonly HttpClient Http = new HttpClient();

        internal double ImageWidth, ImageHeight;
        internal int TileWidth, TileHeight;

        protected MultiScaleTileSource() { }

        /// <summary>
        /// Silverlight's tile source uses the overlap to place its tiles, but this stub drops
        /// tileOverlap, so tiles here never overlap.
        /// </summary>
        public MultiScaleTileSource(int imageWidth, int imageHeight, int tileWidth, int tileHeight, int tileOverlap)
        {
            ImageWidth = imageWidth;
            ImageHeight = imageHeight;
            TileWidth = tileWidth;
            TileHeight = tileHeight;
        }

        protected abstract void GetTileLayers(int tileLevel, int tilePositionX, int tilePositionY, IList<object> tileImageLayerSources);

        internal List<object> GetTiles(int level, int x, int y)
        {
            var sources = new List<object>();
            GetTileLayers(level, x, y, sources);
            return sources;
        }

        // Reads what the source needs before it can give tiles; throws where it can't.
        internal virtual void Open() { }

        internal static string Read(Uri address) =>
            address.IsFile ? File.ReadAllText(address.LocalPath) : Http.GetStringAsync(address).GetAwaiter().GetResult();
    }

    public class DeepZoomImageTileSource : MultiScaleTileSource
    {
        readonly Uri sourceUri;
        Uri address;
        string format;

        public DeepZoomImageTileSource(Uri sourceUri) { this.sourceUri = sourceUri; }

        internal override void Open()
        {
            // A relative address is taken against the plug-in's own address.
            address = sourceUri.IsAbsoluteUri ? sourceUri : new Uri(Application.Current.Host.Source, sourceUri);
            XElement image = XElement.Parse(Read(address));
            XElement size = image.Elements().First(e => e.Name.LocalName == "Size");
            // The Overlap attribute of the Deep Zoom file is not read here, whereas Silverlight's
            // DeepZoomImageTileSource takes it into account when placing tiles.
            TileWidth = TileHeight = (int)image.Attribute("TileSize");
            format = (string)image.Attribute("Format");
            ImageWidth = (int)size.Attribute("Width");
            ImageHeight = (int)size.Attribute("Height");
        }

        protected override void GetTileLayers(int tileLevel, int tilePositionX, int tilePositionY, IList<object> tileImageLayerSources)
        {
            string name = Path.GetFileNameWithoutExtension(address.AbsolutePath);
            tileImageLayerSources.Add(new Uri(address, string.Format(CultureInfo.InvariantCulture,
                "{0}_files/{1}/{2}_{3}.{4}", name, tileLevel, tilePositionX, tilePositionY, format)));
        }
    }
}

namespace System.Windows.Controls
{
    public class MultiScaleImage : FrameworkElement
    {
        MultiScaleTileSource source;
        bool isOpen;
        (Point, double, double, double) drawnView;
        readonly HashSet<object> loaded = new HashSet<object>();

        /// <summary>
        /// Setting this changes nothing in this stub. In Silverlight, viewport changes are animated
        /// with springs while it is true.
        /// </summary>
        public bool UseSprings { get; set; }
        public double AspectRatio { get; private set; } = 1;
        public double ViewportWidth { get; set; } = 1;
        public Point ViewportOrigin { get; set; }

        // Host side: the tile addresses of the last draw.
        public List<object> DrawnTiles { get; } = new List<object>();

        public event RoutedEventHandler ImageOpenSucceeded;
        public event EventHandler<ExceptionRoutedEventArgs> ImageOpenFailed;
        public event RoutedEventHandler ImageFailed;

        public MultiScaleTileSource Source
        {
            get => source;
            set
            {
                source = value;
                isOpen = false;
                HostSynchronizationContext.Run(() => Open(value));
            }
        }

        public Point ElementToLogicalPoint(Point elementPoint) => new Point(
            ViewportOrigin.X + elementPoint.X * ViewportWidth / ActualWidth,
            ViewportOrigin.Y + elementPoint.Y * ViewportWidth / ActualWidth);

        void Open(MultiScaleTileSource opening)
        {
            if (opening != source) return;
            try
            {
                opening.Open();
            }
            catch (Exception)
            {
                ImageOpenFailed?.Invoke(this, new ExceptionRoutedEventArgs());
                return;
            }
            AspectRatio = opening.ImageWidth / opening.ImageHeight;
            isOpen = true;
            drawnView = default;
            ImageOpenSucceeded?.Invoke(this, new RoutedEventArgs());
        }

        // Draws the view if it changed: asks the source for each tile it covers at the level
        // whose width first reaches the element's width in image pixels.
        internal void Draw()
        {
            var view = (ViewportOrigin, ViewportWidth, ActualWidth, ActualHeight);
            if (!isOpen || ActualWidth <= 0 || ViewportWidth <= 0 || view == drawnView) return;
            drawnView = view;
            DrawnTiles.Clear();

            int highest = (int)Math.Ceiling(Math.Log2(Math.Max(source.ImageWidth, source.ImageHeight)));
            int level = 0;
            while (level < highest && Math.Ceiling(source.ImageWidth / Math.Pow(2, highest - level)) < ActualWidth / ViewportWidth) level++;
            double scale = Math.Pow(2, highest - level);
            double columns = Math.Ceiling(Math.Ceiling(source.ImageWidth / scale) / source.TileWidth);
            double rows = Math.Ceiling(Math.Ceiling(source.ImageHeight / scale) / source.TileHeight);

            // Logical 1 is the image's width; these are the view's edges in the level's pixels.
            double pixels = source.ImageWidth / scale;
            double left = ViewportOrigin.X * pixels, top = ViewportOrigin.Y * pixels;
            double right = left + ViewportWidth * pixels, bottom = top + ViewportWidth * ActualHeight / ActualWidth * pixels;
            for (int y = Math.Max(0, (int)Math.Floor(top / source.TileHeight)); y < rows && y * source.TileHeight < bottom; y++)
            {
                for (int x = Math.Max(0, (int)Math.Floor(left / source.TileWidth)); x < columns && x * source.TileWidth < right; x++)
                {
                    foreach (object tile in source.GetTiles(level, x, y))
                    {
                        DrawnTiles.Add(tile);
                        if (loaded.Add(tile)) LoadTile((Uri)tile);
                    }
                }
            }
        }

        void LoadTile(Uri tile)
        {
            try
            {
                MultiScaleTileSource.Read(tile);
            }
            catch (Exception)
            {
                ImageFailed?.Invoke(this, new RoutedEventArgs());
            }
        }
    }
}
