/*
 * Sets up installation of the RunExe service: one installer runs it under the LocalService
 * account, the other sets its name and automatic start, and both are added to Installers for the
 * install tool to run.
 */
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using System.Configuration;

namespace SymeTec
{
   [RunInstaller(true)]
   public class ProjectInstaller : Installer
   {
      public ServiceProcessInstaller serviceProcessInstaller1;
      public ServiceInstaller serviceInstaller1;
      private System.ComponentModel.Container components = null;

      public ProjectInstaller()
      {
		 // This call is required by the Designer.
		 InitializeComponent();

	  }

      protected override void Dispose(bool disposing)
      {
		 if (disposing)
		 {
			if (components != null)
			{
			   components.Dispose();
			}
		 }
		 base.Dispose(disposing);
      }

      private void InitializeComponent()
      {
		 this.serviceProcessInstaller1 = new ServiceProcessInstaller();
		 this.serviceInstaller1 = new ServiceInstaller();

		 //
		 // serviceProcessInstaller1
		 //
		 this.serviceProcessInstaller1.Account = ServiceAccount.LocalService;
		 this.serviceProcessInstaller1.Password = null;
		 this.serviceProcessInstaller1.Username = null;

		 //
		 // serviceInstaller1
		 //
		 this.serviceInstaller1.ServiceName = "RunExe";
		 this.serviceInstaller1.StartType = ServiceStartMode.Automatic;

		 //
		 // ProjectInstaller
		 //
		 this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
      }
   }
}
