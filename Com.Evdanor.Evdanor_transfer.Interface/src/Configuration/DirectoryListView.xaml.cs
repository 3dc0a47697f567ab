/*
 * Shows one DirectoryConfigView per entry in the downloader's directory list, stacked in MyStack,
 * with the NewDirectory button always kept as the last child. The list is built once in the
 * constructor. After that, adding and removing rows changes the stack and the shared
 * TransferManager state directly instead of rebuilding. Every row receives this control as its
 * owner, so it can call RemoveDirectory. Close closes every row so each can release its own
 * resources.
 */
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Com.Evdanor.Evdanor_transfer.Core;
using Com.Evdanor.Evdanor_transfer.Core.Download;
using Com.Evdanor.Evdanor_transfer.Core.Upload;
using Com.Evdanor.Evdanor_transfer.Logging;

namespace Com.Evdanor.Evdanor_transfer.Interface.Configuration
{
    public partial class DirectoryListView : UserControl, IClosable, INotifyPropertyChanged
    {
        private readonly TransferManager _transferManager;
        /// <summary>
        /// Reads the uploader's live server list. Assignments are ignored.
        /// </summary>
        public List<Server> Servers
        {
            get => _transferManager.FileUploader.ServerList;
            set {}
        }

        /// <summary>
        /// Only DirectoryConfigView children are closed. Other children, such as the NewDirectory
        /// button, fail the `as` cast and are just cleared.
        /// </summary>
        private void ClearList()
        {
            foreach (var child in MyStack.Children)
            {
                var view = child as DirectoryConfigView;
                view?.Close();
            }
            MyStack.Children.Clear();
        }

        private void AddDirectory(DirectoryConfigView view)
        {
            MyStack.Children.Add(view);
        }

        /// <summary>
        /// Removes the row's directory from the downloader's list first, then closes the row and
        /// takes it out of the stack, so the view never outlives its directory entry.
        /// </summary>
        public void RemoveDirectory(object origin)
        {
            var view = origin as DirectoryConfigView;
            _transferManager.FileDownloader.DirList.Remove(view.Directory);
            view.Close();
            MyStack.Children.Remove(view);
        }
        
        public void Close()
        {
            ClearList();
        }

        /// <summary>
        /// The stack is cleared before rebuilding, and the NewDirectory button is appended after
        /// the rows so it sits at the end.
        /// </summary>
        private void BuildConfigList()
        {
            ClearList();
            foreach (var directory in _transferManager.FileDownloader.DirList)
                AddDirectory(new DirectoryConfigView(this, directory));
            MyStack.Children.Add(NewDirectory);
        }

        /// <summary>
        /// The button is removed and re-added so it moves below the newly appended row.
        /// </summary>
        private void NewDirectory_Click(object sender, RoutedEventArgs e)
        {
            AddDirectory(new DirectoryConfigView(this, _transferManager.FileDownloader.CreateDirectoryHandler("path")));
            MyStack.Children.Remove(NewDirectory);
            MyStack.Children.Add(NewDirectory);
        }

        public DirectoryListView(TransferManager transferManager)
        {
            // InitializeComponent must run first because MyStack and NewDirectory come from the
            // XAML. _transferManager must be set before BuildConfigList reads it.
            InitializeComponent();
            DataContext = this;
            _transferManager = transferManager;
            BuildConfigList();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void FirePropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
