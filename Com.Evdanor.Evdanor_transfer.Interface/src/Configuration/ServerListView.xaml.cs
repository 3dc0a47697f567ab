/*
 * Shows one ServerConfigView per server in the uploader's list, with the NewServer button always
 * kept last in MyStack. Rows get Remove as their delete callback. Remove keeps the shared
 * TransferManager consistent by detaching the server from every directory before dropping it.
 * Close closes each row's view model subscription.
 */
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Core.Download;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Interface.Popup;

namespace Com.Evdanor.Evdanor_transfer.Interface.Configuration
{
    public partial class ServerListView : UserControl, IClosable, INotifyPropertyChanged
    {
        private readonly TransferManager _transferManager;

        public void Close()
        {
            ClearList();
        }

        /// <summary>
        /// Only ServerConfigView children are closed; the NewServer button fails the cast and is
        /// just cleared.
        /// </summary>
        private void ClearList()
        {
            foreach (var child in MyStack.Children)
            {
                var view = child as ServerConfigView;
                view?.Close();
            }
            MyStack.Children.Clear();
        }

        private void BuildServerList()
        {
            ClearList();
            foreach (var server in _transferManager.FileUploader.ServerList)
                MyStack.Children.Add(new ServerConfigView(Remove, server));
            MyStack.Children.Add(NewServer);
        }

        /// <summary>
        /// The button is removed and re-added so it stays below the new row.
        /// </summary>
        private void AddServerList(ServerConfigView view)
        {
            MyStack.Children.Add(view);
            MyStack.Children.Remove(NewServer);
            MyStack.Children.Add(NewServer);
        }

        /// <summary>
        /// Lists the directories whose ServerIdList is null. Per the popup text, these are the
        /// directories the new server will receive files from. If there are none, an explanation is
        /// shown instead.
        /// </summary>
        private void NewServer_Click(object sender, RoutedEventArgs e)
        {
            var server = _transferManager.FileUploader.NewServer();
            var directories = "";

            foreach (var directory in _transferManager.FileDownloader.DirList)
                if (directory.ServerIdList == null)
                    directories += "\t" + directory.Source + "\n";
            if (directories == "")
                directories = "Due to your current configuration choices, this server will receive files from no directories.\n";

            (new DirectoryListPopup(directories)).Show();

            ServerConfigView view = new ServerConfigView(Remove, server);
            AddServerList(view);
            // Switch flips the new row's expanded state so the user sees its editing fields.
            view.Switch();
        }
        
        public ServerListView(TransferManager transferManager)
        {
            // InitializeComponent must precede BuildServerList, which uses MyStack and NewServer
            // from the XAML.
            InitializeComponent();
            DataContext = this;
            _transferManager = transferManager;
            BuildServerList();
        }

        public void Remove(object origin)
        {
            // Every directory that names this server's Guid has it removed before the server
            // leaves the list, so no directory keeps pointing at a deleted server.
            var server = (origin as ServerConfigView)._viewModel.GetServer();
            foreach (var directory in _transferManager.FileDownloader.DirList)
            {
                if (directory.ServerIdList != null && directory.ServerIdList.Contains(server.Guid))
                    directory.ServerIdList.Remove(server.Guid);
            }
            _transferManager.FileUploader.ServerList.Remove(server);
            MyStack.Children.Remove(origin as ServerConfigView);
            (origin as ServerConfigView).Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void FirePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
