using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// A drop-down list in which several items can be chosen. The closed box shows the chosen
    /// items, or PlaceholderText when none is chosen. ChangeSelection is raised after each change
    /// of the choice. Its template (App.xaml) puts the items in a popup.
    /// </summary>
    public class MultiComboBox : BindableListBox
    {
        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
            "PlaceholderText", typeof(string), typeof(MultiComboBox),
            new FrameworkPropertyMetadata(null, (d, e) => ((MultiComboBox)d).UpdateSelectedText()));

        private static readonly DependencyPropertyKey SelectedTextPropertyKey = DependencyProperty.RegisterReadOnly(
            "SelectedText", typeof(string), typeof(MultiComboBox), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty SelectedTextProperty = SelectedTextPropertyKey.DependencyProperty;

        public MultiComboBox()
        {
            SelectionMode = SelectionMode.Multiple;
        }

        public event SelectionChangedEventHandler ChangeSelection;

        public string PlaceholderText
        {
            get { return (string)GetValue(PlaceholderTextProperty); }
            set { SetValue(PlaceholderTextProperty, value); }
        }

        /// <summary>The chosen items joined with ", ", or PlaceholderText when none is chosen.</summary>
        public string SelectedText
        {
            get { return (string)GetValue(SelectedTextProperty); }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            UpdateSelectedText();
            var handler = ChangeSelection;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void UpdateSelectedText()
        {
            SetValue(SelectedTextPropertyKey, SelectedItems.Count == 0
                ? PlaceholderText
                : string.Join(", ", SelectedItems.Cast<object>()));
        }
    }
}
