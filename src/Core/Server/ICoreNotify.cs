namespace Lanralin.Core.Server
{
    /// <summary>
    /// The core server's notifications to a provider.
    /// </summary>
    public interface ICoreNotify
    {
        void OnUserLogin(string user, string software, string version);
        void OnUserLogoff(string user, string token);
        void OnNotification(string msg);
        /// <summary>
        /// Called once a day, for the day's refresh.
        /// </summary>
        void OnDaily();
    }
}
