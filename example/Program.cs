// The example host: plays the browser plug-in's part for HDViewSL, through the Silverlight
// stand-in in stubs/. Arguments: [--page ADDRESS] [name=value ...]; commands on standard input.
using System.Globalization;
using System.Net;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Input;

namespace HDViewSL.Example
{
    /// <summary>
    /// Drives the application from text commands: each command raises an input event on an element
    /// or resizes the plug-in, Settle then runs posted work and frames until the page goes quiet,
    /// and State gives one line with the viewer's state.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// The values are the names of UIElement's event fields, which Application.Raise looks up
        /// by reflection, so each must match an event's name exactly.
        /// </summary>
        static readonly Dictionary<string, string> MouseEvents = new Dictionary<string, string>
        {
            ["down"] = "MouseLeftButtonDown", ["up"] = "MouseLeftButtonUp",
            ["enter"] = "MouseEnter", ["leave"] = "MouseLeave",
        };

        /// <summary>
        /// The constructor sets this as the thread's SynchronizationContext, so downloads and
        /// HostSynchronizationContext.Run post their work into its queue, and Settle drains that
        /// queue.
        /// </summary>
        readonly HostSynchronizationContext context = new HostSynchronizationContext();
        readonly TextWriter output;
        readonly App app = new App();

        public Page Page => (Page)app.RootVisual;

        public Host(string[] args, TextWriter output)
        {
            this.output = output;
            // This must come before app.Start, or work posted during startup would miss this queue
            // and Settle would never run it.
            SynchronizationContext.SetSynchronizationContext(context);
            Uri page = null;
            var initParams = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--page")
                {
                    // The value after --page is taken as an absolute address, or else as a local
                    // path made absolute against the current directory. For example, "--page
                    // demo.html" becomes a file address. --page must be followed by a value.
                    page = Uri.TryCreate(args[++i], UriKind.Absolute, out Uri address) ? address : new Uri(Path.GetFullPath(args[i]));
                }
                else
                {
                    // Each other argument is split at its first '=' only, so "source=a=b" gives
                    // source the value "a=b". An argument with no '=' throws at pair[1], and a
                    // later duplicate name overwrites an earlier one.
                    string[] pair = args[i].Split('=', 2);
                    initParams[pair[0]] = pair[1];
                }
            }
            // The page is downloaded synchronously before Start, so HtmlPage.Document exists while
            // Startup reads the init params. Without --page, HtmlPage.IsEnabled is false and
            // Host.Source points to the current directory.
            HtmlPage.Load(page, page == null ? null : new WebClient().DownloadString(page));
            app.Start(initParams);
            // This is subscribed only after Start, because Page casts RootVisual, which Startup
            // sets.
            Page.Ready += (sender, e) => output.WriteLine("ready");
            // The first Resize moves the page from 0 × 0 to 800 × 600, so SizeChanged fires on
            // every element in the tree.
            app.Resize(800, 600);
            Settle();
        }

        public static void Main(string[] args)
        {
            var host = new Host(args, Console.Out);
            // Prints the state once before any command is read.
            Console.WriteLine(host.State());
            for (string line; (line = Console.ReadLine()) != null;)
            {
                // Blank lines are skipped. Any "ready" or "tile" lines are written to output
                // before the command's state line.
                if (line.Trim().Length > 0) Console.WriteLine(host.Run(line));
            }
        }

        /// <summary>
        /// A name that is not found gives null. An element of another type throws
        /// InvalidCastException.
        /// </summary>
        T Named<T>(string name) => (T)Page.FindName(name);

        // 1: multiScaleImage; 2: the second image in layoutRoot, while a 360 mode shows it.
        public MultiScaleImage Image(int number) => number == 1
            ? Named<MultiScaleImage>("multiScaleImage")
            : Named<Grid>("layoutRoot").Children.OfType<MultiScaleImage>().FirstOrDefault(image => image != Image(1));

        // Runs one command, lets the page settle and gives its state.
        public string Run(string command)
        {
            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Numbers use the invariant culture, so "1.5" parses and "1,5" does not.
            double Number(int index) => double.Parse(words[index], CultureInfo.InvariantCulture);
            switch (words[0])
            {
                case "key":
                    // The key word must name a Key member. The optional third word goes to
                    // KeyEventArgs as its second argument, and 0 is passed if it is absent.
                    Application.Raise(Page, "KeyDown", new KeyEventArgs(Enum.Parse<Key>(words[1]), words.Length > 2 ? int.Parse(words[2]) : 0));
                    break;
                case "click":
                    Application.Raise(Named<UIElement>(words[1]), "Click", new RoutedEventArgs());
                    break;
                case "down":
                case "up":
                    Application.Raise(Image(1), MouseEvents[words[0]], new MouseButtonEventArgs(new Point(Number(1), Number(2))));
                    break;
                case "move":
                    Application.Raise(Image(1), "MouseMove", new MouseEventArgs(new Point(Number(1), Number(2))));
                    break;
                case "wheel":
                    // The pointer is first moved to the wheel's point, so MouseMove handlers on
                    // the image see that position before MouseWheel is raised. For example, "wheel
                    // 10 20 120" moves to (10, 20) and then raises a wheel delta of 120.
                    Application.Raise(Image(1), "MouseMove", new MouseEventArgs(new Point(Number(1), Number(2))));
                    Application.Raise(Image(1), "MouseWheel", new MouseWheelEventArgs(new Point(Number(1), Number(2)), (int)Number(3)));
                    break;
                case "enter":
                case "leave":
                    Application.Raise(Named<UIElement>(words[1]), MouseEvents[words[0]], new MouseEventArgs(default));
                    break;
                case "size":
                    app.Resize(Number(1), Number(2));
                    break;
                case "tiles":
                    for (int number = 1; number <= 2; number++)
                    {
                        // Image 2 is null outside a 360 mode, and the empty list then prints
                        // nothing for it.
                        foreach (object tile in Image(number)?.DrawnTiles ?? new List<object>())
                        {
                            output.WriteLine("tile {0} {1}", number, tile);
                        }
                    }
                    break;
                default:
                    // An unknown command returns without settling, so the page is left as it was.
                    return "unknown command: " + command;
            }
            Settle();
            return State();
        }

        // Lets posted work and downloads finish, and renders frames while the page asks for them.
        public void Settle()
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The caps of 1000 frames and 30 seconds end the loop even if the page keeps asking
            // for frames.
            for (int frames = 0; frames < 1000 && clock.Elapsed.TotalSeconds < 30;)
            {
                // One posted item runs per pass, and frames are only rendered once the queue is
                // empty and no operation is running.
                if (context.RunPosted())
                {
                    continue;
                }
                if (context.IsPending)
                {
                    // A download is still in flight, so the loop waits for its completion to be
                    // posted.
                    Thread.Sleep(1);
                }
                else if (Application.IsRenderingRequested)
                {
                    app.RunFrame();
                    frames++;
                }
                else
                {
                    // Nothing is queued, running or requested, so the page has settled.
                    break;
                }
            }
        }

        public string State()
        {
            Page page = Page;
            MultiScaleImage image = Image(1);
            var message = Named<TextBlock>("messageTextBlock");
            // Values are formatted with the invariant culture to four decimals, and the message is
            // empty unless messageTextBlock is visible.
            return string.Format(CultureInfo.InvariantCulture,
                "center={0:0.0000},{1:0.0000} zoom={2:0.0000} origin={3:0.0000},{4:0.0000} width={5:0.0000} mode={6} full={7} toolbar={8:0.0000} tip=\"{9}\" message=\"{10}\"",
                page.Center.X, page.Center.Y, page.Zoom, image.ViewportOrigin.X, image.ViewportOrigin.Y, image.ViewportWidth,
                page.DisplayMode, Application.Current.Host.Content.IsFullScreen ? "true" : "false", Named<Border>("toolbar").Opacity,
                ToolTipService.GetToolTip(Named<Button>("fullScreenButton")),
                message.Visibility == Visibility.Visible ? message.Text : "");
        }
    }
}
