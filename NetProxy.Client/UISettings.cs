/*
 * Holds the per-user language setting, stored in application data under the NetProxy name.
 */
using NTDLS.Persistence;

namespace NetProxy.Client
{
    internal class UISettings
    {
        public string Language { get; set; } = string.Empty;

        public static UISettings Load()
        {
            try
            {
                return LocalUserApplicationData.LoadFromDisk("NetProxy", new UISettings());
            }
            catch
            {
                // Any load failure falls back to defaults with an empty language, so a bad
                // settings file does not stop startup.
                return new UISettings();
            }
        }

        public void Save()
        {
            try
            {
                LocalUserApplicationData.SaveToDisk("NetProxy", this);
            }
            catch
            {
            }
        }
    }
}
