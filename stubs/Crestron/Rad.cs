// Stand-in for the Crestron Home platform's RAD SDK (Crestron.RAD.*): the attributes, interfaces,
// results and transport and protocol bases the driver uses. Written from the driver's calls only.
using System;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.Common.Attributes.Programming
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ProgrammableOperationAttribute:Attribute
    {
        public ProgrammableOperationAttribute(string name){Name=name;}
        public string Name{get;private set;}
    }

    [AttributeUsage(AttributeTargets.Event)]
    public sealed class ProgrammableEventAttribute:Attribute
    {
        public ProgrammableEventAttribute(string name){Name=name;}
        public string Name{get;private set;}
    }
}

namespace Crestron.RAD.Common.Enums
{
    public enum OperationResultCode{Success,Error}
    public enum DevicePropertyType{String,Boolean}
}

namespace Crestron.RAD.Common.Interfaces
{
    public interface IOperationResult{OperationResultCode Code{get;}}
    public interface ICloudConnected{void Initialize();}
    public interface ISerial{}
}

namespace Crestron.RAD.Common
{
    public class OperationResult:IOperationResult
    {
        public OperationResult(OperationResultCode code){Code=code;}
        public OperationResultCode Code{get;private set;}
    }
}

namespace Crestron.RAD.Common.Transports
{
    public interface ISerialTransport{}

    public abstract class ATransportDriver:ISerialTransport
    {
        public abstract void SendMethod(string message,object[] parameters);
        public abstract void Start();
        public abstract void Stop();
    }
}

namespace Crestron.RAD.Common.BasicDriver
{
    public class ValidatedRxData{}

    public abstract class ABaseDriverProtocol
    {
        /// <summary>
        /// Transport and id are ignored here, so nothing sent through this base reaches any
        /// transport.
        /// </summary>
        protected ABaseDriverProtocol(ISerialTransport transport,byte id){}
        protected object DriverData{get;private set;}
        public void Initialize(object driverData){DriverData=driverData;}
        public virtual void SetUserAttribute(string attributeId,string attributeValue){}
        public virtual void SetUserAttribute(string attributeId,bool attributeValue){}
        protected abstract void ConnectionChangedEvent(bool connection);
        protected abstract void ChooseDeconstructMethod(ValidatedRxData validatedData);
    }
}
