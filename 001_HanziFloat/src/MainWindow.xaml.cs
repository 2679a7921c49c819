using System;
using System.Windows;

namespace HanziFloat
{
    public partial class MainWindow : Window
    {
        // Private interop calls used by this class.
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);
    }
}
