// Stand-in for the larger program's WELDETOUtilities assembly, which can't be had: only the
// member that TabletDbProxy loads. Its tablet database is a file, TabletDb.config, in the
// application's base folder, in the usual <configuration><appSettings> form.
using System;
using System.IO;
using BralaNor.RaldaNix.Utilities.Configuration;
using NorraTix;

namespace BralaNor.RaldaNix.Utilities.Client
{
    public class TabletData
    {
        /// <summary>
        /// This tablet's ID, the TabletID key of TabletDb.config, or null where the file or the
        /// key is missing.
        /// </summary>
        public static string GetTabletIDFromDatabaseIfPossible(ILogWriter pLog)
        {
            string strPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TabletDb.config");
            if (!File.Exists(strPath))
                return null;
            // Settings is read, not GetValue, since GetValue would ask the override store again.
            return new ConfigManagerDll(strPath).Settings["TabletID"];
        }
    }
}
