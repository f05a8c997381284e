// Stand-in for the ObvaRo SDK's settings store: values live in the current user's registry under
// Software\ObvaRo\<key>, stored as text.
namespace ObvaRo.Config
{
    using Microsoft.Win32;

    public class Configuration
    {
        public static Configuration Provider { get; } = new Configuration();

        /// <summary>
        /// A missing value is created with its default. The last argument has no behaviour here.
        /// </summary>
        public ConfigValue GetOrCreateValue(string key, string name, string defaultValue, bool option)
        {
            var value = new ConfigValue(@"Software\ObvaRo\" + key, name);
            if (value.StringValue == null)
            {
                value.Value = defaultValue;
            }
            return value;
        }
    }

    /// <summary>
    /// One stored value; every read and write goes straight to the registry.
    /// </summary>
    public class ConfigValue
    {
        private readonly string keyPath;
        private readonly string name;

        internal ConfigValue(string keyPath, string name)
        {
            this.keyPath = keyPath;
            this.name = name;
        }

        public object Value
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
                {
                    return key?.GetValue(name)?.ToString();
                }
            }
            set
            {
                using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    key.SetValue(name, System.Convert.ToString(value));
                }
            }
        }

        public string StringValue => (string)Value;

        public bool BooleanValue => bool.TryParse(StringValue, out var result) && result;
    }
}
