using System.ServiceProcess;

namespace torreRio
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new torreRio()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
