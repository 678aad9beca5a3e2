/*
 * Draws lightning strike icons onto a map canvas. Initialize loads the icon sets once into static
 * arrays that every instance shares, and records the instance as Instance. Render then reads
 * Strikes and IsFlashOn, picks each icon by polarity, flash state and strike index, and draws only
 * the strikes that fall inside the map's extended bounds.
 */
using lorriRo.Adsb;
using System.Collections.Generic;
using static lorriRo.Map;

namespace lorriRo.MapLayers
{
    public class LightningLayer : VectorLayer
    {
        public static LightningLayer Instance { get; private set; }

        /// <summary>
        /// The first index is the flash state, 0 for the normal set and 1 for the flash set; the
        /// second index picks the plain image or the "2" image.
        /// </summary>
        private static Bitmap[][] s_NegImages, s_PosImages;
        public List<LightningResult> Strikes;
        public bool IsFlashOn;

        public LightningLayer(AdsbDevice device) : base(Type.Lightning)
        {
        }

        public void Initialize()
        {
            // Images load only while s_NegImages is null, so later instances reuse the first
            // loaded set and just take over Instance.
            if (Instance == this) return;

            if (s_NegImages == null)
            {
                s_NegImages = new Bitmap[2][];

                s_NegImages[0] = _LoadBitmaps("");
                s_NegImages[1] = _LoadBitmaps("_flash");

                s_PosImages = new Bitmap[2][];
                s_PosImages[0] = _LoadBitmaps("Pos");
                s_PosImages[1] = _LoadBitmaps("Pos_flash");
            }
            Instance = this;
        }

        /// <summary>
        /// Returns the pair Lightning{suffix}.png and Lightning{suffix}2.png, so the suffix "Pos"
        /// gives LightningPos.png and LightningPos2.png.
        /// </summary>
        private Bitmap[] _LoadBitmaps(string suffix)
        {
            var file1 = Constants.ImagesDir + "AdsbIcons/Lightning" + suffix + ".png";
            var file2 = Constants.ImagesDir + "AdsbIcons/Lightning" + suffix + "2.png";
            var b1 = new Bitmap(file1, true);
            var b2 = new Bitmap(file2, true);
            return new Bitmap[] { b1, b2 };
        }

        /// <summary>
        /// Locks every bitmap read-only in Bitmaps.PixelFormat; each one must then be unlocked
        /// through ReleaseBitmapData with the same arrays, which skips null entries.
        /// </summary>
        public BitmapData[] GetBitmapData(Bitmap[] bitmaps)
        {
            BitmapData[] datas = new BitmapData[bitmaps.Length];
            for (int j = bitmaps.Length - 1; j >= 0; j--)
            {
                Bitmap bitmap = bitmaps[j];
                datas[j] = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
            }
            return datas;
        }

        public void ReleaseBitmapData(Bitmap[] bitmaps, BitmapData[] datas)
        {
            for (int j = bitmaps.Length - 1; j >= 0; j--)
            {
                Bitmap bitmap = bitmaps[j];
                BitmapData data = datas[j];
                if (data != null) bitmap.UnlockBits(data);
            }
        }

        public override void Render(Map map)
        {
            if (Strikes == null || Strikes.Count == 0) return;

            int idx = IsFlashOn ? 1 : 0;
            Bitmap[] neg_bitmaps = s_NegImages[idx];
            Bitmap[] pos_bitmaps = s_PosImages[idx];

            GeoRectangle mbr = AviationMap.Instance._map.MapInfo.ExtendedGeoMbr;
            iSKCanvas canvas = map.ImageManager.BaseCanvas;
            Bitmap bitmap;
            bool pos = false;
            // The first pass draws negative strikes and records whether any positive ones exist;
            // only then does a second pass draw those, so positive icons end up on top.
            bool needrepeat = false;
            while (true)
            {
                foreach (LightningResult strike in Strikes)
                {
                    if (strike.IsPositive != pos)
                    {
                        needrepeat = true;
                        continue;
                    }
                    Coordinate coord = strike.Location.GetCoord();
                    if (!mbr.ContainsCoord(coord)) continue;

                    map.Projection.CoordToScreenXY(coord, out int x, out int y);

                    // A StrikesIndex of 2 or more selects the second image of the set, for example
                    // 3 gives index 1 and 1 gives index 0.
                    var index = strike.StrikesIndex >= 2 ? 1 : 0;
                    bitmap = strike.IsPositive ? pos_bitmaps[index] : neg_bitmaps[index];
                    canvas.DrawBitmap(bitmap, x, y, ImageUtility.s_blitPaint);
                }

                if (pos || !needrepeat) break;
                pos = true;
            }
        }
    }
}
