using BellaVia.Common;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace RalnotoService
{
    public class RalnotoService : ServiceBase
    {
        private RalnotoServiceController serviceCore;
        private Task initTask;
        private System.ComponentModel.IContainer components;

        public RalnotoService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Setup runs on a worker task so OnStart returns quickly to the service control
            // manager. A setup that fails is logged and stops the service.
            initTask = new Task(() =>
            {
                serviceCore = new RalnotoServiceController();
                serviceCore.ApplyNetworkConfig();
            });
            initTask.ContinueWith(t =>
            {
                Logger.Log(LogLevel.FATAL, this, "OnStart", "Unable to start Ralnoto. Error: " + t.Exception.ToString());
                Logger.FlushLog();
                Stop();
            }, TaskContinuationOptions.OnlyOnFaulted);
            initTask.Start();
        }

        protected override void OnStop()
        {
            // Waits for setup to finish, since stopping during setup would use a null or
            // half-built controller, or restore adapters that setup then points here again. A
            // setup that failed before the controller was built leaves nothing to terminate.
            while (!initTask.IsCompleted)
            {
                System.Threading.Thread.Sleep(250);
            }
            if (serviceCore != null)
                serviceCore.Terminate();
        }

        protected override void OnShutdown()
        {
            OnStop();
            base.OnShutdown();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "Ralnoto";
        }
    }
}
