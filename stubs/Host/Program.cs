// Stand-in for the point-of-sale host program: it composes the plug-ins in its own folder
// through MEF and shows the one exported as "PluginForSambaIn" in a window.
namespace Host
{
    using System;
    using System.ComponentModel.Composition.Hosting;
    using System.Windows;
    using Common;

    static class Program
    {
        [STAThread]
        static void Main()
        {
            var application = new Application();
            var catalog = new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory);
            var container = new CompositionContainer(catalog);
            var plugin = container.GetExportedValue<IPlugin>("PluginForSambaIn");
            application.Run(new Window { Title = "Host", Width = 1000, Height = 650, Content = plugin });
        }
    }
}
