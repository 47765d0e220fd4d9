using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System.Diagnostics;
using static BriraTia.DBG;

namespace BriraTia
{
    public class DBG
    {
        private const string DLL_FILE_NAME = "isccpp";

        public static void WriteLine(string msg, params object[] p)
        {
#if DEBUG
            var message = string.Format(msg, p);
            Debug.WriteLine(message);
#endif
        }
    }
}
