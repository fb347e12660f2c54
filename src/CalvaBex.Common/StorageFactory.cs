/*
 * Shares one SettingsStorage, bound to Settings.json in the product data folder and created at
 * type load.
 */
namespace CalvaBex.Common
{
    public static class StorageFactory
    {
        private static readonly SettingsStorage defaultStorage = new SettingsStorage(RpcAppDef.GetDataPath("Settings.json"));

        public static SettingsStorage DefaultStorage
        {
            get { return defaultStorage; }
        }
    }
}
