/*
 * Runs the app in process through PhoneHost, feeding it a script of touches, app bar taps and
 * chooser answers on standard input, and checks what results: pixels of the shown bitmap, alpha of
 * MainPage's static mask, size and colour of its background, the saved JPEG, console output and
 * isolated storage. Launch resets MainPage's statics first, so each test starts as a fresh process
 * would.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Xunit;

namespace IceEffect.Tests
{
    // The jobs share the app's static bitmaps and the console, so they stay in one class, which
    // xunit runs one test at a time.
    public class JobTests
    {
        // The content pictures are flat colours: ice.jpg about (200, 230, 250), mainbg.jpg about
        // (20, 30, 90). The red channel tells them apart.
        const int IceRed = 200;
        const string Stroke = "down 100 100\nmove 300 400\nup 300 400\n";
        /// <summary>
        /// Index is y * 480 + x on the 480 px wide page: pixel (200, 250), the midpoint of Stroke's
        /// line from (100, 100) to (300, 400).
        /// </summary>
        static readonly int OnStroke = 250 * 480 + 200;
        /// <summary>
        /// The stroke's direction (200, 300) has unit normal about (0.83, -0.55); 40 px along it
        /// from (200, 250) gives (233, 228).
        /// </summary>
        static readonly int OffStroke = 228 * 480 + 233; // 40 px from the stroke's middle, across it

        static MainPage Page { get { return (MainPage)((App)Application.Current).RootFrame.Content; } }
        static WriteableBitmap View { get { return ((Image)((Grid)Page.Content).Children[0]).Source; } }
        /// <summary>
        /// Pixels are premultiplied ARGB ints; for the opaque content pictures red is the plain
        /// channel in bits 16 to 23.
        /// </summary>
        static int Red(int pixel) { return pixel >> 16 & 255; }
        static int Alpha(int pixel) { return pixel >> 24 & 255; }

        /// <summary>
        /// The result of Command is dropped, so a line it does not know is skipped silently.
        /// </summary>
        static void Touch(params string[] commands)
        {
            foreach (string command in commands) {
                PhoneHost.Command(command);
            }
        }

        /// <summary>Starts the app as a new process does, with MainPage's static fields at their defaults.</summary>
        static int Launch(string input, params string[] args)
        {
            // Value-type statics get their default through Activator.CreateInstance and references
            // get null; without this, bitmaps left by an earlier test would carry into the next
            // launch.
            foreach (FieldInfo field in typeof(MainPage).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
            // Main reads commands until this reader ends, then raises Closing and returns, so
            // Launch returns after the whole script has run; the photo chooser reads its answers
            // from the same reader.
            Console.SetIn(new StringReader(input));
            return PhoneHost.Main(args);
        }

        [Fact]
        public void LaunchShowsTheIceOverTheBackground()
        {
            Assert.Equal(0, Launch(""));

            // Top left corner, the page's middle and the bottom right corner (480 * 800 - 1) all
            // show the ice.
            Assert.All(new[] { 0, OnStroke, 480 * 800 - 1 }, i => Assert.InRange(Red(View.Pixels[i]), IceRed - 3, IceRed + 3));
            Assert.True(MainPage.maskBitmap.Pixels.All(p => Alpha(p) == 240));
            Assert.Equal(new[] { 480, 800 }, new[] { MainPage.bgBitmap.PixelWidth, MainPage.bgBitmap.PixelHeight });
        }

        [Fact]
        public void WipeLowersTheMaskUnderTheStrokeOnly()
        {
            Launch("");
            int[] maskBefore = (int[])MainPage.maskBitmap.Pixels.Clone();
            int viewBefore = View.Pixels[OffStroke];

            // A move with no finger down changes nothing.
            Touch("move 300 400");
            Assert.Equal(maskBefore, MainPage.maskBitmap.Pixels);

            Touch("down 100 100");
            // The app bar hides while the finger is down and shows again after up.
            Assert.False(Page.ApplicationBar.IsVisible);
            Touch("move 300 400", "up 300 400");
            Assert.True(Page.ApplicationBar.IsVisible);

            Assert.True(Alpha(MainPage.maskBitmap.Pixels[OnStroke]) < 240);
            Assert.True(Red(View.Pixels[OnStroke]) < IceRed - 20);
            Assert.Equal(maskBefore[OffStroke], MainPage.maskBitmap.Pixels[OffStroke]);
            Assert.Equal(Red(viewBefore), Red(View.Pixels[OffStroke]));
        }

        [Fact]
        public void StrokesStayOnThePageAndNeverRaiseTheMask()
        {
            Launch("");
            // Along the top edge the soft circles reach past the page.
            for (int pass = 0; pass < 10; pass++) {
                Touch("down 0 0", "move 479 0", "up 479 0");
            }
            Assert.Equal(0, Alpha(MainPage.maskBitmap.Pixels[240]));

            // A stroke beside the wiped line reaches it with its rim, whose target alpha is higher.
            Touch("down 0 15", "move 479 15", "up 479 15");
            Assert.Equal(0, Alpha(MainPage.maskBitmap.Pixels[240]));
        }

        [Fact]
        public void SaveWritesTheWipedViewToThePictureLibrary()
        {
            string saved = Path.Combine("SavedPictures", "iceeffect.jpg");
            // The stub library writes under SavedPictures in the current folder; deleting first
            // makes the test read only this run's picture.
            if (File.Exists(saved)) File.Delete(saved);

            Assert.Equal(0, Launch(Stroke + "tap save\n"));

            var picture = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(saved), StbImageSharp.ColorComponents.RedGreenBlue);
            Assert.Equal(new[] { 480, 800 }, new[] { picture.Width, picture.Height });
            // Data holds three bytes per pixel, so index * 3 is the red byte.
            Assert.True(picture.Data[OnStroke * 3] < IceRed - 20);
            Assert.InRange(picture.Data[OffStroke * 3], IceRed - 3, IceRed + 3);
        }

        [Fact]
        public void ClearBringsTheIceBack()
        {
            Launch(Stroke + "tap clear\n");

            Assert.InRange(Red(View.Pixels[OnStroke]), IceRed - 3, IceRed + 3);
            // After clear the mask is fully opaque (255), not the 240 a launch gives.
            Assert.Equal(255, Alpha(MainPage.maskBitmap.Pixels[OnStroke]));
        }

        [Fact]
        public void ChosenPhotoBecomesTheBackgroundAndCancelKeepsIt()
        {
            string photo = Path.Combine(Path.GetTempPath(), "iceeffect-photo.png");
            byte[] red = Enumerable.Range(0, 100 * 50).SelectMany(i => new byte[] { 255, 0, 0 }).ToArray();
            using (var file = File.Create(photo))
                new StbImageWriteSharp.ImageWriter().WritePng(red, 100, 50, StbImageWriteSharp.ColorComponents.RedGreenBlue, file);

            // The first tap reads the photo's path on the next line; the second tap reads an empty
            // line, which cancels and must keep the red background.
            Launch("tap picture\n" + photo + "\ntap picture\n\n");

            Assert.Equal(new[] { 480, 800 }, new[] { MainPage.bgBitmap.PixelWidth, MainPage.bgBitmap.PixelHeight });
            // The 100x50 red photo is stretched to the full 480x800 page, every pixel opaque red.
            Assert.True(MainPage.bgBitmap.Pixels.All(p => p == unchecked((int)0xFFFF0000)));
        }

        [Fact]
        public void WebsiteOpensTheAppsPage()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try {
                Launch("tap website\n");
            } finally {
                // Restoring in finally keeps later tests writing to the real console even if
                // Launch throws.
                Console.SetOut(console);
            }

            Assert.Contains("browser: http://apps.example/iceeffect", output.ToString());
        }

        [Fact]
        public void DeactivatedWipeComesBackOnActivation()
        {
            // The deactivate command raises Deactivated and ends Main with 0, as the phone ends a
            // deactivated app.
            Assert.Equal(0, Launch("down 50 50\nmove 400 700\nup 400 700\ndeactivate\n"));

            Assert.Equal(0, Launch("", "activated"));
            // (225, 375) is the midpoint of the stroke from (50, 50) to (400, 700); (400, 100)
            // lies far from it, so the restored wipe must show there as less ice red.
            Assert.True(Red(View.Pixels[375 * 480 + 225]) < Red(View.Pixels[100 * 480 + 400]) - 20);

            using (var store = IsolatedStorageFile.GetUserStoreForApplication()) {
                // With both stored files gone, the next activation must fall back to the fresh 240
                // mask.
                store.DeleteFile("iceeffect.mask");
                store.DeleteFile("iceeffect.bg");
            }
            Launch("", "activated");
            Assert.True(MainPage.maskBitmap.Pixels.All(p => Alpha(p) == 240));
        }
    }
}
