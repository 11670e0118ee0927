/*
 * Creates the emulator view model, starts its background polling and binds it as the window's data
 * context.
 */
using System.Windows;

namespace Solrotro.DashEmulator
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            FalconDashEmulator viewModel = FalconDashEmulator.Create();
            viewModel.Start();
            DataContext = viewModel;
        }
    }
}
