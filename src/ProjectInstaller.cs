/*
 * Registers the service for installation: it runs as LocalSystem, starts automatically, and is
 * started as soon as installation finishes. RunInstaller(true) lets installer tools discover this
 * class.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration.Install;

namespace Telranor
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		#region Declarations

		private IContainer components;
		private ServiceProcessInstaller serviceProcessInstaller1;
		private ServiceInstaller serviceInstaller1;

		#endregion

		#region Disposal
		
		protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
		
		#endregion

		#region Constructors/Destructors

		private void InitializeComponent()
		{
			serviceProcessInstaller1 = new ServiceProcessInstaller();
			serviceInstaller1 = new ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            // 
            // serviceInstaller1
			// 

            serviceInstaller1.Description = "Converts Philips TSX files into image files.";
            serviceInstaller1.ServiceName = "Philips Ecg Converter Service";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            serviceInstaller1.AfterInstall += serviceInstaller1_AfterInstall;

			// 
			// ProjectInstaller
			// 
			Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1});
		}

		public ProjectInstaller()
		{
			// This call is required by the Windows.Forms Component Designer.
			InitializeComponent();
		}
		
		#endregion

		#region Events

		private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
		{
			// Looks the service up by the name set in InitializeComponent. Start sends the start
			// request without waiting for the service to reach the running state.
			using (ServiceController serviceController = new ServiceController(serviceInstaller1.ServiceName))
			{
				serviceController.Start();
			}
		}

		#endregion
	}
}
