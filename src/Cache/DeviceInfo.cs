/*
 * Plain holder for one device's connection address, port and login credentials.
 */
namespace LormeDor.Front.Plugins.ACS.HikLock.Cache
{
    public class DeviceInfo
    {
        public string Ip { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
