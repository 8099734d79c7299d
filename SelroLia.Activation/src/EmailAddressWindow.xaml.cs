/*
 * Shows a given email address in a text box inside a modal window. The static helper creates the
 * window, sets its owner and text, and blocks until it closes. The button closes it by setting
 * DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelroLia.Activation
{
	/// <summary>
	/// Interaction logic for EmailAddressWindow.xaml
	/// </summary>
	public partial class EmailAddressWindow : Window
	{
		public EmailAddressWindow()
		{
			InitializeComponent();
		}

		public void ShowDialog(string address)
		{
			addressTextbox.Text = address;
			ShowDialog();
		}

		public static void ShowDialog(Window owner, string address)
		{
			EmailAddressWindow window = new EmailAddressWindow();
			window.Owner = owner;
			window.ShowDialog( address );
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
