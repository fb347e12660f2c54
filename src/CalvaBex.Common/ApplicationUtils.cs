/*
 * Returns the executing assembly's version as text, such as 1.0.240.0. If reading it throws, the
 * error is logged and an empty string is returned.
 */
using System;
using System.Reflection;

namespace CalvaBex.Common
{
    public static class ApplicationUtils
    {
        public static string GetProductVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in GetProductVersion: " + ex.Message);
            }
            return string.Empty;
        }
    }
}
