using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Com.Evdanor.Evdanor_transfer.Interface.Popup
{
    /// <summary>
    /// A small window showing a message. onClose, when given, runs once the window is closed.
    /// </summary>
    public class BasePopup : Window
    {
        public BasePopup(string title, string message, Func<Process> onClose)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new TextBlock { Text = message, Margin = new Thickness(10) };
            Closed += (sender, e) => onClose?.Invoke();
        }
    }
}
