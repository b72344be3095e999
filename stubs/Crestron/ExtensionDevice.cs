// Stand-in for the Crestron Home platform's extension-device base and the processor hosting it:
// properties, settings store and UI definition. Commit stands in for the host showing the
// properties: it prints each one changed since the last Commit.
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.Common.Interfaces.ExtensionDevice
{
    public sealed class PropertyDefinition
    {
        /// <summary>
        /// The name and type are dropped, and only the id is kept.
        /// </summary>
        public PropertyDefinition(string id,string name,DevicePropertyType type){Id=id;}
        public string Id{get;private set;}
    }

    public sealed class PropertyValue<T>
    {
        public T Value{get;set;}
    }
}

namespace Crestron.RAD.DeviceTypes.ExtensionDevice
{
    using Crestron.RAD.Common.Interfaces.ExtensionDevice;

    public abstract class AExtensionDevice
    {
        readonly List<KeyValuePair<string,Func<object>>> properties=new List<KeyValuePair<string,Func<object>>>();
        readonly Dictionary<string,string> shown=new Dictionary<string,string>();
        readonly Dictionary<string,object> settings=new Dictionary<string,object>();
        bool? shownConnected;

        public byte Id{get;set;}
        public object DriverData{get;set;}
        public ATransportDriver ConnectionTransport{get;protected set;}
        public ABaseDriverProtocol DeviceProtocol{get;protected set;}
        public bool Connected{get;protected set;}
        public event Action UiDefinitionChanged;

        protected PropertyValue<T> CreateProperty<T>(PropertyDefinition definition)
        {
            var property=new PropertyValue<T>();
            properties.Add(new KeyValuePair<string,Func<object>>(definition.Id,()=>property.Value));
            return property;
        }

        protected void Commit()
        {
            foreach(var property in properties)
            {
                string value=Convert.ToString(property.Value());
                string before;
                if(shown.TryGetValue(property.Key,out before)&&before==value)continue;
                shown[property.Key]=value;
                Console.WriteLine(property.Key+": "+value);
            }
            if(shownConnected!=Connected)
            {
                shownConnected=Connected;
                Console.WriteLine("Connected: "+Connected);
            }
        }

        protected void RaiseUiDefinitionChangedEvent()
        {
            var handler=UiDefinitionChanged;
            if(handler!=null)handler();
        }

        protected virtual string GetUiDefinition(string uiFolderPath)
        {return File.ReadAllText(Path.Combine(uiFolderPath,"UiDefinition.xml"));}

        protected abstract IOperationResult DoCommand(string command,string[] parameters);
        protected abstract IOperationResult SetDriverPropertyValue<T>(string key,T value);
        protected abstract IOperationResult SetDriverPropertyValue<T>(string id,string key,T value);

        public virtual void Connect(){}
        public virtual void Disconnect(){}
        public virtual void Dispose(){}

        /// <summary>
        /// Settings live in memory only and are gone when the process ends, whereas the platform
        /// keeps them across restarts.
        /// </summary>
        protected void SaveSetting(string key,object value){lock(settings)settings[key]=value;}
        protected object GetSetting(string key)
        {
            object value;
            lock(settings)return settings.TryGetValue(key,out value)?value:null;
        }

        /// <summary>The host's command entry.</summary>
        public IOperationResult Command(string command,string[] parameters){return DoCommand(command,parameters);}

        /// <summary>The host reading the UI definition.</summary>
        public string UiDefinition(string uiFolderPath){return GetUiDefinition(uiFolderPath);}
    }
}
