/*
 * A WPF window that records the user's Install or Cancel answer in a view model the caller also
 * holds, then closes by setting DialogResult.
 */
using System.Windows;
using GenerativeDesign.Dynamo.PackAndGo.Enums;
using GenerativeDesign.Dynamo.PackAndGo.ViewModels;

namespace GenerativeDesign.Dynamo.PackAndGo.Views
{
    /// <summary>
    /// Asks whether to install the graph's dependencies; ShowDialog returns true for Install.
    /// </summary>
    public partial class DependenciesResolveView : Window
    {
        /// <summary>
        /// The caller reads Selection on this same object after the dialog closes. If the window is
        /// closed any other way, Selection keeps its earlier value, which is Cancel by default.
        /// </summary>
        private readonly DependenciesResolveViewModel viewModel;

        public DependenciesResolveView(DependenciesResolveViewModel viewModel)
        {
            InitializeComponent();
            this.viewModel = viewModel;
            DataContext = viewModel;
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            viewModel.Selection = DependenciesResolveType.Install;
            // Setting DialogResult closes a window opened with ShowDialog, and ShowDialog then
            // returns this value. Selection is set first, so it is ready when the caller reads it.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            viewModel.Selection = DependenciesResolveType.Cancel;
            DialogResult = false;
        }
    }
}
