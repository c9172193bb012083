using System.Windows;

namespace WellaFen.EvtaZo.Business.MainApplication.UI
{
    /// <summary>
    /// Base of every window of the application. It gives the window the application's
    /// WindowStyle (App.xaml), whose fourth setter is the template with the title-bar parts the
    /// windows look up in Loaded; a window that sets its own Style in XAML replaces it.
    /// </summary>
    public class CommonWindow : Window
    {
        public CommonWindow()
        {
            SetResourceReference(StyleProperty, "WindowStyle");
        }
    }
}
