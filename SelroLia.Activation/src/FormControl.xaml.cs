/*
 * A WPF control that edits a ContactInfo and highlights required fields left blank.
 * ValidateFormData does the checking: it tints the organization, first and last name boxes when
 * they are blank and the contact is not a student, and it checks the mail box for everyone. It
 * then shows the hint text and stores the result in IsValid. While the user types, OnFormChanged
 * clears the highlight of any box that now has text and recomputes IsValid from the box
 * backgrounds. Assigning a new FormData resets all highlights and sets IsValid back to true.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelroLia.Activation
{
    /// <summary>
    /// Interaction logic for FormControl.xaml
    /// </summary>
    public partial class FormControl : UserControl
    {
        /// <summary>
        /// Registered with a change callback, so replacing the ContactInfo object clears any
        /// highlighting left from the previous data.
        /// </summary>
        public static readonly DependencyProperty FormDataProperty = DependencyProperty.Register(
            nameof(FormData), typeof(ContactInfo), typeof(FormControl), new PropertyMetadata(null, FormDataChangedCallback));
        /// <summary>
        /// Defaults to true, so a freshly created form reports no error state until
        /// ValidateFormData runs.
        /// </summary>
        public static readonly DependencyProperty IsValidProperty = DependencyProperty.Register(
            nameof(IsValid), typeof(bool), typeof(FormControl), new PropertyMetadata(true));

        public ContactInfo FormData { get => this.GetValue(FormDataProperty) as ContactInfo; set => this.SetValue(FormDataProperty, value); }
        public bool IsValid { get => (bool)this.GetValue(IsValidProperty); set => this.SetValue(IsValidProperty, value); }

        /// <summary>
        /// Изменение данных формы. Используется, например, при изменении состояния "Студент", для сброса подсветки полей.
        /// </summary>
        private static void FormDataChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FormControl).ResetToInitial();
        }

        public FormControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ClearValue restores each background to whatever the style or template supplies, rather
        /// than forcing a specific colour.
        /// </summary>
        private void ResetToInitial()
        {
            IsValid = true;
            fillAllHintTextBlock.Visibility = Visibility.Hidden;
            organizationTextBox.ClearValue(BackgroundProperty);
            firstNameTextBox.ClearValue(BackgroundProperty);
            patronymicTextBox.ClearValue(BackgroundProperty);
            lastNameTextBox.ClearValue(BackgroundProperty);
            mailTextBox.ClearValue(BackgroundProperty);
        }

        /// <summary>
        /// A null FormData counts as a non-student, so every field is required.
        /// </summary>
        private bool IsStudent => FormData != null && FormData.IsStudent;

        /// <summary>
        /// Проверяет корректность данных формы и подсвечивает некорректные данные.
        /// </summary>
        /// <returns> Данные корректны? </returns>
        public bool ValidateFormData()
        {
            var isValid = true;

            // A whitespace-only entry counts as empty. Students skip this requirement and the name
            // requirements below.
            if (!IsStudent && string.IsNullOrWhiteSpace(organizationTextBox.Text))
            {
                isValid = false;
                organizationTextBox.Background = Brushes.MistyRose;
            }
            else
                organizationTextBox.ClearValue(BackgroundProperty);

            if (!IsStudent && string.IsNullOrWhiteSpace(firstNameTextBox.Text))
            {
                isValid = false;
                firstNameTextBox.Background = Brushes.MistyRose;
            }
            else
                firstNameTextBox.ClearValue(BackgroundProperty);

            if (!IsStudent && string.IsNullOrWhiteSpace(lastNameTextBox.Text))
            {
                isValid = false;
                lastNameTextBox.Background = Brushes.MistyRose;
            }
            else
                lastNameTextBox.ClearValue(BackgroundProperty);

            // The mail address is checked for every contact, students included.
            if (!IsMailAdressValid(mailTextBox.Text))
            {
                isValid = false;
                mailTextBox.Background = Brushes.MistyRose;
            }
            else
                mailTextBox.ClearValue(BackgroundProperty);

            // Hidden rather than Collapsed keeps the hint's layout space, so showing it does not
            // shift the form.
            fillAllHintTextBlock.Visibility = isValid ? Visibility.Hidden : Visibility.Visible;

            IsValid = isValid;

            return isValid;
        }

        /// <summary>
        /// Почта считается корректной, если в ней один символ '@' и имя почтового хоста состоит из минимум двух меток.
        /// </summary>
        private bool IsMailAdressValid(string text)
        {
            if (string.IsNullOrWhiteSpace(mailTextBox.Text))
                return false;

            var mailParts = mailTextBox.Text.Split('@');
            if (mailParts.Length != 2 || string.IsNullOrWhiteSpace(mailParts[0]) || string.IsNullOrWhiteSpace(mailParts[1]))
                return false;

            var mailHostLevels = mailParts[1].Split('.');
            if (mailHostLevels.Length < 2 || mailHostLevels.Any(s => string.IsNullOrWhiteSpace(s)))
                return false;

            return true;
        }

        /// <summary>
        /// Убирает подсветку у этого поля и устанавливает состояние IsValid.
        /// </summary>
        private void OnFormChanged(object sender, TextChangedEventArgs e)
        {
            // The cast assumes the handler is attached only to TextBox controls.
            var textBox = (TextBox)sender;
            // A box loses its highlight only when it gains non-blank text. Emptying it again does
            // not re-highlight it until the next ValidateFormData.
            if (!string.IsNullOrWhiteSpace(textBox.Text))
                textBox.ClearValue(BackgroundProperty);

            // This compares against the brush object Brushes.MistyRose returns, the same one
            // ValidateFormData assigns, so any other colour would not count as an error.
            IsValid = organizationTextBox.Background != Brushes.MistyRose &&
                firstNameTextBox.Background != Brushes.MistyRose &&
                patronymicTextBox.Background != Brushes.MistyRose &&
                lastNameTextBox.Background != Brushes.MistyRose &&
                mailTextBox.Background != Brushes.MistyRose;
        }
    }
}
