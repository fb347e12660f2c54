/*
 * Builds per-product data paths under the machine-wide application data folder. For example,
 * GetDataPath("Logs") gives that folder followed by CalvaBex\Logs.
 */
using System;
using System.IO;

namespace CalvaBex.Common
{
    public static class RpcAppDef
    {
        public static bool IsUAC_Mode = false;

        public static string GetProductName()
        {
            return "CalvaBex";
        }

        public static string GetDataPath(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GetProductName(), name);
        }
    }
}
