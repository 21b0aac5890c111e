using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;

namespace HDViewSL
{
    // Gives MultiScaleImage the tiles of an image set, over the set's padded size.
    public class HDViewTileSource : MultiScaleTileSource
    {
        private readonly HDViewImageSet imageSet;

        public HDViewTileSource(HDViewImageSet imageSet)
            : base(imageSet.PaddedWidth, imageSet.PaddedHeight, imageSet.TileWidth, imageSet.TileHeight, imageSet.TileOverlap)
        {
            this.imageSet = imageSet;
        }

        protected override void GetTileLayers(int tileLevel, int tilePositionX, int tilePositionY, IList<object> tileImageLayerSources)
        {
            // The image set's full resolution is the highest Deep Zoom level of the padded size.
            int highestLevel = (int)Math.Ceiling(Math.Log2(Math.Max(imageSet.PaddedWidth, imageSet.PaddedHeight)));
            int level = tileLevel - (highestLevel - (imageSet.Levels - 1));
            if (level < 0)
            {
                return;
            }

            // With a lower-left origin the rows count up from the bottom of the padded area.
            int row = imageSet.IsLowerLeftOrigin ? (1 << level) - 1 - tilePositionY : tilePositionY;
            double scale = Math.Pow(2, imageSet.Levels - 1 - level);
            if (tilePositionX * imageSet.TileWidth < Math.Ceiling(imageSet.Width / scale) &&
                row * imageSet.TileHeight < Math.Ceiling(imageSet.Height / scale))
            {
                // Uri escapes braces, so the template is filled in before it is made a Uri.
                string address = imageSet.TileUrlTemplate
                    .Replace("{l}", level.ToString(CultureInfo.InvariantCulture))
                    .Replace("{c}", tilePositionX.ToString(CultureInfo.InvariantCulture))
                    .Replace("{r}", row.ToString(CultureInfo.InvariantCulture));
                tileImageLayerSources.Add(new Uri(imageSet.BaseUri, address));
            }
        }
    }
}
