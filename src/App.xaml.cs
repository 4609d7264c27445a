/*
 * Keeps two bitmaps, held in static fields of MainPage, across deactivation by writing each to its
 * own isolated-storage file and reading it back on activation. The file format starts with width
 * and height as two-byte big-endian values, followed by each pixel's 32-bit value as four bytes,
 * high byte first. The constructor loads App.xaml and then builds the root frame, which becomes
 * the visible root only after its first navigation.
 */
using System;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using System.IO;
using System.Windows.Media.Imaging;

namespace IceEffect
{
    public class App : Application
    {
        /// <summary>
        /// Created by InitializePhoneApplication and shown as RootVisual once the first navigation
        /// completes.
        /// </summary>
        public
        PhoneApplicationFrame RootFrame { get; private set; }

        public 
        App()
        {
            base.UnhandledException += this.Application_UnhandledException;

            if (Debugger.IsAttached) {
                Application.Current.Host.Settings.EnableFrameRateCounter = true;
            }

            this.InitializeComponent();

            this.InitializePhoneApplication();
        }

        private void
        Application_Launching(object sender, LaunchingEventArgs e)
        {
        }


        private void
        Application_Activated(object sender, ActivatedEventArgs e)
        {
            // LoadIfExists returns an empty array for a missing file, so a zero length means the
            // current static bitmap is kept as it is.
            byte[] retVal = LoadIfExists("iceeffect.mask");
            if (retVal.Length > 0) {
                MainPage.maskBitmap = GetImage(retVal);
            }

            retVal = LoadIfExists("iceeffect.bg");
            if (retVal.Length > 0) {
                MainPage.bgBitmap = GetImage(retVal);
            }
        }


        private void
        Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // FileMode.Create in SaveToDisk replaces any earlier file, so each file holds only the
            // latest state.
            SaveToDisk(GetSaveBuffer(MainPage.maskBitmap), "iceeffect.mask");
            SaveToDisk(GetSaveBuffer(MainPage.bgBitmap), "iceeffect.bg");
        }


        private void
        Application_Closing(object sender, ClosingEventArgs e)
        {
        }


        private void
        RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached) {
                Debugger.Break();
            }
        }


        private void
        Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached) {
                Debugger.Break();
            }
        }

        
        /// <summary>
        /// Reads the whole file with a single Read call into an array sized to the stream length; a
        /// missing file gives an empty array rather than null.
        /// </summary>
        private static byte[]
        LoadIfExists(string fileName)
        {
            byte[] retVal;
            using (var store = IsolatedStorageFile.GetUserStoreForApplication()) {

                if (store.FileExists(fileName)) {

                    using (var reader = store.OpenFile(fileName, FileMode.Open)) {
                        retVal = new byte[reader.Length];
                        reader.Read(retVal, 0, retVal.Length);
                    }

                } else {
                    retVal = new byte[0];
                }
            }

            return retVal;
        }


        private static void SaveToDisk(byte[] buffer, string fileName)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication()) {

                using (var writer = new IsolatedStorageFileStream(fileName, FileMode.Create, store)) {
                    writer.Write(buffer, 0, buffer.Length);
                }
            }
        }


        /// <summary>
        /// Rebuilds a bitmap from the GetSaveBuffer layout; for header bytes 01 2C 00 C8 the size
        /// is 300 x 200, giving 60000 pixels read from bytes 4 through 240003.
        /// </summary>
        private static WriteableBitmap GetImage(byte[] buffer)
        {
            int width = (buffer[0] * 256) + buffer[1];
            int height = (buffer[2] * 256) + buffer[3];
            long texelCount = (width * height);

            WriteableBitmap retVal = new WriteableBitmap(width, height);

            int ptr = 4;
            for (int i = 0; i < texelCount; i++) {
                // Four bytes are packed high byte first, so 0xFF,0x10,0x20,0x30 becomes the pixel
                // value 0xFF102030.
                int texel = buffer[ptr++];
                texel = (texel << 8) | buffer[ptr++];
                texel = (texel << 8) | buffer[ptr++];
                texel = (texel << 8) | buffer[ptr++];
                retVal.Pixels[i] = texel;
            }

            return retVal;
        }


        private static byte[]
        GetSaveBuffer(WriteableBitmap bitmap)
        {
            // The product is computed in int before it is widened to long.
            long texelCount = (bitmap.PixelWidth * bitmap.PixelHeight);
            long bufferSize = (texelCount * 4) + 4;
            byte[] retVal = new byte[bufferSize];

            long retValPtr = 0;
            // Width is split into high and low bytes, e.g. 300 gives 1 and 44, which GetImage
            // recombines as 1*256+44.
            retVal[retValPtr++] = (byte)((bitmap.PixelWidth / 256) & 0xff);
            retVal[retValPtr++] = (byte)((bitmap.PixelWidth % 256) & 0xff);
            retVal[retValPtr++] = (byte)((bitmap.PixelHeight / 256) & 0xff);
            retVal[retValPtr++] = (byte)((bitmap.PixelHeight % 256) & 0xff);

            for (int i = 0; i < texelCount; i++) {
                // Each pixel is written high byte first, matching the left shifts in GetImage.
                retVal[retValPtr++] = (byte)((bitmap.Pixels[i] >> 24) & 0xff);
                retVal[retValPtr++] = (byte)((bitmap.Pixels[i] >> 16) & 0xff);
                retVal[retValPtr++] = (byte)((bitmap.Pixels[i] >> 8) & 0xff);
                retVal[retValPtr++] = (byte)(bitmap.Pixels[i] & 0xff);
            }

            return retVal;
        }


        /// <summary>
        /// Keeps a repeated InitializePhoneApplication call from creating a second frame.
        /// </summary>
        private bool phoneApplicationInitialized = false;

        private void
        InitializePhoneApplication()
        {
            if (phoneApplicationInitialized) {
                return;
            }

            RootFrame = new PhoneApplicationFrame();
            // The frame is not made visible here; CompleteInitializePhoneApplication does that on
            // the first Navigated event.
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;
            phoneApplicationInitialized = true;
        }
 

        private void 
        CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            if (RootVisual != RootFrame) {
                RootVisual = RootFrame;
            }

            // Unsubscribing makes the root-visual assignment run only on the first navigation.
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }
      
        /// <summary>
        /// Set by InitializeComponent so App.xaml is loaded only once.
        /// </summary>
        private bool _contentLoaded;

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void 
        InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/IceEffect;component/App.xaml", System.UriKind.Relative));
        }
    }
}
