using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Xunit;

namespace ExtensionDevice_SOLVADOR_BondAwning.Tests
{
    /// <summary>
    /// Joins the driver as the host does (Initialize, SetUserAttribute, Connect, the command entry)
    /// and reads the properties the host shows.
    /// </summary>
    public abstract class Host:IDisposable
    {
        public const string Token="0123456789abcdef",Device="1a2b3c4d";
        readonly List<BondAwningDriver> drivers=new List<BondAwningDriver>();

        protected BondAwningDriver Driver(params string[] settings)
        {
            var driver=new BondAwningDriver();
            driver.Initialize();
            for(int i=0;i<settings.Length;i+=2)
                driver.DeviceProtocol.SetUserAttribute(settings[i],settings[i+1]);
            drivers.Add(driver);
            return driver;
        }

        protected static T Read<T>(BondAwningDriver driver,string property)
        {
            var field=typeof(BondAwningDriver).GetField(property,BindingFlags.NonPublic|BindingFlags.Instance);
            return ((PropertyValue<T>)field.GetValue(driver)).Value;
        }

        protected static string Read(BondAwningDriver driver,string property){return Read<string>(driver,property);}

        protected static void Until(Func<bool> condition,double seconds=8)
        {
            var clock=Stopwatch.StartNew();
            while(!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds<seconds,"timed out");
                Thread.Sleep(50);
            }
        }

        public virtual void Dispose(){foreach(var driver in drivers)driver.Dispose();}
    }

    /// <summary>Each class that derives from this serves the bridge stand-in on its own loopback address.</summary>
    public abstract class BridgeHost:Host
    {
        readonly string address;
        protected readonly ConcurrentQueue<string> Sent=new ConcurrentQueue<string>();
        BondBridge bridge;

        protected BridgeHost(string address){this.address=address;Bridge("MS","Extend,Retract,Hold");}

        protected void Bridge(string type,string actions)
        {
            if(bridge!=null)bridge.Dispose();
            bridge=new BondBridge(address,Token,Device,type,actions.Split(','),Sent.Enqueue);
        }

        protected BondAwningDriver Connected(params string[] settings)
        {
            var driver=Driver("BridgeIp",address,"LocalToken",Token,"DeviceId",Device,"LicenseKey","KEY-1");
            for(int i=0;i<settings.Length;i+=2)
                driver.DeviceProtocol.SetUserAttribute(settings[i],settings[i+1]);
            driver.Connect();
            return driver;
        }

        /// <summary>
        /// Tests of movement begin behind the licence check: once the refused check has finished,
        /// the test sets the driver's own licence fields, then waits for the next poll.
        /// </summary>
        protected static void Licensed(BondAwningDriver driver)
        {
            Until(()=>Read(driver,"licence")=="Licence key invalid");
            foreach(var field in new[]{Tuple.Create("_licenseChecked",(object)true),Tuple.Create("_licenseValid",(object)true),Tuple.Create("_licenseStatus",(object)"active")})
                typeof(BondAwningDriver).GetField(field.Item1,BindingFlags.NonPublic|BindingFlags.Instance).SetValue(driver,field.Item2);
            Until(()=>Read<bool>(driver,"canForward"));
        }

        public override void Dispose(){base.Dispose();bridge.Dispose();}
    }
}
