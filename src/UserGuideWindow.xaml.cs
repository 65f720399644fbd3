/*
 * Code-behind for a window that only loads its XAML content.
 */
using System.Windows;

namespace TSentinelVault;

public partial class UserGuideWindow : Window
{
    public UserGuideWindow()
    {
        InitializeComponent();
    }
}
