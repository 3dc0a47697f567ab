using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Com.Evdanor.Evdanor_transfer.Core.Upload;

namespace Com.Evdanor.Evdanor_transfer.Interface.ViewModel
{
    /// <summary>
    /// One server in a directory's server choice.
    /// </summary>
    public class SelectedServerModels
    {
        public Guid Id { get; }

        public bool IsSelected { get; set; }

        public SelectedServerModels(Guid id, bool isSelected)
        {
            Id = id;
            IsSelected = isSelected;
        }

        /// <summary>
        /// Adds one entry per server to target, selected when its Guid is in selectedIds. A null
        /// selectedIds (the directory sends to every server) selects none.
        /// </summary>
        public static void Build(ref ObservableCollection<SelectedServerModels> target, List<Server> servers, List<Guid> selectedIds)
        {
            foreach (var server in servers)
                target.Add(new SelectedServerModels(server.Guid, selectedIds != null && selectedIds.Contains(server.Guid)));
        }
    }
}
