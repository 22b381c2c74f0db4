/*
 * Adds a text item to a context menu, stores the key in its Tag and returns the item.
 */
namespace NetProxy.Client.Classes
{
    internal static class UIUtility
    {
        public static ToolStripItem AddMenuItem(ContextMenuStrip menu, string key, string text)
        {
            var item = menu.Items.Add(text);
            item.Tag = key;
            return item;
        }
    }
}
