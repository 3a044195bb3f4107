/*
 * Selects where the store file lives, normally and on removable drives, and declares the
 * recent-file event delegate.
 */
using System;
using System.Windows.Forms;

namespace Mitano.Controls
{
    public enum StoreLocations
    {
        /// <summary>
        /// These reuse special-folder values, while the others use numbers from 1000 up.
        /// </summary>
        ApplicationData = (int)Environment.SpecialFolder.ApplicationData,
        ApplicationFolder = 1000,
        MyDocuments = (int)Environment.SpecialFolder.MyDocuments,
        ApplicationRoot = 1002
    }

    public enum StoreLocationsRemovable
    {
        ApplicationFolder = 1000,
        ApplicationRoot = 1002,
        RemovableMyDocuments = 2002,
        /// <summary>
        /// Same is an alias, so it behaves exactly like RemovableMyDocuments.
        /// </summary>
        Same = RemovableMyDocuments
    }

    public delegate void RecentFileEventHandler(object sender, RecentFileEventArgs e);
}
