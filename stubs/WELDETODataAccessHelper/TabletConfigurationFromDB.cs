// Stand-in for the larger program's WELDETODataAccessHelper assembly, which can't be had: only
// the members that TabletDbProxy loads. Its tablet database is a file, TabletDb.config, in the
// application's base folder, in the usual <configuration><appSettings> form.
using System;
using System.Collections.Specialized;
using System.IO;
using BralaNor.RaldaNix.Utilities.Configuration;

namespace BralaNor.RaldaNix.DataAccess.Utilities
{
    public class TabletKey
    {
        internal readonly Guid _tabletID;

        private TabletKey(Guid pTabletID) { _tabletID = pTabletID; }

        public static TabletKey Create(Guid pTabletID) { return new TabletKey(pTabletID); }
    }

    public class TabletConfigurationFromDB
    {
        private readonly TabletKey _key;

        public TabletConfigurationFromDB(TabletKey pKey) { _key = pKey; }

        /// <summary>
        /// The file's value for pKey when the file's TabletID is this key's tablet, else null. The
        /// file is read on each call.
        /// </summary>
        public string GetValue(string pKey)
        {
            string strPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TabletDb.config");
            if (!File.Exists(strPath))
                return null;
            NameValueCollection settings = new ConfigManagerDll(strPath).Settings;
            string strTabletID = settings["TabletID"];
            if (strTabletID == null || new Guid(strTabletID) != _key._tabletID)
                return null;
            return settings[pKey];
        }
    }
}
