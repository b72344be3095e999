/*
 * Adapts the driver framework's protocol base so that user attribute changes reach the callback
 * supplied by the owner. Connection changes and received data are ignored.
 */
using System;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;

namespace ExtensionDevice_SOLVADOR_BondAwning
{
    public class BondProtocol:ABaseDriverProtocol
    {
        private readonly Action<string,string> _receiveSetting;

        public BondProtocol(ISerialTransport transport,byte id,Action<string,string> receiveSetting)
            : base(transport,id)
        {
            _receiveSetting=receiveSetting;
        }

        public override void SetUserAttribute(string attributeId,string attributeValue)
        {
            // Every attribute id is passed through unfiltered; the callback decides which ones
            // matter.
            _receiveSetting(attributeId,attributeValue);
        }

        public override void SetUserAttribute(string attributeId,bool attributeValue)
        {
            // Booleans are forwarded as their .NET text form, "True" or "False".
            _receiveSetting(attributeId,attributeValue.ToString());
        }

        protected override void ConnectionChangedEvent(bool connection)
        {
        }

        protected override void ChooseDeconstructMethod(ValidatedRxData validatedData)
        {
        }
    }
}
