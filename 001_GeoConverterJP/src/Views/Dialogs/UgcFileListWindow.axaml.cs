/*
 * Code-behind that routes list double-taps and the Enter key to the view model's open command,
 * while the close button only shuts the window.
 */
namespace GeoConverterJP.Views.Dialogs {
    using Avalonia.Controls;
    using Avalonia.Input;
    using Avalonia.Interactivity;

    public partial class UgcFileListWindow : Window {

        public UgcFileListWindow() {
            this.InitializeComponent();
        }

        /// <summary>ViewModel（UgcFileListViewModel）の参照</summary>
        private global::GeoConverterJP.ViewModels.UgcFileListViewModel? Vm => DataContext as global::GeoConverterJP.ViewModels.UgcFileListViewModel;

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        private void OnDoubleTapped(object sender, TappedEventArgs e)
        {
            // Vm is null when DataContext is not that view model, so nothing runs then.
            Vm?.OpenSelectedCommand.Execute(null);
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Vm?.OpenSelectedCommand.Execute(null);
                // Marking Enter handled keeps later handlers on its route from acting on it again.
                e.Handled = true;
            }
        }
    }
}
