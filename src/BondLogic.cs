/*
 * Movement is allowed only when not stopping, after a check, valid, and either active or an
 * unexpired trial.
 */
using System;
using Crestron.RAD.Common.BasicDriver;
using Newtonsoft.Json.Linq;

namespace ExtensionDevice_SOLVADOR_BondAwning
{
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
}
