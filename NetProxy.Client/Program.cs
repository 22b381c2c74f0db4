/*
 * Sets the saved UI language before any form is created, then applies theming and runs the main
 * window.
 */
using NTDLS.Localization;
using NTDLS.WinFormsHelpers;

namespace NetProxy.Client
{
    internal class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Localizer.Default.SetLanguage(UISettings.Load().Language);

            Theming.InitializeApplication();
            Application.Run(new Forms.FormMain());
        }
    }
}
