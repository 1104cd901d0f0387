/*
 * Reads an IP address, port and RCon password from the main window and opens a ServerWindow for
 * them, adding each new window to WindowList before showing it.
 */
using System.Collections.Generic;
using System.Net;
using System.Windows;

namespace RConTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every open server window; each removes itself in its OnClosed.
        /// </summary>
        public List<ServerWindow> WindowList { get; } = new List<ServerWindow>();

        public MainWindow()
        {
            InitializeComponent();
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Both fields must parse, and ushort.TryParse rejects any port outside 0 to 65535. On
            // any failure a message box is shown and no window opens.
            if (!IPAddress.TryParse(IPAddressBox.Text, out IPAddress address) || !ushort.TryParse(PortBox.Text, out ushort port))
            {
                MessageBox.Show("Invalid IP address or port", "Error Occurred!");
                return;
            }

            ServerWindow serverWindow = new ServerWindow(address, port, RConPasswordBox.Password, this);
            WindowList.Add(serverWindow);
            serverWindow.Show();
        }
    }
}
