// Stand-in for Microsoft's WebView2 runtime setup (MicrosoftEdgeWebView2Setup.exe), which can't be had
// here. On "/silent /install" it records the runtime as installed where BrinoNix's Wv2 looks for
// it, the value pv under HKCU\SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-...}, and exits 0.
using System;
using Microsoft.Win32;

namespace WebView2Setup
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (Array.IndexOf(args, "/install") < 0) return 1;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
            {
                k.SetValue("pv", "1.0.0.0", RegistryValueKind.String);
            }
            return 0;
        }
    }
}
