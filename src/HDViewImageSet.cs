using System;

namespace HDViewSL
{
    // An image set: a pyramid of tiles at addresses made from a template, read by Parser.
    public class HDViewImageSet
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int TileWidth { get; set; }
        public int TileHeight { get; set; }
        public int TileOverlap { get; set; }
        // 0 until Initialize works it out, where the XML leaves it out.
        public int Levels { get; set; }
        public double MaxZoom { get; set; }
        public HDViewProjection Projection { get; set; }
        public double ThetaMin { get; set; }
        public double ThetaMax { get; set; }
        public double PhiMin { get; set; }
        public double PhiMax { get; set; }
        public bool IsLowerLeftOrigin { get; set; }
        // The tile address, with {l} for the level, {c} for the column and {r} for the row, taken
        // against BaseUri.
        public string TileUrlTemplate { get; set; }
        public Uri BaseUri { get; set; }
        public int PaddedWidth { get; private set; }
        public int PaddedHeight { get; private set; }

        public void Initialize()
        {
            if (Levels <= 0)
            {
                // Halve the image until it fits in one tile: 3000 × 2000 in 256 tiles takes 5 levels.
                double halvings = Math.Max(Math.Log2((double)Width / TileWidth), Math.Log2((double)Height / TileHeight));
                Levels = 1 + (int)Math.Max(0, Math.Ceiling(halvings));
            }

            // The tile grid at full resolution.
            PaddedWidth = TileWidth << (Levels - 1);
            PaddedHeight = TileHeight << (Levels - 1);
        }
    }
}
