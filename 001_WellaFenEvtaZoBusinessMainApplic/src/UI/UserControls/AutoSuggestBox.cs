/*
 * An ItemsControl whose template supplies a text box, a drop-down button, a popup holding a list
 * box, and two text blocks for an inline completion and a placeholder. OnApplyTemplate looks these
 * parts up and wires their events, and the handlers then share three flags that keep keyboard
 * navigation in the list apart from committing a choice. Typing puts the first list item that
 * starts with the typed text into the completion block, and losing focus copies that completion
 * into Text. Picking an item with the mouse, or pressing Enter in the list, writes it to Text,
 * closes the popup and raises SelectionChanged. SetItemsCollection supplies the collection and
 * shows the drop-down button while it has items.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using WellaFen.EvtaZo.Business.MainApplication.Common;

namespace WellaFen.EvtaZo.Business.MainApplication.UI.UserControls
{
    class AutoSuggestBox : ItemsControl
    {
        #region Membership
        /// <summary>
        /// Template part names read by OnApplyTemplate; a part the template lacks leaves its field
        /// null.
        /// </summary>
        private const string TextBoxName = "XContentTextBox";
        private const string DropDownPath = "XDropDownPath";
        private const string SuggestionsPopup = "XSuggestionsPopup";
        private const string SuggestionsList = "XSuggestionsList";
        private const string AutoSuggestionTextBlock = "XAutoSuggestionText";
        private const string PlaceHolderTextBlock = "XPlaceHolderText";

        private TextBox _textBox;
        private Button _dropDownPath;
        private Popup _suggestionsPopup;
        private ListBox _suggestionsList;
        private TextBlock _autoSuggestionTextBlock;
        private TextBlock _placeHolderText;

        /// <summary>
        /// Records that items existed before the template was applied, so OnApplyTemplate can
        /// reveal the button once it exists.
        /// </summary>
        private Boolean _needShowDropdownButton = false;
        /// <summary>
        /// Reset to true on each template application; the first Down press in the text box clears
        /// it and is left unhandled, and later Down presses are marked handled.
        /// </summary>
        private Boolean _isFirstDownInTextBox = false;
        /// <summary>
        /// True while the user moves through the list with the keyboard, so selection moves are not
        /// committed; it is cleared when the popup closes and when Enter is pressed.
        /// </summary>
        private Boolean _isSelectFromKeyDown = false;

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(String), typeof(AutoSuggestBox), new PropertyMetadata(null));

        public String Text
        {
            get { return (String)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Drop-down list Item ItemsSource
        /// </summary>
        public static readonly DependencyProperty ItemsCollectionProperty = DependencyProperty.Register("ItemsCollection", typeof(IEnumerable), typeof(AutoSuggestBox), new PropertyMetadata(null));

        /// <summary>
        /// Only SetItemsCollection assigns this, through the private setter.
        /// </summary>
        public IEnumerable ItemsCollection
        {
            get { return (IEnumerable)GetValue(ItemsCollectionProperty); }
            private set { SetValue(ItemsCollectionProperty, value); }
        }

        /// <summary>
        /// Gray prompt in the text box
        /// </summary>
        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register("PlaceholderText", typeof(String), typeof(AutoSuggestBox), new PropertyMetadata(null));

        public String PlaceholderText
        {
            get { return (string)GetValue(PlaceholderTextProperty); }
            set { SetValue(PlaceholderTextProperty, value); }
        }


        #endregion

        #region Template

        public AutoSuggestBox()
            : base()
        {

        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _isFirstDownInTextBox = true;
            if ((_textBox = GetTemplateChild(TextBoxName) as TextBox) != null)
            {
                _textBox.TextChanged += _textBox_TextChanged;
                _textBox.LostFocus += _textBox_LostFocus;
                _textBox.GotFocus += _textBox_GotFocus;
                _textBox.KeyDown += _textBox_KeyDown;
                _textBox.PreviewKeyDown += _textBox_PreviewKeyDown;
            }

            if ((_dropDownPath = GetTemplateChild(DropDownPath) as Button) != null)
            {
                _dropDownPath.Click += _dropDownPath_Click;
                if (_needShowDropdownButton)
                {
                    _dropDownPath.Visibility = Visibility.Visible;
                }
            }

            if ((_suggestionsPopup = GetTemplateChild(SuggestionsPopup) as Popup) != null)
            {
                // Closing the popup ends keyboard mode, so the next mouse pick commits at once.
                _suggestionsPopup.Closed += (sender, args) =>
                {
                    _isSelectFromKeyDown = false;
                };
                // When the popup was opened with Down, the first item is preselected, and focus
                // moves into the list so later arrow keys reach the list's KeyDown handler.
                _suggestionsPopup.Opened += (sender, args) =>
                {
                    if (_isSelectFromKeyDown)
                    {
                        _suggestionsList.SelectedIndex = 0;
                    }
                    _suggestionsList.Focus();
                };
            }

            if ((_suggestionsList = GetTemplateChild(SuggestionsList) as ListBox) != null)
            {
                _suggestionsList.SelectionChanged += _suggestionsList_SelectionChanged;
                _suggestionsList.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;
                _suggestionsList.KeyDown += _suggestionsList_KeyDown;

            }
            _autoSuggestionTextBlock = GetTemplateChild(AutoSuggestionTextBlock) as TextBlock;
            _placeHolderText = GetTemplateChild(PlaceHolderTextBlock) as TextBlock;
        }

        /// <summary>
        /// Commits the selected item unless keyboard navigation is in progress. Enter calls this
        /// directly with null event args, so OnSelectionChanged can pass null to subscribers.
        /// </summary>
        void _suggestionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isSelectFromKeyDown)
                return;
            if (_suggestionsList.SelectedItem != null)
            {
                Text = _suggestionsList.SelectedItem.ToString();
                _suggestionsPopup.IsOpen = false;
                _placeHolderText.Visibility = Visibility.Collapsed;
                OnSelectionChanged(e);
            }
        }

        /// <summary>
        /// The flag is set before the switch, so the selection moves below are not committed. Up
        /// and Down stay in bounds: at index 0, Up gives -1 and nothing changes; with 3 items at
        /// index 2, Down gives 3, which is not below 3, so the selection stays put.
        /// </summary>
        void _suggestionsList_KeyDown(object sender, KeyEventArgs e)
        {
            _isSelectFromKeyDown = true;
            switch (e.Key)
            {
                case Key.Up:
                    {
                        var newIndex = _suggestionsList.SelectedIndex - 1;
                        if (newIndex > -1)
                        {
                            _suggestionsList.SelectedIndex = newIndex;
                        }
                    }
                    break;

                case Key.Down:
                    {
                        var newIndex = _suggestionsList.SelectedIndex + 1;
                        if (newIndex < _suggestionsList.Items.Count)
                        {
                            _suggestionsList.SelectedIndex = newIndex;
                        }
                    }
                    break;

                case Key.Return:
                    {
                        // Clearing the flag first lets the direct call below commit the current
                        // item.
                        _isSelectFromKeyDown = false;
                        _suggestionsList_SelectionChanged(_suggestionsList, null);
                        e.Handled = true;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handled in the preview phase, so it runs before the text box acts on the key. Down opens
        /// the popup in keyboard mode.
        /// </summary>
        void _textBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                _isSelectFromKeyDown = true;
                _suggestionsPopup.IsOpen = true;
                if (_isFirstDownInTextBox)
                {
                    _isFirstDownInTextBox = false;
                }
                else
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Toggles the popup, opening it only when the list has items and it is closed. Resetting
        /// SelectedIndex to -1 raises SelectionChanged with no selected item, which the handler
        /// ignores, and it lets the item chosen last time be chosen again as a real change.
        /// </summary>
        private void _dropDownPath_Click(object sender, RoutedEventArgs e)
        {
            if (_suggestionsList.Items.Count > 0 && !_suggestionsPopup.IsOpen)
            {
                _suggestionsPopup.IsOpen = true;
                _suggestionsList.SelectedIndex = -1;
            }
            else
            {
                _suggestionsPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Forwards key presses from the inner text box to this control's own KeyDown event.
        /// </summary>
        private void _textBox_KeyDown(object sender, KeyEventArgs e)
        {
            OnKeyDown(e);
        }

        private void _textBox_GotFocus(object sender, RoutedEventArgs e)
        {
            _placeHolderText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The handler is attached before the collection is assigned, so every later add or remove
        /// keeps the button in step with the count. For example, going from 2 items to 0 collapses
        /// the button and closes the popup if it is open.
        /// </summary>
        public void SetItemsCollection<T>(ObservableCollection<T> collection)
        {
            collection.CollectionChanged += (sender, args) =>
            {
                // Before the template is applied only the flag that OnApplyTemplate reads is kept.
                if (_dropDownPath == null) { _needShowDropdownButton = collection.Count > 0; return; }
                _dropDownPath.Visibility = (collection.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
                if (_suggestionsPopup.IsOpen && collection.Count == 0)
                {
                    _suggestionsPopup.IsOpen = false;
                }
            };

            ItemsCollection = collection;

            // Covers items that are already present, which raise no CollectionChanged.
            if (collection.Count > 0)
            {
                if (_dropDownPath != null)
                {
                    _dropDownPath.Visibility = Visibility.Visible;
                }
                else
                {
                    _needShowDropdownButton = true;
                }
            }
        }

        /// <summary>
        /// Once the item containers exist, a Button inside each one is tagged with its row index
        /// and wired to button_Click. Removing the handler before adding it keeps exactly one
        /// subscription per button when this status event fires again.
        /// </summary>
        void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
        {
            if (_suggestionsList.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                for (int i = 0; i < _suggestionsList.Items.Count; i++)
                {
                    // A row scrolled out of view has no container, and so no button to tag.
                    var button = _suggestionsList.ItemContainerGenerator.ContainerFromIndex(i)?.GetVisualChild<Button>();
                    if (button == null) continue;
                    // The tag carries the row index, so for the third row it is 2.
                    button.Tag = i;
                    button.Click -= button_Click;
                    button.Click += button_Click;
                }
            }
        }

        /// <summary>
        /// Reads the row index back from Tag and raises ItemButtonClicked with it, e.g. Tag 2 gives
        /// ItemIndex 2.
        /// </summary>
        void button_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                OnItemButtonClicked(new ItemButtonClickedEventArgs(Int32.Parse(button.Tag.ToString())));
            }
        }

        public class ItemButtonClickedEventArgs : EventArgs
        {
            public int ItemIndex { get; private set; }

            public ItemButtonClickedEventArgs(int index)
            {
                ItemIndex = index;
            }
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<ItemButtonClickedEventArgs> ItemButtonClicked;
        public event EventHandler<KeyEventArgs> KeyDown;
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>
        /// A pending completion replaces Text when focus leaves. With no completion, the
        /// placeholder comes back only if the box is blank or whitespace.
        /// </summary>
        private void _textBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrWhiteSpace(_autoSuggestionTextBlock.Text))
            {
                Text = _autoSuggestionTextBlock.Text;
            }
            else
            {
                if (String.IsNullOrWhiteSpace(_textBox.Text))
                {
                    _placeHolderText.Visibility = Visibility.Visible;
                }
            }
        }

        protected virtual void OnTextChanged(TextChangedEventArgs e)
        {
            // The delegate is copied to a local so that a subscriber removed between the null
            // check and the call cannot cause a null invocation; the other raise methods follow
            // the same pattern.
            var temp = TextChanged;
            if (temp != null)
                temp(this, e);
        }

        protected virtual void OnItemButtonClicked(ItemButtonClickedEventArgs e)
        {
            var temp = ItemButtonClicked;
            if (temp != null)
                temp(this, e);
        }

        protected virtual void OnKeyDown(KeyEventArgs e)
        {
            var temp = KeyDown;
            if (temp != null)
                temp(this, e);
        }

        protected virtual void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            var temp = SelectionChanged;
            if (temp != null)
                temp(this, e);
        }

        [Obsolete]
        void _suggestionsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_suggestionsList.SelectedItem != null)
            {
                Text = _suggestionsList.SelectedItem.ToString();
                _suggestionsPopup.IsOpen = false;
                _placeHolderText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The TextChanged event is raised before the completion is worked out. The match uses
        /// StartsWith with its default culture-sensitive, case-sensitive comparison, and the first
        /// match in list order wins: for "ap" with items "Apple", "apricot" and "apple", the
        /// completion is "apricot". A blank query, or a query with no match, clears the completion.
        /// </summary>
        void _textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            OnTextChanged(e);

            var query = _textBox.Text;

            if (String.IsNullOrWhiteSpace(query))
            {
                _autoSuggestionTextBlock.Text = String.Empty;
                return;
            }

            foreach (var item in _suggestionsList.Items)
            {
                var itemStr = item.ToString();
                if (itemStr.StartsWith(query))
                {
                    _autoSuggestionTextBlock.Text = itemStr;
                    return;
                }
            }

            _autoSuggestionTextBlock.Text = String.Empty;
        }

        #endregion
    }
}
