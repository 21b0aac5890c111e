// Stand-in for Silverlight: Application, its host, the frame clock, the browser page and the XAML
// loader. The members marked "host side" are the plug-in's own, for the example host and tests.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Browser;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows
{
    public class Application
    {
        public Application() { Current = this; }
        public static Application Current { get; private set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public UIElement RootVisual { get; set; }
        public event StartupEventHandler Startup;

        // Builds the XAML embedded in the component's assembly as '/ASSEMBLY;component/PATH' onto the component.
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(";component/");
            using Stream stream = Assembly.Load(parts[0]).GetManifestResourceStream(parts[1]);
            Apply(component, XElement.Load(stream));
        }

        const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

        static Type FindType(string name) => typeof(Application).Assembly.GetTypes().First(t => t.Name == name && t.IsPublic);

        static void Apply(object target, XElement element)
        {
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string[] name = attribute.Name.LocalName.Split('.');
                if (attribute.Name.NamespaceName == XamlNamespace)
                {
                    // x:Name names the element; x:Class is the component itself.
                    if (name[0] == "Name") target.GetType().GetProperty("Name").SetValue(target, attribute.Value);
                }
                else if (name.Length == 2)
                {
                    // An attached property, such as ToolTipService.ToolTip.
                    FindType(name[0]).GetMethod("Set" + name[1]).Invoke(null, new[] { target, attribute.Value });
                }
                else if (target.GetType().GetProperty(name[0]) is PropertyInfo property && property.CanWrite)
                {
                    // Properties that the stand-in does not hold only lay out or style, and are passed over.
                    property.SetValue(target, Convert(attribute.Value, property.PropertyType));
                }
            }
            foreach (XElement child in element.Elements())
            {
                string[] name = child.Name.LocalName.Split('.');
                if (name.Length == 2)
                {
                    // A property element: its children are added to the collection it names.
                    Type owner = FindType(name[0]);
                    var list = (IList)(owner.IsInstanceOfType(target)
                        ? owner.GetProperty(name[1]).GetValue(target)
                        : owner.GetMethod("Get" + name[1]).Invoke(null, new[] { target }));
                    foreach (XElement item in child.Elements()) list.Add(Create(item));
                    continue;
                }
                object content = Create(child);
                switch (target)
                {
                    case Controls.Panel panel: panel.Children.Add((UIElement)content); break;
                    case Controls.Border border: border.Child = (UIElement)content; break;
                    case Controls.UserControl control: control.Content = (UIElement)content; break;
                    case VisualStateGroup group: group.States.Add((VisualState)content); break;
                    case VisualState state: state.Storyboard = (Media.Animation.Storyboard)content; break;
                    case Media.Animation.Storyboard storyboard: storyboard.Children.Add((Media.Animation.Timeline)content); break;
                }
            }
        }

        static object Create(XElement element)
        {
            object created = Activator.CreateInstance(FindType(element.Name.LocalName));
            Apply(created, element);
            return created;
        }

        static object Convert(string text, Type type)
        {
            if (type == typeof(Brush)) return new SolidColorBrush(Colors.Parse(text));
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(object)) return text;
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        // Host side: starts the plug-in's application with its init params.
        public void Start(IDictionary<string, string> initParams)
        {
            Host.Source = HtmlPage.IsEnabled
                ? new Uri(HtmlPage.Document.DocumentUri, "HDViewSL.xap")
                : new Uri(Path.Combine(Directory.GetCurrentDirectory(), "HDViewSL.xap"));
            CompositionTarget.Stop();
            Startup?.Invoke(this, new StartupEventArgs(initParams));
        }

        // Host side: sizes the plug-in.
        public void Resize(double width, double height) => ((FrameworkElement)RootVisual).SetSize(width, height);

        // Host side: raises the named input event (KeyDown, Click, MouseMove, ...) on an element.
        public static void Raise(UIElement element, string eventName, EventArgs e)
        {
            for (Type type = element.GetType(); type != null; type = type.BaseType)
            {
                if (type.GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is FieldInfo field)
                {
                    ((Delegate)field.GetValue(element))?.DynamicInvoke(element, e);
                    return;
                }
            }
        }

        // Host side: one frame, the Rendering handlers and then the drawing of every image in the tree.
        public void RunFrame()
        {
            CompositionTarget.RaiseRendering();
            foreach (Controls.MultiScaleImage image in ((FrameworkElement)RootVisual).Descendants().OfType<Controls.MultiScaleImage>())
            {
                image.Draw();
            }
        }

        // Host side: whether the page asks for another frame.
        public static bool IsRenderingRequested => CompositionTarget.IsRequested;
    }

    // Host side: the plug-in thread's context. WebClient's completions and the stand-in's own work
    // are posted here and run between frames.
    public sealed class HostSynchronizationContext : SynchronizationContext
    {
        readonly Queue<(SendOrPostCallback, object)> posted = new Queue<(SendOrPostCallback, object)>();
        int operations;

        public override void Post(SendOrPostCallback callback, object state) { lock (posted) posted.Enqueue((callback, state)); }
        public override void OperationStarted() => Interlocked.Increment(ref operations);
        public override void OperationCompleted() => Interlocked.Decrement(ref operations);
        public override SynchronizationContext CreateCopy() => this;

        // Whether an operation such as a download is still running or its completion still waits.
        public bool IsPending { get { lock (posted) return operations > 0 || posted.Count > 0; } }

        // Runs what is posted now; false if nothing was.
        public bool RunPosted()
        {
            (SendOrPostCallback callback, object state) work;
            lock (posted)
            {
                if (!posted.TryDequeue(out work)) return false;
            }
            work.callback(work.state);
            return true;
        }

        internal static void Run(Action action)
        {
            if (Current != null) Current.Post(_ => action(), null);
            else action();
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Uri Source { get; internal set; }
        public Content Content { get; } = new Content();
    }

    public class Content
    {
        public bool IsFullScreen { get; set; }
    }
}

namespace System.Windows.Media
{
    public static class CompositionTarget
    {
        public static event EventHandler Rendering;
        internal static bool IsRequested => Rendering != null;
        internal static void RaiseRendering() => Rendering?.Invoke(null, EventArgs.Empty);
        internal static void Stop() => Rendering = null;
    }
}

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static bool IsEnabled => Document != null;
        public static HtmlDocument Document { get; private set; }

        // Host side: the page that holds the plug-in, or null where there is none.
        public static void Load(Uri address, string html) => Document = address == null ? null : new HtmlDocument(address, html);
    }

    public class HtmlDocument
    {
        readonly string html;
        internal HtmlDocument(Uri address, string html) { DocumentUri = address; this.html = html; }
        public Uri DocumentUri { get; }

        public HtmlElement GetElementById(string id)
        {
            Match match = Regex.Match(html, @"<(\w+)[^>]*\sid\s*=\s*[""']" + Regex.Escape(id) + @"[""'][^>]*>");
            if (!match.Success) return null;
            string tag = match.Groups[1].Value.ToLowerInvariant();
            int start = match.Index + match.Length;
            int end = html.IndexOf("</" + tag, start, StringComparison.OrdinalIgnoreCase);
            return new HtmlElement(tag, html.Substring(start, (end < 0 ? html.Length : end) - start));
        }
    }

    public class HtmlElement
    {
        readonly string inner;
        internal HtmlElement(string tagName, string inner) { TagName = tagName; this.inner = inner; }
        public string TagName { get; }

        // innerHTML and, for a script, text are both the element's content.
        public object GetProperty(string name) => name == "innerHTML" || name == "text" ? inner : null;
    }
}
