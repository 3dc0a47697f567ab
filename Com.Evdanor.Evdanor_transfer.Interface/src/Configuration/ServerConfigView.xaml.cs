/*
 * Edits one upload server in a collapsible panel bound to a ServerViewModel. It forwards the view
 * model's property changes and re-lays out the rows when the protocol changes. For the two Evdanor
 * protocols, the visible rows depend on an auth status that is fetched on a background BrainTask.
 * While that status is neither NotConfigured nor Configured, the task keeps polling. The Test and
 * Certificate buttons share the view model's CanTest flag, so only one network check runs at a
 * time. Each check runs on a BrainTask and applies its results through the dispatcher.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Core.InterProcess;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;
using Com.Evdanor.Evdanor_transfer.Utils;
using Com.Evdanor.Evdanor_transfer.Utils.Task;
using Com.Evdanor.Evdanor_transfer.Interface.Popup;
using Com.Evdanor.Evdanor_transfer.Interface.ViewModel;

namespace Com.Evdanor.Evdanor_transfer.Interface.Configuration
{
    public partial class ServerConfigView : UserControl, IClosable, INotifyPropertyChanged
    {
        /// <summary>
        /// Button labels for the collapsed (SignUp) and expanded (SignDown) states, built from
        /// fixed UTF-8 bytes.
        /// </summary>
        public readonly ServerViewModel _viewModel;
        private readonly ClickFunction.ClickRemove _deleter;
        private string SignUp = Encoding.UTF8.GetString(new byte[] { 0xEE, 0x98, 0x8A });
        private string SignDown = Encoding.UTF8.GetString(new byte[] { 0xEE, 0x98, 0x8F });

        /// <summary>
        /// Re-raises every view model change as this control's own. A Protocol change also
        /// re-computes which rows are visible.
        /// </summary>
        private void EventListener(object from, PropertyChangedEventArgs args)
        {
            FirePropertyChanged(args.PropertyName);
            if (args.PropertyName == "Protocol") UpdateViewDetails();
        }

        /// <summary>
        /// Unsubscribes before closing the view model, so a late notification cannot reach this
        /// closed view.
        /// </summary>
        public void Close()
        {
            _viewModel.PropertyChanged -= EventListener;
            _viewModel.Close();
        }

        public ServerConfigView(ClickFunction.ClickRemove delete, Server serv)
        {
            InitializeComponent();

            // Setup order: populate the protocol choices from the ProtocolType enum, flip the
            // panel once with Switch (which also runs the first layout), and fill the password
            // box. The view model subscription is added last.
            _viewModel = new ServerViewModel(serv);
            DataContext = _viewModel;
            _deleter = delete;
            ProtocolInput.ItemsSource = Enum.GetValues(typeof(ProtocolType));
            Switch();
            PasswordInit();

            // Listen to changes in the ServerViewModel, so we can update the screen as needed (see EventListener)
            _viewModel.PropertyChanged += EventListener;
            GC.Collect();
        }
        
        public void button_Click(object sender, RoutedEventArgs e)
        {
            Switch();
        }

        /// <summary>
        /// An Auto height means the panel is expanded, so it collapses to 0; any fixed height
        /// expands to Auto. Either way the row layout is recomputed.
        /// </summary>
        public void Switch()
        {
            if (ExpandedContent.Height.IsAuto)
            {
                ExpandedContent.Height = new GridLength(0);
                Button.Content = SignUp;
            }
            else
            {
                ExpandedContent.Height = GridLength.Auto;
                Button.Content = SignDown;
            }
            UpdateViewDetails();
        }

        /// <summary>
        /// Does nothing while the panel is collapsed. Otherwise it hides the general rows and
        /// starts a new "UpdateSrvDetail" task. The task reads the auth status and server data off
        /// the UI thread, then applies three layouts on the dispatcher. NotConfigured shows the
        /// port and setup rows. Configured shows only the Test button. Any other status shows the
        /// port row and the in-progress row, labelled with the enum name.
        /// </summary>
        private void internalUpdateViewDetail()
        {
            if (!ExpandedContent.Height.IsAuto)
                return;
            GeneralConfiguration.Height = new GridLength(0);
            
            var task = BrainTask.Root.AddBrainTask("UpdateSrvDetail");
            task.Start(() => {
                var status = _viewModel.GetAuthStatus();
	            var txt = _viewModel.GetEvdanorServerData();
                ExpandedContent.Dispatcher.Invoke(() => {
                    if (status == SSO.BrainAuthStatus.NotConfigured) {
                        TestButton.Height = new GridLength(0);
                        EvdanorSettingUp.Height = new GridLength(0);
                        PortSetting.Height = GridLength.Auto;
                        EvdanorSetup.Height = GridLength.Auto;
                    } else if (status == SSO.BrainAuthStatus.Configured) {
                        TestButton.Height = GridLength.Auto;
                        EvdanorSettingUp.Height = new GridLength(0);
                        PortSetting.Height = new GridLength(0);
                        EvdanorSetup.Height = new GridLength(0);
                    } else {
                        TestButton.Height = new GridLength(0);
                        EvdanorSettingUp.Height = GridLength.Auto;
                        PortSetting.Height = GridLength.Auto;
                        EvdanorAuthStatus.Text = Enum.GetName(typeof(SSO.BrainAuthStatus), status);
                        EvdanorSetup.Height = new GridLength(0);
                    }
                    EvdanorServerName.Text = txt;
                    // An empty or null server name collapses its row.
                    if (String.IsNullOrEmpty(txt)) {
                        EvdanorServerNameSize.Height = new GridLength(0);
                    } else {
                        EvdanorServerNameSize.Height = GridLength.Auto;
                    }
                });
	            // While auth is in progress (neither NotConfigured nor Configured), this keeps polling. It waits
	            // up to 1000 ms for a stop request and reschedules unless the task was asked to
	            // close.
	            if (status != SSO.BrainAuthStatus.NotConfigured && status != SSO.BrainAuthStatus.Configured) {
                    task.WaitStop(1000);
                    if (!task.ShouldClose())
                        UpdateViewDetails(task);
                }
            }, ThreadPriority.Normal);
        }

        /// <summary>
        /// Runs either on the UI thread or from a polling task with runningTask set. In the polling
        /// case the whole update goes through the dispatcher, because it touches UI elements.
        /// </summary>
        public void UpdateViewDetails(BrainTask runningTask = null)
        {
            // A polling call from a background task is re-entered on the UI thread before any
            // element is touched.
            if (runningTask != null && !ExpandedContent.Dispatcher.CheckAccess())
            {
                ExpandedContent.Dispatcher.Invoke(() => UpdateViewDetails(runningTask));
                return;
            }
	        // These two protocols take their layout from the auth status. All others use a fixed
	        // layout, and only Sftp shows the directory row.
	        if (_viewModel.Protocol == ProtocolType.HttpsEvdanor ||
	            _viewModel.Protocol == ProtocolType.SftpEvdanor) {
                SftpDirectory.Height = new GridLength(0);
                if (runningTask != null)
                    ExpandedContent.Dispatcher.Invoke(internalUpdateViewDetail);
                else
		            internalUpdateViewDetail();
            } else {
                // Example: Protocol Sftp makes the directory row Auto; Ftp or any other
                // non-Evdanor value gives it height 0.
                SftpDirectory.Height = _viewModel.Protocol == ProtocolType.Sftp ? GridLength.Auto : new GridLength(0);
                GeneralConfiguration.Height = GridLength.Auto;
                TestButton.Height = GridLength.Auto;
                PortSetting.Height = GridLength.Auto;
                EvdanorSetup.Height = new GridLength(0);
                EvdanorSettingUp.Height = new GridLength(0);
                EvdanorServerNameSize.Height = new GridLength(0);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void FirePropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        
        private void PasswordInput_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;

            // The view model is updated only while the user has focus in the box. The programmatic
            // fill in PasswordInit therefore does not write back.
            if (passwordBox.IsKeyboardFocusWithin)
                _viewModel.Credentials.SecurePassword = passwordBox.SecurePassword;
        }


        private void PasswordInit()
        {
            // The stored secure password is converted to a plain string, because that is what
            // PasswordBox.Password accepts.
            PasswordInput.Password = _viewModel.Credentials.SecurePassword.ToUnsecureString();
        }

        private void Test_Click(object sender, RoutedEventArgs e)
        {
	        // CanTest blocks a second test or certificate request while one is running. It is
	        // restored only in OnEndTask.
	        if (!_viewModel.CanTest)
		        return;

	        Cursor = Cursors.Wait;
	        _viewModel.CanTest = false;
            // An orange background marks a test in progress. On completion, status 200 turns it
            // green; anything else turns it red and shows the response body in a ServerPopup.
            Test.Background = new SolidColorBrush(Color.FromRgb(192, 96, 32));
            var task = BrainTask.Root.AddBrainTask("Server Configuration Tester");

            task.Start(() => {
                LoggerManager.Log.Trace("Testing out server configuration");
	            HttpReader res = BT_Communication.TestConfiguration(new ServerConfigurationCommunication(_viewModel.GetServer(), ProxyManager.SingleProxy));
				
	            Test.Dispatcher.Invoke(() => {
					if (res.GetStatus() == 200) {
                        Test.Background = new SolidColorBrush(Color.FromRgb(0, 192, 0));
                    }
		            else {
                        Test.Background = new SolidColorBrush(Color.FromRgb(192, 0, 0));
                        var popup = new ServerPopup(new Exception(res.GetBodyStr()));
			            popup.Show();
		            }
	            });
            }, ThreadPriority.Normal);
	        task.OnEndTask = () => Test.Dispatcher.Invoke(() => {
		        _viewModel.CanTest = true;
		        Cursor = Cursors.Arrow;
	        });
        }

        /// <summary>
        /// Hands this view to the owner's remove callback. In ServerListView, that callback removes
        /// the server and closes this view.
        /// </summary>
        private void Remove(object sender, RoutedEventArgs e)
        {
            _deleter(this);
        }

        private void Certificate_Click(object sender, RoutedEventArgs e)
        {
	        if (!_viewModel.CanTest)
		        return;

	        Cursor = Cursors.Wait;
	        _viewModel.CanTest = false;
            // The setup row is hidden while the certificate request runs. It is shown again only
            // if the request fails.
            EvdanorSetup.Height = new GridLength(0);
            var task = BrainTask.Root.AddBrainTask("Server Configuration Tester");

            task.Start(() => {
	            HttpReader res = BT_Communication.GetCertificate(new ServerConfigurationCommunication(_viewModel.GetServer(), ProxyManager.SingleProxy));
				
	            EvdanorSetup.Dispatcher.Invoke(() => {
		            // Both 200 and 201 count as success. The response body is then treated as the
		            // URL to open.
		            if (res.GetStatus() != 200 && res.GetStatus() != 201) {
			            var popup = new FailedCSRPopup(new Exception(res.GetBodyStr()));
			            popup.Show();
                        EvdanorSetup.Height = GridLength.Auto;
                    } else {
                        string url = res.GetBodyStr();
                        var popup = new BasePopup("Evdanor Authentication", "We will be openning your default web - browser\n" +
                                        "This is needed to continue setting up Evdanor's Server\n" +
                                        "If you want, here is the link :\n" +
                                        url + "\n" +
                                        "We will configure the server with your informations\n" +
                                        "Your browser will open when you close this popup\n",
					                    () => Uri.TryCreate(url, UriKind.Absolute, out var link) &&
					                          (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps)
					                        ? Process.Start(url)
					                        : null
				                    );
			            popup.Show();
                        // Re-running the layout after success lets the auth-status polling pick up
                        // the new state.
                        UpdateViewDetails();
		            }
	            });
            }, ThreadPriority.Normal);
	        task.OnEndTask = () => EvdanorSetup.Dispatcher.Invoke(() => {
		        _viewModel.CanTest = true;
		        Cursor = Cursors.Arrow;
	        });
        }
    }
}
