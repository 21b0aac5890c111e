using System.Windows;

namespace HDViewSL
{
    // The application that the plug-in starts.
    public class App : Application
    {
        public App()
        {
            Startup += new StartupEventHandler(Application_Startup);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Page page = new Page();
            RootVisual = page;

            // The 'source' init param is image set XML, '#scriptId' or an address relative to the page.
            string source;
            if (e.InitParams.TryGetValue("source", out source))
            {
                page.Source = source;
            }
        }
    }
}
