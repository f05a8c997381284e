/*
 * Moves the current user's values from the Software\ObvaRo\Schedular registry key to
 * Software\ObvaRo\Scheduler, then deletes the old key tree.
 */
using Microsoft.Win32;

namespace ObvaRo.Scheduler.Options
{
    public class CheckRegKey
    {
        public static void DoCheck()
        {
            const string REG_KEY = "Software\\ObvaRo\\";
            RegistryKey regKey, probe;
            if ((regKey = Registry.CurrentUser.OpenSubKey(REG_KEY + "Schedular")) == null)
                return;
            // Values are copied only when the new key is absent, so any existing settings there
            // are kept; the old tree is deleted either way.
            if ((probe = Registry.CurrentUser.OpenSubKey(REG_KEY + "Scheduler")) == null)
            {
                var key = Registry.CurrentUser.CreateSubKey(REG_KEY + "Scheduler");
                foreach (var keyStr in regKey.GetValueNames())
                    key.SetValue(keyStr, regKey.GetValue(keyStr));
                key.Close();
            }
            probe?.Close();
            regKey.Close();
            Registry.CurrentUser.DeleteSubKeyTree(REG_KEY + "Schedular");
        }
    }
}
