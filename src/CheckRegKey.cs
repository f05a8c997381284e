/*
 * Copies every value of the current user's Software\ObvaRo\Schedular key into
 * Software\ObvaRo\Scheduler and then deletes the old key tree; when the old key is missing nothing
 * happens.
 */
namespace ObvaRo.Scheduler
{
    using Microsoft.Win32;

    public class CheckRegKey
    {
        public static void DoCheck()
        {
            var oldKey = Registry.CurrentUser.OpenSubKey(@"Software\ObvaRo\Schedular");
            if (oldKey == null)
            {
                return;
            }
            var newKey = Registry.CurrentUser.OpenSubKey(@"Software\ObvaRo\Scheduler");
            if (newKey == null)
            {
                // Copying happens only when the new key is absent; otherwise the values already
                // under the new key are kept.
                newKey = Registry.CurrentUser.CreateSubKey(@"Software\ObvaRo\Scheduler");
                foreach (var s in oldKey.GetValueNames())
                {
                    newKey.SetValue(s, oldKey.GetValue(s));
                }
            }
            newKey.Close();
            oldKey.Close();
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ObvaRo\Schedular");
        }
    }
}
