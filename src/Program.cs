/*
 * Opens the log first so that even errors in the startup settings are recorded, then reads the
 * settings, runs the host until the session ends, and returns 0 on a normal end or 1 after logging
 * any exception.
 */
using System;

namespace SELROVEL.GenPlan.GeoMapping.Worker
{
    internal static class Program
    {
        private static int Main()
        {
            using (WorkerLog log = WorkerLog.Create())
            {
                try
                {
                    WorkerStartupSettings settings = WorkerStartupSettings.FromEnvironment();
                    log.Write("Worker запущен. Protocol=" +
                              1 +
                              ", ParentPID=" + settings.ParentProcessId + ".");
                    using (var host = new GeoMappingWorkerHost(settings, log))
                        host.Run();
                    log.Write("Worker завершён штатно.");
                    return 0;
                }
                catch (Exception exception)
                {
                    log.Write("Необработанная ошибка Worker: " + exception);
                    return 1;
                }
            }
        }
    }
}
