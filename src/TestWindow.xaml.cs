/*
 * Code-behind for a window that only loads its XAML layout and adds no behavior.
 */
using System.Windows;
using System.Windows.Interop;

namespace FrameTuning
{
    /// <summary>
    /// TestWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TestWindow : Window
    {
        public TestWindow()
        {
            InitializeComponent();
        }
    }
}
