/*
 * Implements a phone page where dragging a finger wipes a frosted ice layer away to reveal a
 * background picture underneath. Three page-sized bitmaps sit in static fields: the ice colours,
 * the background, and a mask whose per-pixel alpha records how much ice still covers each point. A
 * fourth, the view bitmap, holds the opaque composite shown in image1. Touch handlers turn finger
 * movement into line segments, each walked with Bresenham's algorithm, and at every step a filled
 * circle of concentric rings lowers mask alpha toward a per-ring floor from a precomputed table,
 * recolouring touched pixels immediately. On load the composite is either built fresh with
 * coverage 240 or rebuilt from the kept mask and background, and application bar buttons clear the
 * wipe, pick a new background photo, save the result to the media library or open a web page.
 */
using System;
using System.IO.IsolatedStorage; // to save temp jpg file
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

using Microsoft.Phone.Shell;

using Microsoft.Phone;
using Microsoft.Xna.Framework.Media; // save to media library
using Microsoft.Phone.Tasks; // web + files

namespace IceEffect
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Ice picture decoded from the packaged ice.jpg and stretched to the page size on every
        /// load; its colours are the ice side of every blend.
        /// </summary>
        private static WriteableBitmap iceBitmap = null;
        /// <summary>
        /// The alpha of each pixel is the remaining ice coverage: 240 after the first load and
        /// lowered by the pen in SetPixelData. Being static, it and bgBitmap outlive the page
        /// instance, so a reloaded page can rebuild the composite from them.
        /// </summary>
        public static WriteableBitmap maskBitmap = null;          // holds the ice pattern with the wiped alpha channel
        public static WriteableBitmap bgBitmap = null;            // holds the background
        /// <summary>
        /// Opaque composite that image1 displays and btnSave writes out. All four bitmaps share one
        /// layout, since every offset is computed as y * width + x.
        /// </summary>
        private static WriteableBitmap viewBitmap = null;

        private static bool iDrawing = false; // set while the finger is down

        // midpoint fill circle does not work too well with the AA pen, so it has to be blurred
        // We precalculate the deltas as we draw a single pixel thick antialiased cirlce
        // which is then blurred out to destribute the alpha. 
        // We don't apply a full blur as that blurs the wrong pixels
        // a Gaussian bell has 99% of the energy between -3*sigama and 3*sigma 
        // so 20 is a good value to cover where the pen has already been (radius 19)
        private static Int32[] iGradientTable = null;

        // http://en.wikipedia.org/wiki/Gaussian_distribution
        // http://en.wikipedia.org/wiki/Normal_distribution#The_standard_normal_distribution

        public MainPage()
        {
            InitializeComponent();

            // The chooser is created once and kept in a static field; ShowCamera allows taking a
            // new photo as well as picking one, and the result arrives in
            // photoChooserTask_Completed.
            photoChooserTask = new PhotoChooserTask();
            photoChooserTask.ShowCamera = true;
            photoChooserTask.Completed += new EventHandler<PhotoResult>(photoChooserTask_Completed);

            // create the gradient table, in palce of a full guassian blur kernel
            iGradientTable = new Int32 [20];

            // With c = 10 the scale factor b below works out to 1 / sqrt(2 * pi * 10), about
            // 0.126.
            double a, b, c = 10.0;
            double g;
            int min = -1;

            // Entry i is the alpha floor for the ring of radius i: a = 1 - 0.126 * exp(-i*i/200)
            // scaled to 0..255 gives 222 at i = 0, 235 at i = 10 and 249 at i = 19, and after
            // subtracting the first entry the table runs from 0 at the centre to 27 at the rim.
            for ( int i = 0; i < 20; i ++ ) {
                g = Math.Exp(-1.0 * (i * i) / (2.0 * c * c));
                b = Math.Sqrt(2.0 * Math.PI * c);
                b = 1.0 / b;
                a = 1.0 - g*b;
                iGradientTable[i] = (Int32)(a*255);
                // The first entry is the smallest because the bell term falls as i grows, so
                // subtracting it lets the pen centre wipe coverage down to zero.
                if (min == -1) 
                    min = iGradientTable[i];
                iGradientTable[i] -= min;
                
            }

            
        }

        #region Drawing ice
        /// <summary>
        /// Starting a stroke clears the stored points and records only the first one; the second
        /// stays at -1, so nothing is drawn until the finger moves or lifts. The application bar
        /// stays hidden for the length of the stroke.
        /// </summary>
        private void image1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResetDrawing();
            iDrawing = true;
            // Positions are taken relative to the page, which matches bitmap coordinates because
            // every bitmap is resized to the page's ActualWidth and ActualHeight.
            iLinePoint1.X = e.GetPosition(this).X;
            iLinePoint1.Y = e.GetPosition(this).Y;

            this.ApplicationBar.IsVisible = false;
        }

        /// <summary>
        /// The release point closes the last segment; if the finger never moved, start and end are
        /// the same point and a single circle is stamped, so a plain tap still wipes.
        /// </summary>
        private void image1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            iLinePoint2.X = e.GetPosition(this).X;
            iLinePoint2.Y = e.GetPosition(this).Y;
            if (LineReady())
            {
                DrawMaskLine(iLinePoint1, iLinePoint2);
            }

            // Clearing the points makes the next press start a new stroke rather than joining on
            // to this one.
            ResetDrawing();
            iDrawing = false;

            this.ApplicationBar.IsVisible = true;
        }


        /// <summary>
        /// While drawing, each move draws from the previous point to the current one and then
        /// advances the start, so a stroke is a chain of short segments and each joint between them
        /// is stamped twice. Moves outside a stroke only update iLinePoint2.
        /// </summary>
        private void image1_MouseMove(object sender, MouseEventArgs e)
        {
            iLinePoint2.X = e.GetPosition(this).X;
            iLinePoint2.Y = e.GetPosition(this).Y;
            if (iDrawing && LineReady())
            {
                DrawMaskLine(iLinePoint1, iLinePoint2);
                iLinePoint1.X = iLinePoint2.X;
                iLinePoint1.Y = iLinePoint2.Y;
            }
        }

        /// <summary>
        /// Start and end of the current segment; -1 in X marks an unset point.
        /// </summary>
        static Point iLinePoint1;
        static Point iLinePoint2;

        /// <summary>
        /// Only X is tested, since ResetDrawing always sets both coordinates to -1 together.
        /// </summary>
        private bool LineReady()
        {
            if (iLinePoint1.X > -1 && iLinePoint2.X > -1) 
                return true;

            return false;
        }

        // clear all the points we stored, ready for the next line
        private void ResetDrawing()
        {
            iLinePoint1 = new Point(-1,-1);
            iLinePoint2 = new Point(-1, -1);
        }

        #endregion

        #region Drawing algos

        /// <summary>
        /// Stamps the pen along the segment from aFrom to aTo into maskBitmap and viewBitmap, then
        /// shows the result. Stride equals the width because Pixels holds one int per pixel.
        /// </summary>
        private void DrawMaskLine(Point aFrom, Point aTo)
        {
            int stride, h, w;
            w = viewBitmap.PixelWidth;
            stride = viewBitmap.PixelWidth;
            h = viewBitmap.PixelHeight;

            int x0 = (int)aFrom.X;
            int y0 = (int)aFrom.Y;
            int x1 = (int)aTo.X;
            int y1 = (int)aTo.Y;

            // Outermost ring radius; iGradientTable has 20 entries, indices 0 to 19, so the radius
            // cannot exceed 19 without reading past it.
            int radius = 19; // match ice image

            // Bresenham's line algorithm for all octants

            int deltax = x1 - x0;
            int deltay = y1 - y0;
            int x = x0;
            int y = y0;

            int ystep;
            int xstep;

            if (deltay < 0)
            {
                deltay = -deltay;
                ystep = -1;
            }
            else
                ystep = 1;

            if (deltax < 0)
            {
                deltax = -deltax;
                xstep = -1;
            }
            else
                xstep = 1;

            // Deltas are doubled so the half-step in the initial error term stays an integer.
            deltay <<= 1;
            deltax <<= 1;

            // The start point is stamped before the loop, so a zero-length segment still gets one
            // circle.
            circleMidpointFilled(x, y, radius, 0, stride, h, w);

            // The longer axis drives the loop and advances every step, while the other axis steps
            // whenever error is non-negative. Example: (0,0) to (4,2) gives doubled deltas 8 and
            // 4, error starts at 0, and stamps land at (1,1), (2,1), (3,2) and (4,2).
            if (deltax > deltay)
            {
                int error = deltay - (deltax >> 1);

                while (x != x1)
                {
                    if (error >= 0)
                    {
                        y += ystep;
                        error -= deltax;
                    }

                    x += xstep;

                    error += deltay;

                    circleMidpointFilled(x, y, radius, 0, stride, h, w);

                }
            }
            else
            {
                int error = deltax - (deltay >> 1);

                while (y != y1)
                {
                    if (error >= 0)
                    {
                        x += xstep;
                        error -= deltay;
                    }

                    y += ystep;

                    error += deltax;

                    circleMidpointFilled(x, y, radius, 0, stride, h, w);

                }

            }

            // Invalidate is needed after writing Pixels directly so the changed bitmap is redrawn.
            viewBitmap.Invalidate();
            image1.Source = viewBitmap;
        }

        /// <summary>
        /// Applies one pen touch with floor val to a single pixel, lowering its mask coverage and
        /// writing the new ice-over-background colour to viewBitmap and maskBitmap. Coordinates
        /// outside the bitmap are ignored.
        /// </summary>
        private void SetPixelData(int val, int x, int y, int stride, int h, int w)
        {
            // was having issues with the last horizontal and vertical lines not being set
            if (y <= -1 || y >= h || x <= -1 || x >= w) return;

            int offset = y * stride + x;

            uint pixelValue = (uint)maskBitmap.Pixels[offset];

            byte a = (byte)(pixelValue >> 24 );
            
            // The pen only ever lowers coverage: a pixel already at or below this ring's floor is
            // left as it is.
            if (a <= val) return;

            // get ice color
            uint iceVal = (uint)iceBitmap.Pixels[offset];
            byte ia = (byte)(iceVal >> 24);
            int mult = ia;
            if (mult == 0) mult = 1;
            // Undoes premultiplied alpha: 65280 is 255 * 256, so channel * mult >> 8 is about
            // channel * 255 / alpha. Example: alpha 128 and channel 64 give mult 510 and 64 * 510
            // >> 8 = 127. Zero alpha is treated as 1 to avoid dividing by zero.
            mult = 65280 / mult;
            Color pMask = Color.FromArgb(ia, (byte)(((iceVal )  >> 16 & 255) * mult >> 8), (byte)(((iceVal ) >> 8 & 255) * mult >> 8), (byte)(((iceVal ) & 255) * mult >> 8));
            
            // get back/dest color
            uint bgVal = (uint)bgBitmap.Pixels[offset];
            byte ba = (byte)(bgVal >> 24);
            mult = ba;
            if (mult == 0) mult = 1;
            mult = 65280 / mult;
            Color bgMask = Color.FromArgb(ba, (byte)(((bgVal) >> 16 & 255) * mult >> 8), (byte)(((bgVal) >> 8 & 255) * mult >> 8), (byte)(((bgVal) & 255) * mult >> 8));

            // new mask alpha - prevent the pen going too opaque
            pMask.A = (byte)Math.Max(val, a - 2);

            // mask pen color
            Color mask;
            // pMask.A now holds the new coverage, at most 2 below the old value and never under
            // val, so a pixel fades over repeated passes; coverage 240 under floor 0 becomes 238.
            // The ice colour is blended over the background by that coverage into an opaque view
            // pixel.
            mask = new Color();
            mask.A = 255;
            mask.B = (byte)((pMask.B * pMask.A + bgMask.B * (255 - pMask.A)) / 255);
            mask.R = (byte)((pMask.R * pMask.A + bgMask.R * (255 - pMask.A)) / 255);
            mask.G = (byte)((pMask.G * pMask.A + bgMask.G * (255 - pMask.A)) / 255);

            viewBitmap.Pixels[offset] = mask.A << 24 | mask.R << 16 | mask.G << 8 | mask.B;

            mask.A = pMask.A;
            // The mask keeps the blended colour with the new coverage as alpha; only that alpha is
            // read back later, by the next touch and by the rebuild on page load.
            maskBitmap.Pixels[offset] = mask.A << 24 | mask.R << 16 | mask.G << 8 | mask.B;

        }


        /// <summary>
        /// Plots the symmetric copies of one midpoint-circle step. The x == 0 and x == y cases plot
        /// four points, because the eight reflections would hit the same pixels twice and each
        /// SetPixelData call lowers coverage again. Steps with x &gt; y plot nothing.
        /// </summary>
        private void circlePoints(int cx, int cy, int x, int y, int pix, int stride, int h, int w)
        {
            if (x == 0)
            {
                SetPixelData(pix, cx, cy + y, stride, h, w);
                SetPixelData(pix, cx, cy - y, stride, h, w);
                SetPixelData(pix, cx + y, cy, stride, h, w);
                SetPixelData(pix, cx - y, cy, stride, h, w);
            }
            else if (x == y)
            {
                SetPixelData(pix, cx + x, cy + y, stride, h, w);
                SetPixelData(pix, cx - x, cy + y, stride, h, w);
                SetPixelData(pix, cx + x, cy - y, stride, h, w);
                SetPixelData(pix, cx - x, cy - y, stride, h, w);
            }
            else if (x < y)
            {
                SetPixelData(pix, cx + x, cy + y, stride, h, w);
                SetPixelData(pix, cx - x, cy + y, stride, h, w);
                SetPixelData(pix, cx + x, cy - y, stride, h, w);
                SetPixelData(pix, cx - x, cy - y, stride, h, w);
                SetPixelData(pix, cx + y, cy + x, stride, h, w);
                SetPixelData(pix, cx - y, cy + x, stride, h, w);
                SetPixelData(pix, cx + y, cy - x, stride, h, w);
                SetPixelData(pix, cx - y, cy - x, stride, h, w);
            }
        }
        

        /// <summary>
        /// Midpoint circle for one ring: starting at (0, radius), x advances each step and y drops
        /// when the decision value p is non-negative, stopping at the 45 degree point while
        /// circlePoints covers the other octants. For radius 19, p starts at (5 - 76) / 4 = -17
        /// with integer division.
        /// </summary>
        private void circleMidpoint(int xCenter, int yCenter, int radius, int pix, int stride, int h, int w)
        {
            int x = 0;
            int y = radius;
            int p = (5 - radius * 4) / 4;
            circlePoints(xCenter, yCenter, x, y, pix, stride, h, w);

            while (x < y)
            {
                x++;
                if (p < 0)
                {
                    p += 2 * x + 1;
                }
                else
                {
                    y--;
                    p += 2 * (x - y) + 1;
                }
                circlePoints(xCenter, yCenter, x, y, pix, stride, h, w);
            }
        }

        /// <summary>
        /// Fills a disc as rings from the radius down to 0, each with its own table floor, so the
        /// rim can only wipe coverage down to 27 while the centre can reach 0.
        /// </summary>
        private void circleMidpointFilled(int xCenter, int yCenter, int radius, int c, int stride, int h, int w)
        {
            for(int i = radius; i > -1; i --)
                circleMidpoint(xCenter, yCenter, i, iGradientTable[i] , stride, h, w);
        }

        #endregion

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // load ice graphic
            iceBitmap = LoadJpegImage("ice.jpg");
            // Resized to the page's laid-out size so touch coordinates index bitmap pixels
            // directly; ActualWidth and ActualHeight have values once the page has been laid out,
            // as it has by Loaded.
            iceBitmap = iceBitmap.Resize((int)this.ActualWidth, (int)this.ActualHeight, WriteableBitmapExtensions.Interpolation.NearestNeighbor);
            
            viewBitmap = iceBitmap.Clone();

            // A null mask means no wipe exists yet in this process, so the mask is built fresh;
            // otherwise the kept mask and background are recombined into a new view.
            if (maskBitmap == null)
            {
                // duplicate the ice mask 
                // modify alpha to (240)

                for (int y = 0; y < viewBitmap.PixelHeight; y++)
                {
                    for (int x = 0; x < viewBitmap.PixelWidth; x++)
                    {
                        int offset = y * viewBitmap.PixelWidth + x;
                        uint pixelValue = (uint)iceBitmap.Pixels[offset];
                        // Each pixel keeps the ice colour, un-premultiplied as in SetPixelData,
                        // but its coverage is set to 240; the pen lowers it from there.
                        byte alpha = 240;
                        int mult = (byte)(pixelValue >> 24);
                        if (mult == 0) mult = 1;
                        mult = 65280 / mult;

                        Color c = Color.FromArgb(alpha, (byte)(((pixelValue ) >> 16 & 255) * mult >> 8), (byte)(((pixelValue ) >> 8 & 255) * mult >> 8), (byte)(((pixelValue ) & 255) * mult >> 8));
                        viewBitmap.Pixels[offset] = c.A << 24 | c.R << 16 | c.G << 8 | c.B; 

                    }
                }

                viewBitmap.Invalidate();

                // The mask is copied from the prepared view, while image1 shows the untouched ice
                // picture until the first stroke replaces its source.
                maskBitmap = viewBitmap.Clone();

                image1.Source = iceBitmap;

                // same for the background, but without messing with the mask
                bgBitmap = LoadJpegImage("mainbg.jpg");
                // The background is stretched the same way so its pixels line up with the ice and
                // mask.
                bgBitmap = bgBitmap.Resize((int)this.ActualWidth, (int)this.ActualHeight, WriteableBitmapExtensions.Interpolation.NearestNeighbor);

            }
            else
            {
                // recreate the view anew 

                for (int y = 0; y < viewBitmap.PixelHeight; y++)
                {
                    for (int x = 0; x < viewBitmap.PixelWidth; x++)
                    {
                        int offset = y * viewBitmap.PixelWidth + x;
                        
                        // get ice info
                        uint iceVal = (uint)iceBitmap.Pixels[offset];
                        byte alpha = (byte)(iceVal >> 24);
                        int mult = alpha ;
                        if (mult == 0) mult = 1;
                        mult = 65280 / mult;
                        Color pMask = Color.FromArgb(alpha, (byte)(((iceVal) >> 16 & 255) * mult >> 8), (byte)(((iceVal) >> 8 & 255) * mult >> 8), (byte)(((iceVal) & 255) * mult >> 8));

                        // get bg info
                        uint bgVal = (uint)bgBitmap.Pixels[offset];
                        alpha = (byte)(bgVal >> 24);
                        mult = alpha;
                        if (mult == 0) mult = 1;
                        mult = 65280 / mult;
                        Color bgMask = Color.FromArgb(alpha, (byte)(((bgVal) >> 16 & 255) * mult >> 8), (byte)(((bgVal) >> 8 & 255) * mult >> 8), (byte)(((bgVal) & 255) * mult >> 8));
                        
                        // get mask info
                        uint maskVal = (uint)maskBitmap.Pixels[offset];
                        // Only this alpha is used below; the mask's colour channels are not.
                        alpha = (byte)(maskVal >> 24);
                        mult = alpha;
                        if (mult == 0) mult = 1;
                        mult = 65280 / mult; 
                        Color msMask = Color.FromArgb(alpha, (byte)(((maskVal ) >> 16 & 255) * mult >> 8), (byte)(((maskVal ) >> 8 & 255) * mult >> 8), (byte)(((maskVal ) & 255) * mult >> 8));
                        
                        // mask pen color
                        Color mask;
                        mask = new Color();
                        mask.A = 255;
                        // Ice is blended over the background by the stored coverage, using the
                        // same formula as SetPixelData.
                        mask.B = (byte)((pMask.B * msMask.A + bgMask.B * (255 - msMask.A)) / 255);
                        mask.R = (byte)((pMask.R * msMask.A + bgMask.R * (255 - msMask.A)) / 255);
                        mask.G = (byte)((pMask.G * msMask.A + bgMask.G * (255 - msMask.A)) / 255);

                        viewBitmap.Pixels[offset] = mask.A << 24 | mask.R << 16 | mask.G << 8 | mask.B; 
                        
                    }
                }

                viewBitmap.Invalidate();

                image1.Source = viewBitmap;
                
            }


            this.ApplicationBar.IsVisible = true;
        }

        

        /// <summary>
        /// Reads a JPEG packaged with the app through a relative resource URI and decodes it into a
        /// WriteableBitmap; the resource stream is disposed once decoding returns.
        /// </summary>
        private WriteableBitmap LoadJpegImage(String fn)
        {
            StreamResourceInfo sri = null;
            Uri uri = new Uri(fn, UriKind.Relative);
            sri = Application.GetResourceStream(uri);
            using (sri.Stream)
            {
                return PictureDecoder.DecodeJpeg(sri.Stream);
            }
        }

        private static PhotoChooserTask photoChooserTask;

        /// <summary>
        /// Writes the composite as a JPEG at quality 85 to a temporary file in isolated storage,
        /// replacing any earlier copy, then reopens that file and passes its stream to
        /// MediaLibrary.SavePicture under the name iceeffect.jpg.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            // Save picture to the media library

            //  save temp jpg file
            String tempFilename = "iceeffecttmp.jpg";
            IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication();

            if (userStore.FileExists(tempFilename) == true) { userStore.DeleteFile(tempFilename); }

            // get a host based file descriptor and save to that
            var fileStream = userStore.CreateFile(tempFilename);

            try
            {
                viewBitmap.SaveJpeg(fileStream, viewBitmap.PixelWidth, viewBitmap.PixelHeight, 0, 85);
            }
            finally
            {
                // The write stream is closed before the same file is opened again for reading.
                fileStream.Close();
            }

            // reopen the tmp jpeg file for reading
            fileStream = userStore.OpenFile(tempFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read);

            MediaLibrary fdmMediaLibrary = new MediaLibrary();
            // save the picture to the media library as iceeffect.jpg
            try
            {
                fdmMediaLibrary.SavePicture("iceeffect.jpg", fileStream);
            }
            finally
            {
                fileStream.Close();
            }
        }

        /// <summary>
        /// Discards the wipe by copying fresh ice into both the view and the mask; the background
        /// is kept.
        /// </summary>
        private void btnDelete_Click(object sender, EventArgs e)
        {
            viewBitmap = iceBitmap.Clone();

            maskBitmap = viewBitmap.Clone();

            image1.Source = viewBitmap;

        }

        private void btnImportPicture_Click(object sender, EventArgs e)
        {
            photoChooserTask.Show();
        }

        /// <summary>
        /// A cancelled chooser gives no photo and nothing changes. Otherwise the wipe is cleared,
        /// the photo is decoded into bgBitmap and stretched with nearest-neighbour sampling to the
        /// page size so it lines up with the other bitmaps.
        /// </summary>
        void photoChooserTask_Completed(object sender, PhotoResult e)
        {
            if (e.ChosenPhoto != null)
            {
                viewBitmap = iceBitmap.Clone();

                maskBitmap = viewBitmap.Clone();

                image1.Source = viewBitmap;

                bgBitmap.SetSource(e.ChosenPhoto);

                bgBitmap = bgBitmap.Resize((int)this.ActualWidth, (int)this.ActualHeight, WriteableBitmapExtensions.Interpolation.NearestNeighbor);
            }
        }

        private void btnWebsite_Click(object sender, EventArgs e)
        {
            // Opens the app's web page in the phone's browser.
            WebBrowserTask browserTask = new WebBrowserTask();
            browserTask.URL = "http://apps.example/iceeffect";
            browserTask.Show();

        }
    }
}
