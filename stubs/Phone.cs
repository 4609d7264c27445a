// Stands in for the Windows Phone platform's pages, frame, shell and tasks (Microsoft.Phone.*), so
// that the app runs here. Only the members the app and its XAML use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : ContentControl
    {
        public ApplicationBar ApplicationBar { get; set; }
    }

    public class PhoneApplicationFrame : ContentControl
    {
        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        /// <summary>Opens the page whose XAML the uri names, laid out on the phone's 480x800 portrait screen.</summary>
        public void Navigate(Uri source)
        {
            string pageClass = (string)Application.ReadXaml(source.OriginalString)?.Attribute(XName.Get("Class", Application.XamlNamespace));
            Type pageType = pageClass == null ? null : typeof(PhoneApplicationFrame).Assembly.GetType(pageClass);
            if (pageType == null) {
                NavigationFailed?.Invoke(this, new NavigationFailedEventArgs());
                return;
            }

            var page = (PhoneApplicationPage)Activator.CreateInstance(pageType);
            page.ActualWidth = 480;
            page.ActualHeight = 800;
            Content = page;
            Navigated?.Invoke(this, new NavigationEventArgs());
            page.RaiseLoaded();
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public class ApplicationBar
    {
        public bool IsVisible { get; set; }
        public List<ApplicationBarIconButton> Buttons { get; } = new List<ApplicationBarIconButton>();
    }

    public class ApplicationBarIconButton
    {
        public string Text { get; set; }
        public event EventHandler Click;

        internal void RaiseClick() { Click?.Invoke(this, EventArgs.Empty); }
    }

    public class LaunchingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public PhoneApplicationService() { Current = this; }

        public static PhoneApplicationService Current { get; private set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching() { Launching?.Invoke(this, new LaunchingEventArgs()); }
        internal void RaiseActivated() { Activated?.Invoke(this, new ActivatedEventArgs()); }
        internal void RaiseDeactivated() { Deactivated?.Invoke(this, new DeactivatedEventArgs()); }
        internal void RaiseClosing() { Closing?.Invoke(this, new ClosingEventArgs()); }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class PhotoResult : EventArgs
    {
        public Stream ChosenPhoto { get; internal set; }
    }

    /// <summary>The chooser reads the user's answer from standard input: a picture file's path, or an
    /// empty line to cancel.</summary>
    public class PhotoChooserTask
    {
        public bool ShowCamera { get; set; }
        public event EventHandler<PhotoResult> Completed;

        public void Show()
        {
            string path = Console.ReadLine();
            // The chooser owns the photo's stream and closes it once the app has handled it.
            using (Stream photo = string.IsNullOrEmpty(path) ? null : File.OpenRead(path))
                Completed?.Invoke(this, new PhotoResult { ChosenPhoto = photo });
        }
    }

    /// <summary>There is no browser here: Show writes the one line a browser stand-in can give.</summary>
    public class WebBrowserTask
    {
        public string URL { get; set; }

        public void Show() { Console.WriteLine("browser: " + URL); }
    }
}
