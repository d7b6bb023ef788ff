/*
 * Runs the installer's main window: it binds the window to the shared install view model and shows
 * one page at a time, chosen from the install state and the display mode. It also checks what the
 * user types before moving on. A manager address must be non-empty ASCII. A broker must resolve
 * through DNS, accept TCP on port 389 and on port 4001 or 4002, and allow a test LDAP entry to be
 * created and then deleted. When the view model's page state changes, ShowCurrentPage runs again.
 * Closing the window runs the cancel command. Placeholder text boxes are swapped for real ones as
 * focus comes and goes, and the help, folder-browse and EULA buttons open their windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.IO;
using EvteTo.Agent.ViewModels;
using EvteTo.Agent.Utilities;
using EvteTo.Agent.Properties;
using System.Diagnostics;
using EvteTo.Models;
using System.Net;
using System.Net.Sockets;
using System.Windows.Threading;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Net.NetworkInformation;

namespace EvteTo.Agent.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Button caption, set once in the constructor and not updated if the upgrade flag changes
        /// later.
        /// </summary>
        public string deploymentButton { get; set; }

        public MainWindow()
        {

            // Example: when InstallViewModel.Upgrade is true the caption is the Upgrade resource
            // string, and otherwise it is Configure.
            deploymentButton = (AgentBA.InstallViewModel.Upgrade) ? Properties.Resources.Upgrade : Properties.Resources.Configure;

            // The markup's StaticResource for the features' and kill switches' visibility.
            this.Resources.Add("InvertBooleanToVisibilityConverter", new InvertBooleanToVisibilityConverter());

            // The converter must already be in Resources when the markup is parsed here, because a
            // StaticResource lookup is resolved at load time and fails if the key is missing.
            InitializeComponent();

            // The DataContext is set after the controls exist, so their bindings resolve against
            // the shared view model.
            this.DataContext = AgentBA.InstallViewModel;
            // Only AgentUIInstallState changes switch the page. Dispatcher.Invoke runs
            // ShowCurrentPage on the window's thread and waits for it, so a change raised from
            // another thread can still touch the controls.
            AgentBA.InstallViewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "AgentUIInstallState")
                {
                    Dispatcher.Invoke(ShowCurrentPage);
                }
            };
            // InitializeUIControls sets AgentUIInstallState, and ShowCurrentPage is also called
            // directly so that a page shows even if that assignment raised no change notification.
            InitializeUIControls();
            ShowCurrentPage();
            this.Closed += MainWindow_Closed;
        }

        /// <summary>
        /// Maps the installer state to the first page. Present with an Uninstall request goes to
        /// UNINSTALL, and Maintained or Repair goes to MAINTENANCE. Any other combination,
        /// including Present with some other action, goes to deployment mode.
        /// </summary>
        private void InitializeUIControls()
        {
            if (AgentBA.InstallViewModel.State == InstallViewModel.InstallState.Present
                     && AgentBA.Model.RequestedAction == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Uninstall)
            {
                AgentBA.InstallViewModel.AgentUIInstallState = InstallViewModel.UIInstallState.UNINSTALL;
            }
            else if (AgentBA.InstallViewModel.State == InstallViewModel.InstallState.Maintained
                     || AgentBA.InstallViewModel.State == InstallViewModel.InstallState.Repair)
            {
                AgentBA.InstallViewModel.AgentUIInstallState = InstallViewModel.UIInstallState.MAINTENANCE;
            }
            else
            {
                AgentBA.InstallViewModel.AgentUIInstallState = InstallViewModel.UIInstallState.DEPLOYMENT_MODE;

                // In deployment mode two mode choices are collapsed and the two cloud mode choices
                // are shown.
                Horizon7DesktopMode.Visibility = Visibility.Collapsed;
                Horizon7RDSHMode.Visibility = Visibility.Collapsed;
                HorizonCloudDesktopMode.Visibility = Visibility.Visible;
                HorizonCloudRDSHMode.Visibility = Visibility.Visible;

                // With no preset value, the placeholder box replaces the real text box. The
                // GotFocus and LostFocus handlers further down swap the two back and forth.
                if (String.IsNullOrEmpty(AgentBA.InstallViewModel.BrokerServerName))
                {
                    BrokerServername.Visibility = Visibility.Collapsed;
                    BrokerServername_Default.Visibility = Visibility.Visible;
                }

                if (String.IsNullOrEmpty(AgentBA.InstallViewModel.BrokerUserName))
                {
                    BrokerUsername.Visibility = Visibility.Collapsed;
                    BrokerUsername_Default.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Shows the page named after AgentUIInstallState and hides the others. Without the full
        /// UI (/passive) the run was planned at the start, and only its progress is shown.
        /// </summary>
        private void ShowCurrentPage()
        {
            // Unless the bootstrapper runs with the Full display, the page is PROGRESS whatever
            // AgentUIInstallState holds.
            InstallViewModel.UIInstallState shown = (AgentBA.Model.Command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full)
                ? AgentBA.InstallViewModel.AgentUIInstallState : InstallViewModel.UIInstallState.PROGRESS;
            // Every enum member needs an element named "page_" plus the member name, such as
            // page_UNINSTALL. A missing one makes FindName return null and the Visibility
            // assignment throw.
            foreach (InstallViewModel.UIInstallState page in Enum.GetValues(typeof(InstallViewModel.UIInstallState)))
            {
                ((UIElement)FindName("page_" + page)).Visibility =
                    (page == shown) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Popup Message dialog when the user Clicks [?] besides a setting
        /// </summary>
        /// <param name="sender">[?] button</param>
        /// <param name="e">click arguments</param>
        private void PopupHelpWindow(object sender, RoutedEventArgs e)
        {
            // The button's Tag is a resource key prefix. A Tag of X reads the properties X_Header
            // and X_Body by reflection, and if either property is missing GetProperty returns null
            // and the call throws.
            string fieldName = ((Button)sender).Tag.ToString();
            Resources resources = new Resources();
            string msgHeader = (string)resources.GetType().GetProperty(fieldName + "_Header").GetValue(resources, null);
            string msgBody = (string)resources.GetType().GetProperty(fieldName + "_Body").GetValue(resources, null);

            // ShowDialog blocks until the help window closes. The help window's left edge, not its
            // middle, is placed on the main window's horizontal center.
            new HelpWindow(msgHeader, msgBody)
            {
                // Display window at Main Window Center + 30 pixels down from the top
                Left = this.Left + this.ActualWidth/2,
                Top = this.Top + 30
            }.ShowDialog();
        }


        /// <summary>
        /// Closing the window in any way runs the view model's cancel command.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            AgentBA.InstallViewModel.CancelCommand.Execute(this);
        }

        //--------------
        // UI Events
        //--------------
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void DragRectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless window be moved by dragging the rectangle.
            ViewUtilities.SafeDragMove(this);
        }

        private void Browse(object sender, RoutedEventArgs e)
        {
            // The Tag names the TextBox to fill. The dialog opens at that box's current text, and
            // the box is changed only when the user confirms with OK.
            string fieldName = ((Button)sender).Tag.ToString();
            TextBox textBox = (TextBox)this.FindName(fieldName);
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = Properties.Resources.BrowseFolderDescription;
            dialog.SelectedPath = textBox.Text;
            dialog.ShowNewFolderButton = true;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                textBox.Text = dialog.SelectedPath;
            }
        }

        private void BrokerRegistrationEnterClicked(object sender, KeyEventArgs e)
        {
            // Pressing Enter runs the same checks as the connect button. Handled stops the key
            // from being processed any further.
            if (e.Key == Key.Return)
            {
                ConnectToBroker(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Checks the manager address, stores it, and moves to the next page. Each failure shows a
        /// warning, turns a border red and returns without advancing.
        /// </summary>
        public void VerifyAvManagerIP(object sender, RoutedEventArgs e)
        {
            SolidColorBrush defaultBorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFd8d8d8"));
            Brush errorBorderBrush = Brushes.Red;

            if (String.IsNullOrEmpty(AVAManagerIP.Text))
            {
                ViewUtilities.ShowWarningMessage(Properties.Resources.Error_ServerNameEmpty);
                AVAManagerIP_Default.BorderBrush = errorBorderBrush;
                return;
            }

            //Check for ascii characters
            string data = AVAManagerIP.Text;
            // Every character is logged, and any character code above 127 rejects the input.
            // Example: in "hosté" the é is code 233, so the warning is shown.
            for (int i = 0; i < data.Length; i++)
            {
                char c = data[i];
                LogUtil.Log("Character: " + c);
                if (c > 127)
                {
                    ViewUtilities.ShowWarningMessage(Properties.Resources.Error_ServerNameInvalid);
                    AVAManagerIP_Default.BorderBrush = errorBorderBrush;
                    return;
                }
            }

            // The view model gets the address only after both checks have passed.
            AgentBA.InstallViewModel.AVAManagerIp = AVAManagerIP.Text;
            AVAManagerIP.BorderBrush = defaultBorderBrush;
            AgentBA.InstallViewModel.NextDialogCommand.Execute(null);
        }

        /// <summary>
        /// Runs the broker checks in a fixed order: required fields, DNS, choice of address, TCP
        /// probes, then an LDAP write test. The first failure shows a warning, marks a field red
        /// and returns. Only when every step passes does it advance to the next page.
        /// </summary>
        public void ConnectToBroker(object sender, RoutedEventArgs e)
        {
            SolidColorBrush defaultBorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFd8d8d8"));
            Brush errorBorderBrush = Brushes.Red;

            // Clean all text boxes
            BrokerServername.BorderBrush = defaultBorderBrush;
            BrokerServername_Default.BorderBrush = defaultBorderBrush;
            BrokerUsername.BorderBrush = defaultBorderBrush;
            BrokerUsername_Default.BorderBrush = defaultBorderBrush;
            BrokerPasswordTextBox.BorderBrush = defaultBorderBrush;
            BrokerPasswordPasswordBox.BorderBrush = defaultBorderBrush;

            if (String.IsNullOrEmpty(BrokerServername.Text))
            {
                ViewUtilities.ShowWarningMessage(Properties.Resources.Error_ServerNameEmpty);
                BrokerServername_Default.BorderBrush = errorBorderBrush;
                return;
            }
            // A user name and password are required only when not authenticating as the current
            // user.
            if (!AgentBA.InstallViewModel.AuthenticateAsUser)
            {
                if (String.IsNullOrEmpty(BrokerUsername.Text))
                {
                    ViewUtilities.ShowWarningMessage(Properties.Resources.Error_UserNameEmpty);
                    BrokerUsername_Default.BorderBrush = errorBorderBrush;
                    return;
                }
                if (String.IsNullOrEmpty(BrokerPasswordPasswordBox.Password))
                {
                    ViewUtilities.ShowWarningMessage(Properties.Resources.Error_PasswordEmpty);
                    // The red border goes on the placeholder text box, which is the one visible
                    // while the password box is empty.
                    BrokerPasswordTextBox.BorderBrush = errorBorderBrush;
                    return;
                }
            }

            IPHostEntry ipHostEntry;
            try
            {
                // The catch order matters. ArgumentNullException and ArgumentOutOfRangeException
                // derive from ArgumentException, so they must come before it, and the general
                // Exception, such as a failed lookup, must come last.
                ipHostEntry = Dns.GetHostEntry(BrokerServername.Text);
            }
            catch (ArgumentNullException)
            {
                ViewUtilities.ShowWarningMessage(Properties.Resources.Error_ServerNameEmpty);
                BrokerServername.BorderBrush = errorBorderBrush;
                return;
            }
            catch (ArgumentOutOfRangeException)
            {
                ViewUtilities.ShowWarningMessage(Properties.Resources.Error_ServerNameInvalid);
                BrokerServername.BorderBrush = errorBorderBrush;
                return;
            }
            catch (ArgumentException)
            {
                ViewUtilities.ShowWarningMessage(Properties.Resources.Error_ServerNameInvalid);
                BrokerServername.BorderBrush = errorBorderBrush;
                return;
            }
            catch (Exception)
            {
                ViewUtilities.ShowWarningMessage(Properties.Resources.Error_ServerNotReachable);
                BrokerServername.BorderBrush = errorBorderBrush;
                return;
            }
            if (ipHostEntry.AddressList[0] == null)
            {
                ViewUtilities.ShowWarningMessage(Properties.Resources.Error_ServerNoIP);
                BrokerServername.BorderBrush = errorBorderBrush;
                return;
            }

            IPAddress connectionEndpoint = null;

            IPAddress ipv4Address = null;
            IPAddress ipv6Address = null;
            // Takes the first IPv4 address and the first IPv6 address in DNS order, skipping
            // multicast ones. Later addresses of the same family are ignored.
            foreach (IPAddress ipAddr in ipHostEntry.AddressList)
            {
                //If IP address is a Multicast IP will not be considered.
                if (IsMulticastAddress(ipAddr))
                {
                    continue;
                }
                //Find out ipv4 and ipv6 address in the list
                if (ipv4Address == null && ipAddr.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipv4Address = ipAddr;
                }
                else if (ipv6Address == null && ipAddr.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    ipv6Address = ipAddr;
                }
            }

            //Using the protocol found before to determine the endpoint
            if (InstallViewModel.IPProtocol.IPv4 == AgentBA.InstallViewModel.IPProtocolSelected)
            {
                connectionEndpoint = ipv4Address;
            }
            else if (InstallViewModel.IPProtocol.IPv6 == AgentBA.InstallViewModel.IPProtocolSelected)
            {
                connectionEndpoint = ipv6Address;
            }
            else if (InstallViewModel.IPProtocol.Dual4 == AgentBA.InstallViewModel.IPProtocolSelected)
            {
                connectionEndpoint = ipv4Address != null ? ipv4Address : ipv6Address;
            }
            else if (InstallViewModel.IPProtocol.Dual6 == AgentBA.InstallViewModel.IPProtocolSelected)
            {
                connectionEndpoint = ipv6Address != null ? ipv6Address : ipv4Address;
            }

            if (connectionEndpoint == null)
            {
                ViewUtilities.ShowWarningMessage(Properties.Resources.Error_ServerNoBroker);
                BrokerServername.BorderBrush = errorBorderBrush;
                return;
            }

            //Start LDAP port checking
            var s = new Socket(connectionEndpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                s.Connect(connectionEndpoint, 389);
            }
            catch (Exception ex)
            {
                s.Close();
                ViewUtilities.ShowWarningMessage(Properties.Resources.Error_ServerConnectionException);
                LogUtil.Log(String.Format("WARNING: {0}", ex));
                BrokerServername.BorderBrush = errorBorderBrush;
                return;
            }
            s.Close();

            // A new socket is used for each probe. The broker passes if it accepts port 4001, or
            // port 4002 when 4001 fails, and it fails only when both are refused.
            s = new Socket(connectionEndpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                s.Connect(connectionEndpoint, 4001);
            }
            catch (Exception)
            {
                //Re-construct the connection object since the connection failed
                s.Close();
                // The socket that failed to connect is closed, so the second attempt needs a new
                // one.
                s = new Socket(connectionEndpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    s.Connect(connectionEndpoint, 4002);
                }
                catch (Exception ex)
                {
                    s.Close();
                    ViewUtilities.ShowWarningMessage(Properties.Resources.Error_ServerConnectionException);
                    LogUtil.Log(String.Format("WARNING: {0}", ex));
                    BrokerServername.BorderBrush = errorBorderBrush;
                    return;
                }
            }
            s.Close();

            DirectoryEntry ldapConnection = null;
            DirectoryEntry newChild = null;
            try
            {

                // DirectoryEntry binds only when it is first used, so bind and credential errors
                // surface as COMException when Children is used below.
                ldapConnection = new DirectoryEntry("LDAP://" + connectionEndpoint.ToString() + "/OU=Servers,dc=vdi,dc=evteto,dc=int");

                // With no user name or password set, the bind uses the credentials of the running
                // process.
                if (!AgentBA.InstallViewModel.AuthenticateAsUser)
                {
                    ldapConnection.Username = BrokerUsername.Text;
                    ldapConnection.Password = BrokerPasswordPasswordBox.Password;
                }

                //Create a temporary CM object then delete it to see if we have enough permissions to make LDAP updates
                string clientName = Guid.NewGuid().ToString();
                string uniqueId = "CN=" + clientName;
                newChild = ldapConnection.Children.Add(uniqueId, "pae-PM");
                newChild.Properties["cn"].Add(clientName);
                newChild.Properties["objectClass"].Add("pae-PM");
                newChild.Properties["ipHostNumber"].Add("localhost");
                newChild.Properties["pae-Disabled"].Add("1");
                newChild.Properties["pae-thinProto"].Add("XP_RDP");
                newChild.Properties["pae-AgentRegistrationStatus"].Add("1");
                // CommitChanges is the actual write. Missing permissions throw a COMException
                // here, before anything is left to clean up.
                newChild.CommitChanges();
                newChild.Close();
                newChild.Dispose();

                // Searches the children for the probe entry by its CN name and removes it. The
                // loop stops at the first match.
                foreach (DirectoryEntry entry in ldapConnection.Children)
                {
                    if (entry.Name == uniqueId)
                    {
                        ldapConnection.Children.Remove(entry);
                        break;
                    }
                    entry.Close();
                    entry.Dispose();
                }
                ldapConnection.Close();
                ldapConnection.Dispose();
            }
            catch (COMException ex)
            {
                // Either object can still be null, depending on how far the try got before the
                // error.
                newChild?.Dispose();
                ldapConnection?.Dispose();
                ViewUtilities.ShowWarningMessage(String.Format(Properties.Resources.Error_LDAPUpdateException, BrokerServername.Text));
                LogUtil.Log("WARNING: " + ex.Message);

                // When credentials were typed in, their fields are marked as the likely cause of
                // the LDAP failure.
                if (!AgentBA.InstallViewModel.AuthenticateAsUser)
                {
                    BrokerUsername.BorderBrush = errorBorderBrush;
                    BrokerPasswordTextBox.BorderBrush = errorBorderBrush;
                    BrokerPasswordPasswordBox.BorderBrush = errorBorderBrush;
                }

                return;
            }

            // Success clears every error border before advancing.
            BrokerServername.BorderBrush = defaultBorderBrush;
            BrokerUsername.BorderBrush = defaultBorderBrush;
            BrokerPasswordTextBox.BorderBrush = defaultBorderBrush;
            BrokerPasswordPasswordBox.BorderBrush = defaultBorderBrush;

            AgentBA.InstallViewModel.NextDialogCommand.Execute(null);

            return;
        }

        private bool IsMulticastAddress(IPAddress ip)
        {
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return ip.IsIPv6Multicast;
            }

            try
            {
                IPAddress multicastNetwork = IPAddress.Parse("224.0.0.0");
                IPAddress multicastMask = IPAddress.Parse("240.0.0.0");

                return multicastNetwork.Equals(GetNetworkAddress(ip, multicastMask));
            }
            catch (Exception ex)
            {
                LogUtil.Log(
                    "WARNING: Unexpected exception while checking whether a given address is a multicast address. " +
                    ex.Message);
                return false;
            }
        }

        /// <summary>
        /// ANDs the address with the mask byte by byte. Both must be the same family, so an IPv6
        /// address with an IPv4 mask (16 bytes against 4) throws.
        /// </summary>
        public IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAddressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAddressBytes.Length != subnetMaskBytes.Length)
            {
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            }

            byte[] networkAddress = new byte[ipAddressBytes.Length];
            for (int i = 0; i < networkAddress.Length; i++)
            {
                networkAddress[i] = (byte)(ipAddressBytes[i] & subnetMaskBytes[i]);
            }

            return new IPAddress(networkAddress);
        }

        /// <summary>
        /// Focusing the placeholder swaps in the real box and moves the focus to it.
        /// </summary>
        private void BrokerServername_Default_GotFocus(object sender, RoutedEventArgs e)
        {
            BrokerServername_Default.Visibility = Visibility.Collapsed;
            BrokerServername.Visibility = Visibility.Visible;
            BrokerServername.Focus();
        }

        /// <summary>
        /// The placeholder comes back only when the box is left empty.
        /// </summary>
        private void BrokerServername_LostFocus(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(BrokerServername.Text))
            {
                BrokerServername.Visibility = Visibility.Collapsed;
                BrokerServername_Default.Visibility = Visibility.Visible;
            }
        }

        private void BrokerUsername_Default_GotFocus(object sender, RoutedEventArgs e)
        {
            BrokerUsername_Default.Visibility = Visibility.Collapsed;
            BrokerUsername.Visibility = Visibility.Visible;
            BrokerUsername.Focus();
        }

        private void BrokerUsername_LostFocus(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(BrokerUsername.Text))
            {
                BrokerUsername.Visibility = Visibility.Collapsed;
                BrokerUsername_Default.Visibility = Visibility.Visible;
            }
        }

        private void BrokerPasswordTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            BrokerPasswordTextBox.Visibility = Visibility.Collapsed;
            BrokerPasswordPasswordBox.Visibility = Visibility.Visible;
            BrokerPasswordPasswordBox.Focus();
        }

        /// <summary>
        /// The password reaches the view model only when focus leaves a non-empty box. Leaving it
        /// empty brings the placeholder back and leaves BrokerPassword as it was.
        /// </summary>
        private void BrokerPasswordPasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(BrokerPasswordPasswordBox.Password))
            {
                BrokerPasswordPasswordBox.Visibility = Visibility.Collapsed;
                BrokerPasswordTextBox.Visibility = Visibility.Visible;
            }
            else
            {
                AgentBA.InstallViewModel.BrokerPassword = BrokerPasswordPasswordBox.Password;
            }
        }

        private void AvManagerIp_Default_GotFocus(object sender, RoutedEventArgs e)
        {
            AVAManagerIP_Default.Visibility = Visibility.Collapsed;
            AVAManagerIP.Visibility = Visibility.Visible;
            AVAManagerIP.Focus();
        }
        private void AvManagerIp_LostFocus(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(AVAManagerIP.Text))
            {
                AVAManagerIP.Visibility = Visibility.Collapsed;
                AVAManagerIP_Default.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns false on any exception from starting the process, so the caller can try another
        /// way.
        /// </summary>
        private bool LaunchEULAWithWordpad(string eulaPath)
        {
            try
            {
                Process.Start("wordpad", "\"" + eulaPath + "\"");
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens the file with whatever application is associated with it.
        /// </summary>
        private bool LaunchEULAWithDefaultApp(string eulaPath)
        {
            try
            {
                Process.Start(eulaPath);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds "EULA." plus the language's second item plus ".rtf" for the entry whose first
        /// item equals the UI language. The loop does not break, so the last match wins, and if
        /// nothing matches the name falls back to EULA.en.rtf.
        /// </summary>
        private void LaunchEULA(object sender, RoutedEventArgs e)
        {
            string eulaName = "";
            foreach (Tuple<string, string> language in Model.SupportedLanguages)
            {
                if (language.Item1.Equals(AgentBA.Model.UILanguage))
                {
                    eulaName = "EULA." + language.Item2 + ".rtf";
                }
            }

            if (String.IsNullOrEmpty(eulaName))
            {
                eulaName = "EULA.en.rtf";
            }

            // WordPad is tried first. Because && short-circuits, the default application is tried
            // only if WordPad fails, and only if both fail is a warning logged.
            if (!LaunchEULAWithWordpad(AppDomain.CurrentDomain.BaseDirectory + eulaName)
                && !LaunchEULAWithDefaultApp(AppDomain.CurrentDomain.BaseDirectory + eulaName))
            {
                LogUtil.Log("WARNING: Unable to launch " + eulaName);
            }
        }
    }
}
