/*
 * Reads and writes every setting straight through to the manager's FilesUploader, so the view
 * model keeps no copy of them apart from the throttling flag. The current proxy type is read on
 * each access of ProxyAddress, ProxyUser and ProxyPass, so the same property reaches a different
 * store once the type changes. Only some setters raise PropertyChanged: the ones whose change
 * alters what other bound properties show.
 */
using System.ComponentModel;
using System.Security;
using Com.Evdanor.Evdanor_transfer.Account;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;

namespace Com.Evdanor.Evdanor_transfer.Interface.ViewModel
{
    /// <summary>
    /// Edits the network, proxy and log settings of a TransferManager. A PAC proxy keeps its
    /// address (the script's URL) and credentials in the uploader's PAC settings; every other type
    /// keeps them in the proxy manager.
    /// </summary>
    public class GeneralConfigViewModel : INotifyPropertyChanged
    {
        private readonly TransferManager _transferManager;
        private bool _bandwithThrottled;

        public event PropertyChangedEventHandler PropertyChanged;

        public GeneralConfigViewModel(TransferManager transferManager)
        {
            _transferManager = transferManager;
            // The flag is taken from the bandwidth only here, so a later Bandwith change does not
            // switch it on or off.
            _bandwithThrottled = Uploader.Bandwith > 0;
        }

        /// <summary>
        /// Read through the manager on every access rather than cached.
        /// </summary>
        private FilesUploader Uploader => _transferManager.FileUploader;

        /// <summary>
        /// Picks PacUser or the proxy manager's credentials anew on each call, from the current
        /// Proxy value.
        /// </summary>
        private SecuredCredentials ProxyCredentials => Proxy == ProxyTypeInterface.Pac ? Uploader.PacUser : Uploader.Proxy.ProxyCredentials;

        private void FirePropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// ProxyTypeInterface lists the proxy types in ProxyType's order.
        /// </summary>
        public ProxyTypeInterface Proxy
        {
            // The cast keeps the numeric value, so the two enums must stay in the same order for
            // the view to show the right type.
            get => (ProxyTypeInterface)Uploader.Proxy.ProxyType;
            set
            {
                Uploader.Proxy.ProxyType = (ProxyType)value;
                // ProxyAddress and ProxyUser are announced too, because their getters now read
                // another store.
                FirePropertyChanged("ProxyType");
                FirePropertyChanged("ProxyAddress");
                FirePropertyChanged("ProxyUser");
            }
        }

        public string ProxyAddress
        {
            get => Proxy == ProxyTypeInterface.Pac ? Uploader.PacProxyUrl : Uploader.Proxy.ProxyHost;
            set
            {
                // The type decides where the value lands, so a view must set Proxy before
                // ProxyAddress, or a PAC URL is written into the proxy host.
                if (Proxy == ProxyTypeInterface.Pac)
                    Uploader.PacProxyUrl = value;
                else
                    Uploader.Proxy.ProxyHost = value;
            }
        }

        /// <summary>
        /// Kept in the proxy manager for every type, PAC included.
        /// </summary>
        public int ProxyPort
        {
            get => Uploader.Proxy.ProxyPort;
            set => Uploader.Proxy.ProxyPort = value;
        }

        public string ProxyUser
        {
            get => ProxyCredentials.User;
            set => ProxyCredentials.User = value;
        }

        public SecureString ProxyPass
        {
            get => ProxyCredentials.SecurePassword;
            set => ProxyCredentials.SecurePassword = value;
        }

        /// <summary>
        /// Turning compression off also turns multiple-file compression off, in the uploader.
        /// </summary>
        public bool Compression
        {
            get => Uploader.Compress;
            set
            {
                Uploader.Compress = value;
                FirePropertyChanged("Compression");
            }
        }

        public bool CompressionMultiple
        {
            get => Uploader.CompressMultiple;
            set
            {
                Uploader.CompressMultiple = value;
                FirePropertyChanged("CompressionMultiple");
            }
        }

        /// <summary>
        /// Starts on when a bandwidth is set. Turning it off sets the bandwidth back to 0, which
        /// means unlimited.
        /// </summary>
        public bool BandwithThrottled
        {
            get => _bandwithThrottled;
            set
            {
                _bandwithThrottled = value;
                // Only turning it off touches the uploader. With a bandwidth of 500, switching off
                // sets it to 0, and switching back on leaves it at 0 until a value is typed.
                if (!value)
                    Uploader.Bandwith = 0;
                FirePropertyChanged("BandwithThrottled");
            }
        }

        /// <summary>
        /// Setting a value here neither changes BandwithThrottled nor raises PropertyChanged.
        /// </summary>
        public int Bandwith
        {
            get => Uploader.Bandwith;
            set => Uploader.Bandwith = value;
        }

        public LoggerLevel LogLevel
        {
            get => _transferManager.LogLevel;
            set => _transferManager.LogLevel = value;
        }

        public bool EvdanorCertificateCheck
        {
            get => Uploader.EvdanorCertificateCheck;
            set => Uploader.EvdanorCertificateCheck = value;
        }

        public bool UnsafeOfflineRevocation
        {
            get => Uploader.UnsafeOfflineRevocation;
            set => Uploader.UnsafeOfflineRevocation = value;
        }

        public bool OverrideAuthToBasic
        {
            get => Uploader.OverrideAuthToBasic;
            set => Uploader.OverrideAuthToBasic = value;
        }
    }
}
