/*
 * Shows a WPF notice with a title, description and one action button, plus an alert or completed
 * icon chosen by a flag. Clicking the button runs the given callback, then closes the window.
 * Ticking the checkbox writes the user-scoped DisableSaveStudyWarnings setting.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace GenerativeDesign.Dynamo.ViewExtension.StudyMessages
{
    public partial class StudyNotification : Window
    {
        private readonly Action ButtonAction;

        public StudyNotification(string title, string description, string actionText, Action btnAction, bool isAlertIconVisible)
        {
            InitializeComponent();
            TitleText.Text = title;
            DescriptionText.Text = description;
            ActionBtn.Content = actionText;
            this.ButtonAction = btnAction;

            // Exactly one of the two icons is shown: the alert icon when true, the completed icon
            // otherwise.
            if (isAlertIconVisible)
            {
                this.AlertIcon.Visibility = Visibility.Visible;
                this.CompletedIcon.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.AlertIcon.Visibility = Visibility.Collapsed;
                this.CompletedIcon.Visibility = Visibility.Visible;
            }

            this.DisableWarningsCheck.Checked += DisableWarningsCheck_Checked;
        }

        private void DisableWarningsCheck_Checked(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.DisableSaveStudyWarnings = DisableWarningsCheck.IsChecked.GetValueOrDefault();
        }

        private void ActionBtn_Click(object sender, RoutedEventArgs e)
        {
            // A null callback is skipped, and the window closes either way.
            ButtonAction?.Invoke();
            this.Close();
        }
    }
}
