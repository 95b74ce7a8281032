using System.ServiceProcess;

namespace dorvaRen
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        static void Main()
        {
            // Runs the single Windows service until the service control manager stops it.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]{ new Service() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
