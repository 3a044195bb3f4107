using System;
using System.ComponentModel;

namespace Mitano.Controls
{
    public delegate void AppStoreEvent(object sender, EventArgs e);

    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class AppStoreOptions
    {
        /// <summary>
        /// Tells the AppStore to save all items on exit
        /// </summary>
        [DefaultValue(true)]
        public bool SaveOnExit { get; set; }

        [DefaultValue(true)]
        public bool StoreWindowState { get; set; }

        /// <summary>
        /// Saves and restores the splitter
        /// </summary>
        [DefaultValue(true)]
        public bool StoreSplitters { get; set; }

        public AppStoreOptions()
        {
            // All options default to true, matching the DefaultValue attributes.
            this.SaveOnExit = this.StoreWindowState = this.StoreSplitters = true;
        }
    }
}
