/*
 * Ok/Cancel dialog window whose answer is read from Result after it closes. Result starts as
 * Cancel and becomes OK only through the Ok button or CloseAndSetResultToOk, so closing by any
 * other route reports Cancel. IsClosed reads true before the window has loaded, false while it is
 * shown, and true again once closing begins. Setting Message writes straight into the label, so it
 * can only be set after the constructor has run InitializeComponent.
 */
using System.Windows;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings;

namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.CommonControl
{
    /// <summary>
    /// Interaction logic for EvtaZoConfirmMessageBox.xaml
    /// </summary>
    public partial class EvtaZoConfirmMessageBox : Window
    {
        #region Variables

        private string messageTitle;

        private string message;

        /// <summary>
        /// Starts true, so a box that was created but never loaded still reads as closed.
        /// </summary>
        private bool isClosed = true;
        /// <summary>
        /// Public field behind Result; writing it directly gets round Result's private setter.
        /// </summary>
        public MessageBoxResult result = MessageBoxResult.Cancel;
        #endregion

        #region Properties

        public string MessageTitle
        {
            get
            {
                return messageTitle;
            }
            set
            {
                messageTitle = value;

                // The title goes to the window's Title bar as well as the backing field.
                Title = value;
            }
        }

        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
                xlblMessage.Content = message;
            }
        }

        public bool IsClosed
        {
            get
            {
                return isClosed;
            }
            private set
            {
                isClosed = value;
            }
        }

        public MessageBoxResult Result
        {
            get
            {
                return result;
            }
            private set
            {
                result = value;
            }
        }

        #endregion

        #region Contructor

        public EvtaZoConfirmMessageBox()
        {
            InitializeComponent();
        }

        #endregion

        #region Functions

        public void CloseAndSetResultToOk()
        {
            Result = MessageBoxResult.OK;

            Close();
        }

        public void CloseAndSetResultToCancel()
        {
            // Resets Result explicitly, so an earlier OK is not kept when the box is closed this
            // way.
            Result = MessageBoxResult.Cancel;

            Close();
        }

        #endregion

        #region Events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            xbtnOk.Content = CultureResFetcher.GetUiString("KEY_COMMON_CONFIRM");
            xbtnCancel.Content = CultureResFetcher.GetUiString("KEY_COMMON_CANCEL");

            // Set here rather than in the constructor, so IsClosed turns false only once the
            // window has actually loaded.
            isClosed = false;
        }

        private void xbtnOk_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            Close();
        }

        private void xbtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaves Result as it is, which is Cancel unless it was set to OK before.
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Marks the box closed as soon as closing starts, whichever path closed it.
            isClosed = true;
        }

        #endregion
    }
}
