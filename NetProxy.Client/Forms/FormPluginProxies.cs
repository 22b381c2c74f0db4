/*
 * Shows every proxy as a checked list, sorted by name ignoring case. Each proxy starts checked if
 * its PluginIds already contain the plugin's id. A "Check all" box and the list keep each other in
 * step, and the _updating flag stops each one's handler from reacting to changes made by the
 * other. After the dialog closes, the caller reads SelectedProxyIds.
 */
using NetProxy.Library.Payloads;
using NetProxy.Library.Payloads.Routing;
using NTDLS.Localization;
using NTDLS.WinFormsHelpers;

namespace NetProxy.Client.Forms
{
    /// <summary>
    /// Chooses the proxies that use a stream plugin.
    /// </summary>
    public partial class FormPluginProxies : Form
    {
        /// <summary>
        /// Set while code itself changes check states, so that the two handlers below ignore those
        /// changes.
        /// </summary>
        private bool _updating;

        /// <summary>
        /// Initializes a new instance of the <see cref="FormPluginProxies"/> class.
        /// </summary>
        /// <param name="pluginName">The plugin that the choice is being made for.</param>
        /// <param name="pluginId">The plugin's id.</param>
        /// <param name="proxies">The proxies to choose from.</param>
        public FormPluginProxies(string pluginName, Guid pluginId, IEnumerable<NpProxyGridItem> proxies)
        {
            InitializeComponent();
            FormLocalizer.Apply(this);
            Theming.InitializeForm(this);

            labelPrompt.Text = StaticLocalizer.Localize("Choose the proxies that use the plugin '{0}'.", pluginName);

            // Any check events raised while the list is being filled are ignored, and the box is
            // set once at the end.
            _updating = true;
            foreach (var proxy in proxies.OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                checkedListBoxProxies.Items.Add(new ProxyChoice(proxy), proxy.PluginIds.Contains(pluginId));
            }
            _updating = false;
            UpdateCheckAll();
        }

        /// <summary>
        /// Wraps a proxy as a list item. ToString supplies the row text, such as "Web (type,
        /// :8080)", and Id maps checked rows back to proxies.
        /// </summary>
        private sealed class ProxyChoice
        {
            private readonly NpProxyGridItem _proxy;

            public Guid Id { get; }

            public ProxyChoice(NpProxyGridItem proxy)
            {
                _proxy = proxy;
                Id = _proxy.Id;
            }

            public override string ToString()
            {
                return $"{_proxy.Name} ({_proxy.TrafficType}, :{_proxy.ListenPort})";
            }
        }

        /// <summary>
        /// Gets the ids of the proxies that were chosen.
        /// </summary>
        public List<Guid> SelectedProxyIds =>
            checkedListBoxProxies.CheckedItems.Cast<ProxyChoice>().Select(o => o.Id).ToList();

        private void UpdateCheckAll()
        {
            _updating = true;
            // An empty list leaves the box unchecked. Otherwise it is checked only when every item
            // is checked.
            checkBoxCheckAll.Checked = checkedListBoxProxies.Items.Count > 0
                && checkedListBoxProxies.CheckedItems.Count == checkedListBoxProxies.Items.Count;
            _updating = false;
        }

        private void CheckBoxCheckAll_CheckedChanged(object? sender, EventArgs e)
        {
            if (_updating)
            {
                return;
            }

            // Guards each SetItemChecked call so that it does not queue a recount.
            _updating = true;
            for (int i = 0; i < checkedListBoxProxies.Items.Count; i++)
            {
                checkedListBoxProxies.SetItemChecked(i, checkBoxCheckAll.Checked);
            }
            _updating = false;
        }

        private void CheckedListBoxProxies_ItemCheck(object? sender, ItemCheckEventArgs e)
        {
            if (!_updating)
            {
                // ItemCheck fires before the new state is applied, so CheckedItems still holds the
                // old count. BeginInvoke delays the recount until the change has taken effect.
                BeginInvoke(new Action(UpdateCheckAll));
            }
        }
    }
}
