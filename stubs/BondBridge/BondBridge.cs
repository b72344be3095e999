// Stand-in for a Bond bridge's local HTTP API v2 with one device: GET /v2/devices/<id> and
// PUT /v2/devices/<id>/actions/<action>, both behind the BOND-Token header. Nothing else.
// Usage: BondBridge <loopback address> <token> <device id> <device type> <action,action,...>
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

public sealed class BondBridge:IDisposable
{
    readonly HttpListener listener=new HttpListener();
    readonly string token,device,type;
    readonly string[] actions;
    readonly Action<string> print;

    public BondBridge(string address,string token,string device,string type,string[] actions,Action<string> print)
    {
        this.token=token;this.device="/v2/devices/"+device;this.type=type;this.actions=actions;this.print=print;
        listener.Prefixes.Add("http://"+address+":80/");
        listener.Start();
        new Thread(Serve){IsBackground=true}.Start();
    }

    void Serve()
    {
        while(true)
        {
            HttpListenerContext context;
            try{context=listener.GetContext();}
            catch(Exception){return;}
            try{Answer(context);}
            catch(Exception){}
        }
    }

    void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request=context.Request;
        string path=request.Url.AbsolutePath,action=path.StartsWith(device+"/actions/")?path.Substring(device.Length+9):null;
        byte[] body=new byte[0];
        int code=404;
        if(request.Headers["BOND-Token"]!=token)code=401;
        else if(request.HttpMethod=="GET"&&path==device)
        {
            code=200;
            // The reply holds only type and actions; a real Bond bridge's device record carries
            // more fields.
            body=Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{type,actions}));
            context.Response.ContentType="application/json";
        }
        else if(request.HttpMethod=="PUT"&&Array.IndexOf(actions,action)>=0)
        {
            code=204;
            print("action: "+action);
        }
        context.Response.StatusCode=code;
        context.Response.OutputStream.Write(body,0,body.Length);
        context.Response.Close();
    }

    public void Dispose(){listener.Close();}

    static void Main(string[] args)
    {
        using(new BondBridge(args[0],args[1],args[2],args[3],args[4].Split(','),Console.WriteLine))
        {
            Console.WriteLine("Bond bridge stand-in on http://"+args[0]+"/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
