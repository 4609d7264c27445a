// Stands in for the phone itself, as part of the Windows Phone stand-in: it starts the app as the
// phone does, hands the page the finger's touches and the app bar's taps read from standard input,
// and sends the app away or brings it back.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace IceEffect
{
    public static class PhoneHost
    {
        /// <summary>Runs the app on the commands of standard input; the argument "activated" brings
        /// it back after a deactivation instead of launching it.</summary>
        public static int Main(string[] args)
        {
            Start(args.Length > 0 && args[0] == "activated");
            for (string line; (line = Console.ReadLine()) != null; ) {
                try {
                    if (line == "deactivate") {
                        // The phone ends a deactivated app.
                        PhoneApplicationService.Current.RaiseDeactivated();
                        return 0;
                    }
                    if (!Command(line)) {
                        Console.Error.WriteLine("unknown command: " + line);
                    }
                } catch (Exception exception) {
                    if (!Application.Current.RaiseUnhandledException(exception)) {
                        Console.Error.WriteLine(exception.Message);
                        return 1;
                    }
                }
            }

            // End of input: the user leaves with Back.
            PhoneApplicationService.Current.RaiseClosing();
            return 0;
        }

        public static void Start(bool activated)
        {
            var app = new App();
            if (activated) {
                PhoneApplicationService.Current.RaiseActivated();
            } else {
                PhoneApplicationService.Current.RaiseLaunching();
            }
            app.RootFrame.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        }

        /// <summary>Carries out "down|move|up X Y" or "tap LABEL"; false for a line it does not know.</summary>
        public static bool Command(string line)
        {
            string[] words = line.Split(' ');
            var page = (PhoneApplicationPage)((PhoneApplicationFrame)Application.Current.RootVisual).Content;
            if (words.Length == 3 && new[] { "down", "move", "up" }.Contains(words[0])
                && double.TryParse(words[1], out double x) && double.TryParse(words[2], out double y)) {
                ElementUnder(page).RaiseTouch(words[0], new Point(x, y));
                return true;
            }

            ApplicationBarIconButton button = words.Length == 2 && words[0] == "tap"
                ? page.ApplicationBar.Buttons.FirstOrDefault(b => b.Text == words[1]) : null;
            button?.RaiseClick();
            return button != null;
        }

        /// <summary>Each element covers the whole page here, so the innermost one is under the finger.</summary>
        static UIElement ElementUnder(UIElement element)
        {
            UIElement inner = element is ContentControl control ? control.Content : (element as Grid)?.Children.LastOrDefault();
            return inner == null ? element : ElementUnder(inner);
        }
    }
}
