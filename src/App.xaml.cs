/*
 * Application class whose start-up override adds nothing, so start-up runs the standard way and
 * the window named in App.xaml opens.
 */
namespace MisaDex
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for App.xaml.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Called when [startup].
        /// </summary>
        /// <param name="e">An object with information about the StartupEvents.</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            // The base call raises the Startup event; removing it would silence any Startup
            // handlers.
            base.OnStartup(e);
        }
    }
}
