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
        private System.ComponentModel.IContainer components;

        public RalnotoService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Setup runs on a worker task so OnStart returns quickly to the service control
            // manager.
            Task InitTask = new Task(() =>
            {
                serviceCore = new RalnotoServiceController();
                serviceCore.ApplyNetworkConfig();
            });
            InitTask.Start();
        }

        protected override void OnStop()
        {
            // Waits for setup to finish, since stopping during setup would use a null or
            // half-built controller.
            while (serviceCore==null || !serviceCore.IsInitialized())
            {
                System.Threading.Thread.Sleep(250);
            }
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
