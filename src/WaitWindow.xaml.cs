/*
 * Window that shows the given message in its header and closes from its close button.
 */
using System.Windows;
using System.Windows.Input;

namespace Brarovo.Front.Api.VeldeDex
{
    public partial class WaitWindow : Window
    {
        /// <summary>
        /// Команда для закрытия окна
        /// </summary>
        public static readonly RoutedCommand ExitCommand = new RoutedCommand("Exit", typeof(Window));

        /// <summary>
        /// The binding's handler does nothing.
        /// </summary>
        private readonly CommandBinding exitCommandBinding = new CommandBinding(ExitCommand, (s, e) => { });

        public WaitWindow(string message)
        {
            InitializeComponent();

            txtHeader.Text = message;
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Close runs through the application dispatcher, so it executes on the UI thread.
            Application.Current.Dispatcher.Invoke(() => { Close(); });
        }
    }
}
