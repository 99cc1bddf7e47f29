/*
 * Supplies the parameterless constructor for the generated settings class.
 */
namespace LormeDor.Front.Plugins.ACS.HikLock.Properties
{
    internal sealed partial class Settings {
        
        public Settings() {
        }
    }
}
