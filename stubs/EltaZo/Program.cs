// Stand-in for the EltaZo app (EltaZo.exe, a WebView2 window), which is another program and not
// part of this repository: an empty window titled "EltaZo", so the installer has an app to carry.
using System;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "EltaZo" });
    }
}
