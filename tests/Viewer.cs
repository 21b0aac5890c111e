/*
 * Helpers the tests share: Set builds an image set's XML, Start runs a viewer with its output
 * thrown away, and Folder writes files to a new temporary folder. Server serves files over HTTP on
 * the loopback address. Tests pass Folder paths or Server.Address as the --page argument.
 */
using System.Net;
using System.Net.Sockets;
using HDViewSL.Example;
using Xunit;

// The stand-in's plug-in state is static, so one viewer runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HDViewSL.Tests
{
    static class Viewer
    {
        // A 3000 × 2000 image set in 256 tiles: 5 levels, padded to 4096 × 4096.
        public static string Set(string attributes = "width='3000' height='2000'") => "<imageset url='{l}_{c}_{r}.jpg' " + attributes + "/>";

        /// <summary>
        /// The StringWriter collects output that no test reads, so tests that check output build
        /// their Host directly.
        /// </summary>
        public static Host Start(params string[] args) => new Host(args, new StringWriter());

        // A folder holding the given files.
        public static string Folder(params (string Name, string Text)[] files)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            foreach (var file in files) File.WriteAllText(Path.Combine(folder, file.Name), file.Text);
            return folder;
        }
    }

    // Serves files on 127.0.0.1 at a free port; anything else is 404.
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public string Address { get; }

        public Server(params (string Name, string Text)[] files)
        {
            // Port 0 lets the system pick a free port. The probe is stopped so that HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Address);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    // The path without its leading slash must match a file name exactly, so
                    // "sub/page.html" serves a file listed under that name.
                    string name = context.Request.Url.AbsolutePath.TrimStart('/');
                    // No match gives the default tuple, whose Text is null, and that becomes a 404
                    // with an empty body.
                    string text = files.FirstOrDefault(f => f.Name == name).Text;
                    context.Response.StatusCode = text == null ? 404 : 200;
                    byte[] body = System.Text.Encoding.UTF8.GetBytes(text ?? "");
                    context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }
}
