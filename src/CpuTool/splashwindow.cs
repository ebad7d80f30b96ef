/*
 * A splash window whose only logic is loading its XAML layout.
 */
using System.Windows;

namespace CpuTool
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }
    }
}
