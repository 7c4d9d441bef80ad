/*
 * A WPF binding that starts with the application's default settings object as its Source and
 * one-way mode, so settings can be shown in the UI without being written back.
 */
using System.Windows.Data;
using QuateLix.Properties;

namespace QuateLix
{
    public class SettingBindingExtension : Binding
    {
        public SettingBindingExtension()
            : base()
        {
            this.Initialize();
        }

        public SettingBindingExtension(string path)
            : base(path)
        {
            this.Initialize();
        }

        private void Initialize()
        {
            this.Source = Properties.Settings.Default;
            this.Mode = BindingMode.OneWay;
        }
    }
}
