using MjLib.DB;

namespace TorlaTra
{
    /// <summary>
    /// Static holders for one shared Database and one LogFile, both null until assigned.
    /// </summary>
    static class GVar
    {
        public static Database Db = null;
        public static LogFile logGlobal = null;
    }
}
