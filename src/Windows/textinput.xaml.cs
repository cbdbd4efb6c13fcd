/*
 * Prompts for one line of text in a modal dialog: the constructor fills the label and the initial
 * text, and the caller reads ResponseText after ShowDialog returns true.
 */
using System.Windows;
using RemoteSysManager.Utils;

namespace RemoteSysManager.Windows
{
    public partial class TextInput : Window
    {
        public TextInput(string inputText = "", string labelText = "")
        {
            InitializeComponent();
            Label.Text = labelText;
            InputTextBox.Text = inputText;
        }

        /// <summary>
        /// Reads and writes the text box directly, so it reflects edits made while the dialog was
        /// open.
        /// </summary>
        public string ResponseText
        {
            get { return InputTextBox.Text; }
            set { InputTextBox.Text = value; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Functions.CenterWindowOnParent(this, Application.Current.MainWindow);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
