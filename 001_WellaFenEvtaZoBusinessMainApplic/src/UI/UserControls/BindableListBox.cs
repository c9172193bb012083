using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    /// <summary>
    /// A list box whose selection can be bound: the list bound to SelectedItemsProperty is kept
    /// holding the selected items, in the order they were selected. (ListBox's own
    /// SelectedItemsProperty is read-only, so it cannot take a binding.)
    /// </summary>
    public class BindableListBox : ListBox
    {
        public static new readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register(
            "SelectedItems", typeof(IList), typeof(BindableListBox), new FrameworkPropertyMetadata(null));

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            var boundList = GetValue(SelectedItemsProperty) as IList;
            if (boundList != null)
            {
                boundList.Clear();
                foreach (var item in base.SelectedItems)
                {
                    boundList.Add(item);
                }
            }
            base.OnSelectionChanged(e);
        }
    }
}
