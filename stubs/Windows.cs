// Stands in for Silverlight for Windows Phone (System.Windows and its namespaces), so that the app
// runs here. Only the members the app and its XAML use; there is no renderer, so elements have no
// layout of their own and all sit at the page's top left corner.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Resources;
using System.Xml.Linq;

namespace System.Windows
{
    public struct Point
    {
        public double X, Y;

        public Point(double x, double y) { X = x; Y = y; }
    }

    public class RoutedEventArgs : EventArgs { }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class UIElement
    {
        public event EventHandler<MouseButtonEventArgs> MouseLeftButtonDown, MouseLeftButtonUp;
        public event EventHandler<MouseEventArgs> MouseMove;

        internal void RaiseTouch(string kind, Point position)
        {
            // Only this element's handlers run; in Silverlight these mouse events also bubble up
            // to the element's ancestors.
            if (kind == "move") MouseMove?.Invoke(this, new MouseEventArgs(position));
            else (kind == "down" ? MouseLeftButtonDown : MouseLeftButtonUp)?.Invoke(this, new MouseButtonEventArgs(position));
        }
    }

    public class FrameworkElement : UIElement
    {
        internal readonly Dictionary<string, object> names = new Dictionary<string, object>();

        public double ActualWidth { get; internal set; }
        public double ActualHeight { get; internal set; }
        public event EventHandler<RoutedEventArgs> Loaded;

        public object FindName(string name) { return names.TryGetValue(name, out var found) ? found : null; }

        internal void RaiseLoaded() { Loaded?.Invoke(this, new RoutedEventArgs()); }
    }

    public class Application
    {
        internal const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

        public Application() { Current = this; }

        public static Application Current { get; private set; }
        public UIElement RootVisual { get; set; }
        public Interop.SilverlightHost Host { get; } = new Interop.SilverlightHost();
        public List<object> ApplicationLifetimeObjects { get; } = new List<object>();
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>Returns whether a handler marked the exception handled.</summary>
        internal bool RaiseUnhandledException(Exception exception)
        {
            var args = new ApplicationUnhandledExceptionEventArgs();
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }

        /// <summary>Opens the content file beside the program, or returns null where there is none.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            string path = Path.Combine(AppContext.BaseDirectory, uriResource.OriginalString.TrimStart('/'));
            return File.Exists(path) ? new StreamResourceInfo(File.OpenRead(path)) : null;
        }

        /// <summary>Reads the XAML embedded for "/Assembly;component/Name.xaml" or "/Name.xaml", or null.</summary>
        internal static XElement ReadXaml(string path)
        {
            const string component = ";component/";
            int at = path.IndexOf(component);
            string name = at < 0 ? path.TrimStart('/') : path.Substring(at + component.Length);
            using (var stream = typeof(Application).Assembly.GetManifestResourceStream(name))
                return stream == null ? null : XElement.Load(stream);
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Build(component, ReadXaml(resourceLocator.OriginalString), component);
        }

        static void Build(object target, XElement element, object component)
        {
            Type type = target.GetType();
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration)) {
                // Only x:Name, event attributes, plain properties converted from strings and child
                // or property elements are read; markup extensions such as {StaticResource} are
                // not resolved here, unlike Silverlight, which resolves them.
                if (attribute.Name == XName.Get("Name", XamlNamespace) && component is FrameworkElement scope) {
                    scope.names[attribute.Value] = target;
                } else if (type.GetEvent(attribute.Name.LocalName) is EventInfo handler) {
                    handler.AddEventHandler(target, Delegate.CreateDelegate(handler.EventHandlerType, component, attribute.Value));
                } else if (type.GetProperty(attribute.Name.LocalName) is PropertyInfo property && property.CanWrite) {
                    property.SetValue(target, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(attribute.Value));
                }
            }

            foreach (XElement child in element.Elements()) {
                string name = child.Name.LocalName;
                if (name.Contains('.')) {
                    foreach (XElement item in child.Elements())
                        SetOrAdd(target, type.GetProperty(name.Substring(name.IndexOf('.') + 1)), Create(item, component));
                } else {
                    SetOrAdd(target, type.GetProperty("Content") ?? type.GetProperty("Children") ?? type.GetProperty("Buttons"), Create(child, component));
                }
            }
        }

        static void SetOrAdd(object target, PropertyInfo property, object value)
        {
            if (property.GetValue(target) is IList list) list.Add(value);
            else property.SetValue(target, value);
        }

        static object Create(XElement element, object component)
        {
            string ns = element.Name.NamespaceName;
            ns = ns.StartsWith("clr-namespace:") ? ns.Substring(14).Split(';')[0] : "System.Windows.Controls";
            object created = Activator.CreateInstance(typeof(Application).Assembly.GetType(ns + "." + element.Name.LocalName, true));
            Build(created, element, component);
            return created;
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        /// <summary>
        /// Only stored here; on the phone setting it shows the frame rate counter on screen.
        /// </summary>
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Controls
{
    public class ContentControl : FrameworkElement
    {
        public UIElement Content { get; set; }
    }

    public class Grid : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
    }

    public class Image : FrameworkElement
    {
        public System.Windows.Media.Imaging.WriteableBitmap Source { get; set; }
    }
}

namespace System.Windows.Input
{
    public class MouseEventArgs : RoutedEventArgs
    {
        readonly Point position;

        internal MouseEventArgs(Point position) { this.position = position; }

        /// <summary>Every element sits at the page's origin, so this is the page point.</summary>
        public Point GetPosition(UIElement relativeTo) { return position; }
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        internal MouseButtonEventArgs(Point position) : base(position) { }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs { }

    public class NavigationFailedEventArgs : EventArgs { }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream) { Stream = stream; }

        public Stream Stream { get; private set; }
    }
}

namespace System.Windows.Ink { }

namespace System.Windows.Media.Animation { }
