/*
 * Shows the privacy text in its own window. A culture-specific file name from the string resources
 * is appended to the Resources.Strings namespace to form a manifest resource name. That embedded
 * stream is loaded into the rtb document as RTF.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings;
namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI
{
    /// <summary>
    /// Privacy.xaml 的交互逻辑
    /// </summary>
    public partial class Privacy : Window
    {
        public Privacy()
        {
            InitializeComponent();
            this.Title = CultureResFetcher.GetUiString("KEY_COMMON_PRODUCT_NAME");
            string privacyFilePath = CultureResFetcher.GetUiString("KEY_INSTALL_PRIVACY_FILE_PATH");
            using (Stream stream = typeof(Privacy).Assembly.GetManifestResourceStream(
                string.Format("WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings.{0}", privacyFilePath)))
            {
                TextRange rt = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
                // Loading into a range spanning ContentStart to ContentEnd replaces the whole
                // document.
                rt.Load(stream,DataFormats.Rtf);
            }
        }
    }
}
