/*
 * Runs two timers for the service controller. One reapplies the network configuration every few
 * seconds, and the other runs maintenance every five minutes. Start and Stop check only the
 * maintenance timer's Enabled flag, but they switch both timers on or off together. The
 * network-watch interval can be changed between 3 and 20 seconds while the timers are running.
 */
using BellaVia.Common;
using System.Timers;

namespace RalnotoService
{
    public class Keeper
    {
        /// <summary>
        /// Timer intervals are in milliseconds, so 3000 is 3 seconds and 20000 is 20 seconds.
        /// </summary>
        private static int netWatchHighFrequency = 3000;
        private static int netWatchNormalFrequency = 20000;

        private RalnotoServiceController controller;

        private System.Timers.Timer keeperTimerNetWatch;
        private System.Timers.Timer keeperTimerMaintenance;

        public Keeper(RalnotoServiceController controller)
        {
            this.controller = controller;

            // Network watching begins at the fast 3-second interval until
            // SetNetWatchNormalFrequency is called.
            this.keeperTimerNetWatch = new System.Timers.Timer(netWatchHighFrequency);
            this.keeperTimerNetWatch.Elapsed += netWatchTimedEvent;

            // 300000 ms is 5 minutes between maintenance runs.
            this.keeperTimerMaintenance = new System.Timers.Timer(300000);
            this.keeperTimerMaintenance.Elapsed += maintenanceTimedEvent;
        }

        public void Start()
        {
            // Because of this guard, a repeated Start call does nothing and does not log again.
            if(!keeperTimerMaintenance.Enabled)
            {
                keeperTimerNetWatch.Start();
                keeperTimerMaintenance.Start();
                Logger.Log(LogLevel.DEBUG, this, "Start", "Keeper started.");
            }
        }

        public void Stop()
        {
            if (keeperTimerMaintenance.Enabled)
            {
                keeperTimerNetWatch.Stop();
                keeperTimerMaintenance.Stop();
                Logger.Log(LogLevel.DEBUG, this, "Stop", "Keeper stopped.");
            }
        }

        private void maintenanceTimedEvent(object source, ElapsedEventArgs e)
        {
            try
            {
                if(this.keeperTimerMaintenance.Interval > 0)
                {
                    // The interval is passed in whole seconds, so 300000 / 1000 gives 300.
                    controller.DoMaintenance((int)(keeperTimerMaintenance.Interval/1000));
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from maintenance are logged and dropped, so the timer keeps firing on
                // its next interval.
                Logger.Log(LogLevel.ERROR, this, "maintenanceTimedEvent", "Error while executing maintenance. Error: " + ex.ToString());
            }
        }

        private void netWatchTimedEvent(object source, ElapsedEventArgs e)
        {
            controller.ApplyNetworkConfig();
        }

        public void SetNetWatchNormalFrequency()
        {
            this.keeperTimerNetWatch.Interval = netWatchNormalFrequency;
        }

        public void SetNetWatchHighFrequency()
        {
            this.keeperTimerNetWatch.Interval = netWatchHighFrequency;
        }
    }
}
