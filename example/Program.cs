// Plays the host's part for the driver and no more: loads it with its definition, hands it the
// settings, commands and operations read from standard input, and prints what the host would show.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.RAD.Common.Attributes.Programming;
using ExtensionDevice_SOLVADOR_BondAwning;
using Newtonsoft.Json.Linq;

static class Program
{
    static void Main()
    {
        // The executable's folder holds the definition JSON, and it is also passed to UiDefinition
        // as the UI folder.
        string folder=AppContext.BaseDirectory;
        var definition=JObject.Parse(File.ReadAllText(Path.Combine(folder,"ExtensionDevice_SOLVADOR_BondAwning.json")));
        var driver=new BondAwningDriver{DriverData=definition};
        driver.Initialize();
        // Each public event marked ProgrammableEvent gets a printing handler. The handler is an
        // Action, so an event of any other delegate type would make AddEventHandler throw.
        foreach(var item in typeof(BondAwningDriver).GetEvents())
        {
            var programmable=item.GetCustomAttribute<ProgrammableEventAttribute>();
            if(programmable!=null)
                item.AddEventHandler(driver,new Action(()=>Console.WriteLine("event: "+programmable.Name)));
        }
        driver.UiDefinitionChanged+=()=>Console.WriteLine(driver.UiDefinition(folder));
        string line;
        while((line=Console.ReadLine())!=null)
        {
            // Splitting into at most two parts keeps everything after the first space as one
            // argument: "command Stop" gives word "command" and rest "Stop". Blank lines are
            // skipped before the echo.
            string[] parts=line.Trim().Split(new[]{' '},2);
            string word=parts[0],rest=parts.Length>1?parts[1].Trim():"";
            if(word.Length==0)continue;
            Console.WriteLine("> "+line);
            if(word=="connect")driver.Connect();
            else if(word=="disconnect")driver.Disconnect();
            else if(word=="dispose")driver.Dispose();
            else if(word=="command")Console.WriteLine("result code: "+driver.Command(rest,null).Code);
            else if(word=="operation")
            {
                // The first public method whose ProgrammableOperation name equals rest exactly is
                // chosen. It is invoked with no arguments, so an operation that takes parameters
                // throws here.
                var operation=typeof(BondAwningDriver).GetMethods().FirstOrDefault(method=>
                {
                    var programmable=method.GetCustomAttribute<ProgrammableOperationAttribute>();
                    return programmable!=null&&programmable.Name==rest;
                });
                if(operation==null)Console.WriteLine("no operation "+rest);
                else operation.Invoke(driver,null);
            }
            else if(word=="ui")Console.WriteLine(driver.UiDefinition(folder));
            else if(word=="wait")Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest,CultureInfo.InvariantCulture)));
            else
            {
                // Any other word is looked up as a user attribute id in the definition. A Boolean
                // value goes through bool.Parse, so anything other than true or false, in any
                // case, throws and ends the loop.
                var attribute=definition["UserAttributes"].FirstOrDefault(a=>(string)a["Id"]==word);
                if(attribute==null)Console.WriteLine("no attribute "+word+" in the driver definition; skipped");
                else if((string)attribute["Type"]=="Boolean")driver.DeviceProtocol.SetUserAttribute(word,bool.Parse(rest));
                else driver.DeviceProtocol.SetUserAttribute(word,rest);
            }
        }
    }
}
