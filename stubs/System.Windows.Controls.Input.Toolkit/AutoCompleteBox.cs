// Stands in for the WPF Toolkit's AutoCompleteBox (System.Windows.Controls.Input.Toolkit): a text
// box that raises Populating when the user changes its text and, once PopulateComplete is called,
// drops down the ItemsSource entries that start with the text; picking one sets the text.
using System.Collections;
using System.Linq;
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls
{
    public class PopulatingEventArgs : RoutedEventArgs
    {
        public PopulatingEventArgs(string parameter) { Parameter = parameter; }

        public string Parameter { get; private set; }

        /// <summary>True when the handler calls PopulateComplete itself later.</summary>
        public bool Cancel { get; set; }
    }

    public delegate void PopulatingEventHandler(object sender, PopulatingEventArgs e);

    public class AutoCompleteBox : TextBox
    {
        readonly ListBox list = new ListBox();
        readonly Popup popup = new Popup();
        bool populating;

        public AutoCompleteBox()
        {
            popup.Child = list;
            popup.PlacementTarget = this;
            popup.StaysOpen = false;
            list.SelectionChanged += (s, e) =>
            {
                if (list.SelectedItem == null) return;
                populating = true;
                Text = list.SelectedItem.ToString();
                populating = false;
                popup.IsOpen = false;
            };
        }

        public event PopulatingEventHandler Populating;

        public IEnumerable ItemsSource { get; set; }

        public void PopulateComplete()
        {
            var matches = (ItemsSource ?? new object[0]).Cast<object>()
                .Where(o => o.ToString().StartsWith(Text ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
            list.ItemsSource = matches;
            popup.IsOpen = matches.Count > 0;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            // Only typing populates; text set by a binding or by a handler does not.
            if (populating || !IsKeyboardFocusWithin) return;
            populating = true;
            var args = new PopulatingEventArgs(Text);
            if (Populating != null) Populating(this, args);
            populating = false;
            CaretIndex = Text.Length;
            if (!args.Cancel) PopulateComplete();
        }
    }
}
