/*
 * Exposes client-side operations through IWCFService, forwarding most calls to the shared
 * Program.Client instance; DoWork plays the backup-failure sound itself and GetConnstring reads
 * AutoBackConfig.
 */
using System.Media;
using BELRETIA.AutoBack.Client.Properties;
using BELRETIA.Config.Library;
using BELRETIA.WinService.AutoBackUpService;

namespace BELRETIA.AutoBack.Client
{
    public class WCFService : IWCFService
    {
        public void DoWork()
        {
            // SoundPlayer.Play returns at once and plays on another thread.
            SoundPlayer player = new SoundPlayer();
            player.Stream = Resources.sound_backupfail;
            player.Play();

        }

        public void ShowBackUpTaskNotifyIcon(int category, bool result)
        {
            Program.Client.ShowBackUpTaskNotifyIcon(category, result);
        }

        public void RefereshBackUpRecords()
        {
            Program.Client.RefereshBackUpRecords();
        }

        public void ShowPlusTaskNotifyIcon(int category)
        {
            Program.Client.ShowPlusTaskNotifyIcon(category);
        }

        public bool CheckClientState()
        {
            // Checks nothing, so any reply at all means the call reached this process.
            return true;
        }

        public void PlayBackUpFailSound()
        {
            Program.Client.SetPlayBackUpFailSound();
        }

        public string GetConnstring()
        {
            return AutoBackConfig.Connstring;
        }
    }
}
