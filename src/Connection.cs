/*
 * Obtains the instrument access container from the API factory; CheckApi starts online access and
 * spins up to the timeout until the service reports connected, else prints the timeout and ends
 * the whole process with exit code 1.
 */
using System;
using System.Threading;
using Thermo.Interfaces.ExplorisAccess_V1;

namespace Moonshot_1_3_RenneLorging
{
    static class Connection
    {
        internal static IExplorisInstrumentAccessContainer Get()
        {
            return Thermo.TNG.Factory.Factory<IExplorisInstrumentAccessContainer>.Create();
        }

        internal static void CheckApi(IExplorisInstrumentAccessContainer container, IExplorisInstrumentAccess instrument, TimeSpan timeout)
        {
            container.StartOnlineAccess();
            if (!SpinWait.SpinUntil(() => container.ServiceConnected, timeout))
            {
                Console.WriteLine("No connection to the instrument service within {0} seconds", timeout.TotalSeconds);
                Environment.Exit(1);
            }
        }
    }
}
