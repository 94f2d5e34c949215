using Microsoft.Win32;

namespace SPZCommons
{
    /// <summary>
    /// Settings of the SPZ programs, kept in the registry under HKLM\SOFTWARE\SPZ\app (app 2 is MainServer)
    /// </summary>
    public static class Settings
    {
        public static void SetValue(string key, string value, int app)
        {
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SPZ\" + app))
                rk.SetValue(key, value);
        }

        public static string GetValue(string key, int app)
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SPZ\" + app))
                return rk == null ? "" : (rk.GetValue(key) ?? "").ToString();
        }

        public static string GetServerPort(int app)
        {
            return GetValue("port", app);
        }
    }
}
