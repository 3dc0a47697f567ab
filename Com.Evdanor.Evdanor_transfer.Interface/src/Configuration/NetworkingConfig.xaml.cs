/*
 * Shows the general networking settings for a transfer manager and shows or hides grid rows
 * according to the view model's values. The constructor builds a GeneralConfigViewModel, binds it
 * as data context, fills the proxy-type and log-level lists from their enums, and subscribes to
 * the view model's property changes. Close removes that subscription. A change to a bandwidth,
 * proxy-type or compression property reruns the matching Update method, which sets its rows to a
 * height of 35 or 0. The proxy password moves between the view model and the PasswordBox through
 * PasswordInit and the password-changed handler.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Interface.ViewModel;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Utils;

namespace Com.Evdanor.Evdanor_transfer.Interface.Configuration
{
	/// <summary>
	/// Logique d'interaction pour NetworkingConfig.xaml
	/// </summary>
	public partial class NetworkingConfig : UserControl, IClosable, INotifyPropertyChanged
	{
		private static readonly GridLengthConverter GridConv = new GridLengthConverter();

		private readonly GeneralConfigViewModel _viewModel;

		private void EventListener(Object from, PropertyChangedEventArgs args)
		{
			// Bandwidth and proxy changes are matched by substring, so any property name
			// containing "Bandwith" or "ProxyType" triggers a refresh, while compression needs the
			// exact name "Compression".
			if (args.PropertyName.Contains("Bandwith"))
			{
				this.UpdateBandwith();
			}
			else if (args.PropertyName.Contains("ProxyType"))
			{
				this.UpdateProxy();
			}
			else if (args.PropertyName =="Compression")
			{
				this.UpdateCompression();
			}
		}

		public void Close()
		{
			// Detaches the handler so the view model stops calling into this view once it is
			// closed.
			_viewModel.PropertyChanged -= this.EventListener;
		}

		public NetworkingConfig(TransferManager transferManager)
		{
			this.InitializeComponent();

			this._viewModel = new GeneralConfigViewModel(transferManager);
			this.DataContext = this._viewModel;

			this.ProtocolInput.ItemsSource = Enum.GetValues(typeof(ProxyTypeInterface));

			this.LogLevelInput.ItemsSource = Enum.GetValues(typeof(LoggerLevel));

			this._viewModel.PropertyChanged += this.EventListener;

			// These calls set the initial row heights from the view model's current values, since
			// no change event has fired yet.
			this.UpdateCompression();
			this.UpdateBandwith();
			this.UpdateProxy();
			this._viewModel.Proxy = this._viewModel.Proxy;

			this.PasswordInit();

			GC.Collect();
		}

		public void UpdateCompression()
		{
			// Keeps CompressionMultiple equal to Compression, so the two always toggle together.
			this._viewModel.CompressionMultiple = this._viewModel.Compression;
			if (_viewModel.Compression)
			{
				this.CompressionSpeed.Height = (GridLength)NetworkingConfig.GridConv.ConvertFromString("35");
			}
			else
			{
				this.CompressionSpeed.Height = (GridLength)NetworkingConfig.GridConv.ConvertFromString("0");
			}
		}

		public void UpdateBandwith()
		{
			if (_viewModel.BandwithThrottled)
			{
				this.BandwithHeigh.Height = (GridLength) NetworkingConfig.GridConv.ConvertFromString("35");
			}
			else
			{
				this.BandwithHeigh.Height = (GridLength)NetworkingConfig.GridConv.ConvertFromString("0");
			}
		}

		public void UpdateProxy()
		{
			// All four proxy rows show at 35 unless None hides them.
			GridLength size = (GridLength)NetworkingConfig.GridConv.ConvertFromString("35");
			if (_viewModel.Proxy == ProxyTypeInterface.None)
			{
				size = (GridLength)NetworkingConfig.GridConv.ConvertFromString("0");
			}

			this.ProxAdr.Height = size;
			this.ProxPort.Height = size;
			this.ProxUser.Height = size;
			this.ProxPass.Height = size;
			// Reloads the PasswordBox from the view model's stored password each time the proxy
			// rows are laid out.
			this.PasswordInit();

			// A Pac proxy keeps the address, user and password rows but hides the port row.
			if (_viewModel.Proxy == ProxyTypeInterface.Pac)
			{
				this.ProxPort.Height = new GridLength(0);
			}
		}

		/// <summary>
		/// PasswordInput_OnPasswordChanged - Passage Password from the GUI to the program
		/// </summary>
		private void PasswordInput_OnPasswordChanged(object sender, RoutedEventArgs e)
		{
			var passwordBox = sender as PasswordBox;
			// The password is copied only while the box has keyboard focus, so a value set by
			// PasswordInit while the box is unfocused is not written back to the view model.
			if (passwordBox.IsKeyboardFocusWithin)
			{
				this._viewModel.ProxyPass = passwordBox.SecurePassword;
			}
		}

		/// <summary>
		/// PasswordInit - Passage Password from SecurePassword to the GUI
		/// </summary>
		private void PasswordInit()
		{
			this.PasswordInput.Password = this._viewModel.ProxyPass.ToUnsecureString();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void FirePropertyChanged(String name)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		private void OpenFileFolder_OnClick(object sender, RoutedEventArgs e)
		{
			// Opens the data\incoming folder under the application base directory using the
			// shell's default handler.
			Process.Start(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "data", "incoming"));
		}
		private void OpenLogFolder_OnClick(object sender, RoutedEventArgs e)
		{
			Process.Start(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, TransferManager.DefaultLogDirectory));
		}
	}
}
