/*
 * Adds a constructor and two empty handlers to the generated settings class, shaped for the
 * setting-changing and settings-saving events.
 */
namespace QuateLix.Properties {
    
    internal sealed partial class Settings {
        
        /// <summary>
        /// The static Default instance is built through this constructor.
        /// </summary>
        public Settings() {
        }
        
        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }
    }
}
