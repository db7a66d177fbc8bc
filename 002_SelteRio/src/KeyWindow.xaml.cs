/*
 * A modal dialog that edits a key string: the caller sets key before showing it and reads the
 * normalized key back after an OK result.
 */
using System.Windows;

namespace SelteRio
{
    /// <summary>
    /// Interaction logic for KeyWindow.xaml
    /// </summary>
    public partial class KeyWindow : Window
    {
	    public string key;
        public KeyWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.keyTextBox.Text = key;
            this.keyTextBox.Focus();
            this.keyTextBox.SelectAll();
        }

	    private void okButton_Click(object sender, RoutedEventArgs e)
	    {
		    // Trims and uppercases with the invariant culture, so the result does not depend on
		    // the current locale.
		    key = this.keyTextBox.Text?.Trim().ToUpperInvariant();
		    this.DialogResult = true;
	    }

	    private void cancelButton_Click(object sender, RoutedEventArgs e)
	    {
		    this.DialogResult = false;
	    }
    }
}
