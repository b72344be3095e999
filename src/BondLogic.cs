using System;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.I_O;
using Crestron.RAD.Common.Transport;
using Newtonsoft.Json.Linq;

namespace ExtensionDevice_SOLVADOR_BondAwning
{
	/// <summary>
	/// Movement needs a completed check with valid status; a trial counts only strictly before its
	/// expiry, and nothing is allowed while stopping.
	/// </summary>
	static class LicencePolicy
	{
		public static bool AllowsMovement(bool stopping,bool checkedLicence,bool valid,
			string status,DateTime? expiry,DateTime now)
		{
			return !stopping&&checkedLicence&&valid&&
				(status=="active"||
				(status=="trial"&&expiry.HasValue&&now<expiry.Value));
		}
	}

    sealed class BondTransport : ATransport
    {
        protected override IConnectionStateEvents CreateConnectionEvents()
        {return new ConnectionStateEvents();}
    }

    /// <summary>
    /// Only forwards driver setting changes to the callback; received data is ignored because the
    /// bridge is reached over HTTP instead.
    /// </summary>
    sealed class BondProtocol : ABaseDriverProtocol
    {
        readonly Action<string,string> changed;

        public BondProtocol(object transport,Guid id,Action<string,string> changed)
            :base(transport,id){this.changed=changed;}

        protected override void OnDriverPropertyValueChanged(string key,string value)
        {if(changed!=null)changed(key,value);}

        protected override void OnRxData(RawEventArgs e){}
    }
}
