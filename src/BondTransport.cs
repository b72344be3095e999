/*
 * Meets the framework's transport contract with sending, starting and stopping that all do
 * nothing.
 */
using Crestron.RAD.Common.Transports;

namespace ExtensionDevice_SOLVADOR_BondAwning
{
    public class BondTransport:ATransportDriver
    {
        public override void SendMethod(string message,object[] parameters)
        {
        }

        public override void Start()
        {
        }

        public override void Stop()
        {
        }
    }
}
