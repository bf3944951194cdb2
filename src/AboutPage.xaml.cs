/*
 * Code-behind for the about view; it only builds its XAML layout.
 */
using System.Windows.Controls;
namespace OceanMonitor2;
public partial class AboutPage : UserControl
{
    public AboutPage()
    {
        InitializeComponent();
    }
}
