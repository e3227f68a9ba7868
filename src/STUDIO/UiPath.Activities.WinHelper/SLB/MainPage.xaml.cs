/*
 * Code-behind for MainPage that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace SLBroker
{
    public partial class MainPage : UserControl
    {
        public MainPage()
        {
            InitializeComponent();
        }
    }
}
