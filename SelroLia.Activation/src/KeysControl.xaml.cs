/*
 * A WPF control that exposes a KeyInfo array as a bindable dependency property. Keys has no
 * default value or change callback, so it stays null until set.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelroLia.Activation
{
    /// <summary>
    /// Interaction logic for KeysControl.xaml
    /// </summary>
    public partial class KeysControl : UserControl
    {
        public static readonly DependencyProperty KeysProperty =
            DependencyProperty.Register(nameof(Keys), typeof(KeyInfo[]), typeof(KeysControl));
        public KeyInfo[] Keys { get => this.GetValue(KeysProperty) as KeyInfo[]; set => this.SetValue(KeysProperty, value); }

        public KeysControl()
        {
            InitializeComponent();
        }
    }
}
