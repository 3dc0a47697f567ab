using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Com.Evdanor.Evdanor_transfer.Core.Download;
using Com.Evdanor.Evdanor_transfer.Interface.ViewModel;
using Com.Evdanor.Evdanor_transfer.Utils;
using Path = System.IO.Path;

namespace Com.Evdanor.Evdanor_transfer.Interface.Configuration
{
    /// <summary>
    /// Logique d'interaction pour DirectoryConfigView.xaml
    /// </summary>
    public partial class DirectoryConfigView : UserControl, IClosable, INotifyPropertyChanged
    {
        /// <summary>
        ///     GridLengtConverter is used to convert the string and the int to a correct GridLength
        /// </summary>
        private static readonly GridLengthConverter GridConv = new GridLengthConverter();

        /// <summary>
        ///     SignUp - unicode string that represent an up arrow.
        /// </summary>
        private string SignUp = Encoding.UTF8.GetString(new byte[] { 238, 152, 138 });

        /// <summary>
        ///     SignDown - unicode string that represent an down arrow.
        /// </summary>
        private string SignDown = Encoding.UTF8.GetString(new byte[] { 238, 152, 143 });

        /// <summary>
        ///     SelectedServerModels - Contain the list of SelectedServerModels
        /// </summary>
        private ObservableCollection<SelectedServerModels> _servers = new ObservableCollection<SelectedServerModels>();

        /// <summary>
        ///     _directoryList - Contain the reference to the directory list
        /// </summary>
        private DirectoryListView _directoryList;

        /// <summary>
        ///     Directory - Contain the reference to the Directory handler
        /// </summary>
        public readonly DirectoryHandler Directory;

        #region toutes les méthodes pour la partie recursif get set

        /// <summary>
        ///     SendToAllServer
        /// </summary>
        public bool SendToAllServer
        {
            // A null ServerIdList means the folder goes to every server. Reading this property
            // also collapses the server list row in that case, so the layout stays in step with
            // the handler.
            get
            {
                if (Directory.ServerIdList == null)
                {
                    FileListSize.Height = (GridLength) GridConv.ConvertFromString("0");
                }
                else
                {
                    FileListSize.Height = (GridLength) GridConv.ConvertFromString("Auto");
                }
                return Directory.ServerIdList == null;
            }
            set
            {
                // Checking the box drops any per-server choice. Unchecking starts from an empty
                // list, so earlier selections are not restored: the server list is built anew.
                if (value)
                {
                    Directory.ServerIdList = null;
                }
                else
                {
                    Directory.ServerIdList = new System.Collections.Generic.List<Guid>();
                }
                _servers.Clear();
                // Notify the bound controls so the checkbox and the server list re-read their
                // state.
                this.FirePropertyChanged("Select");
                this.FirePropertyChanged("Servers");
                this.FirePropertyChanged("SendToAllServer");
            }
        }

        /// <summary>
        ///     GetServerToSendFile
        /// </summary>
        public ObservableCollection<SelectedServerModels> Servers
        {
            get { 
                // The collection is built only while it is empty; once filled, later reads return
                // the same items. Build receives ServerIdList, which is null when sending to all
                // servers.
                if (!_servers.Any())
                {
                    SelectedServerModels.Build(ref this._servers, _directoryList.Servers, Directory.ServerIdList);
                }
                return this._servers;
            }
            set { }
        }

        /// <summary>
        ///     ClickSelect
        /// </summary>
        public void ClickSelect(object sender, RoutedEventArgs e)
        {
            // ServerIdList is non-null here because the list row is collapsed whenever it is null.
            // IsSelected already holds the new state when Click is raised.
            var model = (sender as CheckBox).DataContext as SelectedServerModels;
            if (model.IsSelected)
            {
                Directory.ServerIdList.Add(model.Id);
            }
            else
            {
                Directory.ServerIdList.Remove(model.Id);
            }
        }

        /// <summary>
        ///     IsRecursiv - recive the value of is Recursiv form DirectoryHandler setter
        /// </summary>
        public bool IsRecursiv
        {
            get { return Directory.IsRecursiv; }
            set
            {
                // The "Keep local path name" row is shown only for recursive folders; 35 matches
                // the height of the other rows.
                Directory.IsRecursiv = value;
                SubIncluded.Height = new GridLength(value ? 35 : 0);
            }
        }

        #endregion

        #region Constructor updaters

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="directoryList">
        ///     The directory list that holds this view
        /// </param>
        /// <param name="directory">
        ///     The directory handler this view edits
        /// </param>
        public DirectoryConfigView(DirectoryListView directoryList, DirectoryHandler directory)
        {
            InitializeComponent();
            // These three controls bind to properties of this view; everything else binds to the
            // DirectoryHandler set just below.
            this.SendAll.DataContext = this;
            this.FileList.DataContext = this;
            this.SubfolderBut.DataContext = this;

            this.Directory = directory;
            this.DataContext = directory;

            // The list must be set before Servers is read, since building the collection uses its
            // servers.
            this._directoryList = directoryList;
            // The XAML starts the content row at Auto, so this first call collapses the panel and
            // shows the up sign.
            Switch();
            // Re-assigning runs the setter, which sizes the subfolder row for the stored value.
            this.IsRecursiv = IsRecursiv;
            // The box has no focus here, so the PasswordChanged handler does not write this value
            // back.
            this.PasswordInit();

            GC.Collect();
        }

        /// <summary>
        ///     button_Click - Event for the buttons to show or Hide the Directory configs
        /// </summary>
        /// <param name="sender">The gui item that fire the event (a Button)</param>
        /// <param name="e">EventArgs of the event</param>
        public void button_Click(object sender, RoutedEventArgs e)
        {
            Switch();
        }

        /// <summary>
        ///     Change the source directory
        /// </summary>
        /// <param name="sender">Button that Send the event</param>
        /// <param name="e">EventArgs of the event</param>
        public void dir_Click(object sender, RoutedEventArgs e)
        {
            //Show a GUI to select the desired directory
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Directory.Source = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        ///     Switch is the method that expand and condense the workspace
        /// </summary>
        public void Switch()
        {
            if (ExpandedContent.Height.IsAuto)
            {
                ExpandedContent.Height = (GridLength) GridConv.ConvertFromString("0");
                Button.Content = SignUp;
            }
            else
            {
                ExpandedContent.Height = (GridLength) GridConv.ConvertFromString("Auto");
                Button.Content = SignDown;
                // Re-notify on expand so the list re-reads the collection.
                this.FirePropertyChanged("Servers");
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private void FirePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        private void PasswordInput_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;
            // Only typed input is copied; the assignment in PasswordInit happens without focus and
            // is ignored.
            if (passwordBox.IsKeyboardFocusWithin)
            {
                Directory.Credentials.SecurePassword = passwordBox.SecurePassword;
            }
        }

        private void PasswordInit()
        {
            PasswordInput.Password = Directory.Credentials.SecurePassword.ToUnsecureString();
        }

        private void Remove(object sender, RoutedEventArgs e)
        {
            _directoryList.RemoveDirectory(this);
        }

        /// <summary>
        /// This view holds no subscription to release.
        /// </summary>
        public void Close()
        {
        }
    }
}
