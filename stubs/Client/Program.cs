// Stand-in for the CAD plugin, which is not rebuilt here: starts the worker as its parent and sends
// one request for each line of standard input, "Operation [payload JSON]".
using System;
using System.Diagnostics;
using System.IO;
using SELROVEL.GenPlan.GeoMapping.Worker.Contracts;

namespace SELROVEL.GenPlan.GeoMapping.Client
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine(
                    "Использование: GeoMappingClient.exe <путь к SELROVEL.GenPlan.GeoMapping.Worker.exe>");
                return 2;
            }
            using (Process self = Process.GetCurrentProcess())
            using (WorkerSession session = WorkerSession.Start(args[0], self))
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0)
                        continue;
                    int space = line.IndexOf(' ');
                    WorkerOperation operation;
                    if (!Enum.TryParse(space < 0 ? line : line.Substring(0, space), out operation))
                    {
                        Console.Error.WriteLine("Неизвестная операция: " + line);
                        continue;
                    }
                    // A bare Handshake names this process as the parent.
                    string payload = space >= 0
                        ? line.Substring(space + 1).Trim()
                        : operation == WorkerOperation.Handshake
                            ? session.CreateHandshakePayload()
                            : string.Empty;
                    try
                    {
                        WorkerResponse response = session.Send(session.CreateRequest(operation, payload));
                        Console.WriteLine(PipeMessageSerializer.SerializePayload(response));
                    }
                    catch (IOException exception)
                    {
                        Console.Error.WriteLine("Канал закрыт Worker: " + exception.Message);
                        break;
                    }
                }
                Console.WriteLine("Worker завершён с кодом " + session.Close() + ".");
            }
            return 0;
        }
    }
}
