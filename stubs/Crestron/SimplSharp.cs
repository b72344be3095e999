// Stand-in for the processor's SIMPL# library (Crestron.SimplSharp): timers, logging, the
// Ethernet helper and the RSA signature check, each handed on to .NET.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace Crestron.SimplSharp
{
    public sealed class CTimer:IDisposable
    {
        readonly Timer timer;

        public CTimer(Action<object> callback,object userSpecific,long dueTime,long repeatPeriod)
        {timer=new Timer(state=>callback(state),userSpecific,dueTime,repeatPeriod);}

        public void Stop(){timer.Change(Timeout.Infinite,Timeout.Infinite);}
        public void Dispose(){timer.Dispose();}
    }

    public static class ErrorLog
    {
        /// <summary>
        /// Writes to standard output instead of the processor's error log.
        /// </summary>
        public static void Notice(string text){Console.WriteLine(text);}
    }

    public static class CrestronConsole
    {
        public static void PrintLine(string text){Console.WriteLine(text);}
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET{GET_MAC_ADDRESS}

        /// <summary>This machine's first non-loopback adapter's MAC; empty where there is none.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter,short adapter)
        {
            // The adapter argument is ignored, and the first adapter with a six-byte address is
            // taken.
            var card=NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(
                n=>n.NetworkInterfaceType!=NetworkInterfaceType.Loopback&&n.GetPhysicalAddress().GetAddressBytes().Length==6);
            return card==null?string.Empty:
                string.Join(":",card.GetPhysicalAddress().GetAddressBytes().Select(b=>b.ToString("x2")));
        }
    }
}

namespace Crestron.SimplSharp.Cryptography
{
    public struct RSAParameters
    {
        public byte[] Modulus;
        public byte[] Exponent;
    }

    public sealed class RSACryptoServiceProvider:IDisposable
    {
        readonly System.Security.Cryptography.RSA rsa=System.Security.Cryptography.RSA.Create();

        public void ImportParameters(RSAParameters parameters)
        {
            rsa.ImportParameters(new System.Security.Cryptography.RSAParameters{
                Modulus=parameters.Modulus,Exponent=parameters.Exponent});
        }

        public bool VerifyData(byte[] data,string hashAlgorithm,byte[] signature)
        {
            return rsa.VerifyData(data,signature,new System.Security.Cryptography.HashAlgorithmName(hashAlgorithm),
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }

        public void Dispose(){rsa.Dispose();}
    }
}
