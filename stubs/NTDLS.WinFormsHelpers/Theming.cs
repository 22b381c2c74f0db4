// Stand-in for the maker's NTDLS.WinFormsHelpers library (not served by any registry): the look the forms share.
namespace NTDLS.WinFormsHelpers
{
    public static class Theming
    {
        public static void InitializeApplication()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        /// <summary>The 9-point font the forms are laid out for.</summary>
        public static void InitializeForm(Form form)
        {
            form.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 9f);
        }

        /// <summary>Disposes a context menu built for one use once it has closed.</summary>
        public static void AssertOnCloseMenu(object? sender, ToolStripDropDownClosedEventArgs e)
        {
            if (sender is ToolStripDropDown menu && menu.IsHandleCreated)
            {
                menu.BeginInvoke(new Action(menu.Dispose));
            }
        }
    }
}
