/*
 * Drives one shade through a bridge's local HTTP API, and lets it move only under a checked
 * licence. DoCommand and the programmable operations validate a command, keep it as the single
 * pending command, start the travel estimate and call Queue. Queue also runs from a 5 s poll timer
 * after Connect. It copies the settings under the gate lock and hands them to Work on the thread
 * pool, which reads the device, sends the mapped action, then publishes properties and travel
 * results and queues again if a command is waiting. A 250 ms timer refreshes the tile from the
 * estimate, and each Queue first runs the licence check. The generation counter discards results
 * from work started before a settings change, Disconnect or Dispose.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Newtonsoft.Json.Linq;
using System.Globalization;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Https;

namespace ExtensionDevice_SOLVADOR_BondAwning
{
    public sealed class BondAwningDriver : AExtensionDevice, ICloudConnected, ISerial
    {
	#region Programming

	/// <summary>
	/// Travel revision captured at the last accepted-command event; CheckEndpointEvent raises an
	/// endpoint event only while this still equals travel.Revision.
	/// </summary>
	int acceptedEventRevision=-1;
	/// <summary>
	/// Set when a movement other than Stop was accepted with a nonzero travel time, so a later tile
	/// refresh reports reaching Open or Closed once.
	/// </summary>
	bool endpointEventPending;

	[ProgrammableOperation("Shades Open")]
	public void OpenCovering()
	{
		DoCommand("Extend",null);
	}

	[ProgrammableOperation("Shades Close")]
	public void CloseCovering()
	{
		DoCommand("Retract",null);
	}

	[ProgrammableOperation("Shades Stop")]
	public void StopCovering()
	{
		DoCommand("Stop",null);
	}

	[ProgrammableOperation("Shades Toggle")]
	public void ToggleCovering()
	{
		// DoCommand resolves "programmingToggle" into Extend or Retract from the current estimate,
		// and unlike "toggle" it is not refused when the tile is not clickable.
		DoCommand("programmingToggle",null);
	}

	[ProgrammableEvent("Shades Opening")]
	public event Action Opening;

	[ProgrammableEvent("Shades Closing")]
	public event Action Closing;

	[ProgrammableEvent("Shades Stopped")]
	public event Action Stopped;

	[ProgrammableEvent("Shades Opened")]
	public event Action EstimatedOpen;

	[ProgrammableEvent("Shades Closed")]
	public event Action EstimatedClosed;

	/// <summary>
	/// Every caller here holds the gate lock, so a subscriber exception is logged and swallowed
	/// rather than allowed to unwind through driver state updates.
	/// </summary>
	void Notify(Action handler)
	{
		if(handler!=null)
		{
			try
			{
				handler();
			}
			catch(Exception)
			{
				ErrorLog.Notice("solvaDor Bond: programming event subscriber failed");
			}
		}
	}

	void AcceptedEvent(int revision,string command)
	{
		// Drops the event when the travel model's revision has changed since the command was
		// queued; otherwise Stop raises Stopped, Extend raises Opening and any other command
		// raises Closing.
		if(revision!=travel.Revision)
			return;
		acceptedEventRevision=revision;
		endpointEventPending=command!="Stop"&&travelSeconds>0;
		Notify(command=="Stop"?Stopped:command=="Extend"?Opening:Closing);
	}

	void CheckEndpointEvent()
	{
		// Fires at most once per accepted movement: clearing the pending flag once the estimate
		// reaches Open or Closed keeps later refreshes silent.
		if(!endpointEventPending||acceptedEventRevision!=travel.Revision)
			return;
		string s=travel.Status(clock.ElapsedMilliseconds);
		if(s!="Open"&&s!="Closed")
			return;
		endpointEventPending=false;
		Notify(s=="Open"?EstimatedOpen:EstimatedClosed);
	}
	#endregion

	#region Home UI

	protected override string GetUiDefinition(string uiFolderPath)
	{
		lock(gate)
		{
			// Rewrites attributes in the base UI text; if the exact attribute string is absent,
			// Replace changes nothing.
			string xml=base.GetUiDefinition(uiFolderPath);
			if(showOnHomePage)
				xml=xml.Replace("showinhomepage=\"#false\"","showinhomepage=\"#true\"");
			return tileClickable?xml:xml.Replace(" action=\"command:toggle\"","");
		}
	}

	void RefreshTile()
	{
		// Runs every 250 ms from statusTimer and commits only when the tile text actually changes.
		lock(gate)
		{
			if(!running||disposed)
				return;
			CheckEndpointEvent();
			// Without licensed movement, the tile shows the licence message instead of the travel
			// estimate.
			string s=LicenceAllowsMovement()?travel.Status(clock.ElapsedMilliseconds):licence.Value;
			if(tile.Value!=s)
			{
				tile.Value=s;
				Commit();
			}
		}
	}

	PropertyValue<string> Text(string name)
	{
		return CreateProperty<string>(new PropertyDefinition(name,name,DevicePropertyType.String));
	}

	PropertyValue<bool> Flag(string name)
	{
		return CreateProperty<bool>(new PropertyDefinition(name,name,DevicePropertyType.Boolean));
	}

	void Presentation()
	{
		tileIcon.Value=BondActions.Icon(covering);
		forwardLabel.Value=BondActions.Label(covering,"Extend");
		reverseLabel.Value=BondActions.Label(covering,"Retract");
		forwardIcon.Value=BondActions.ButtonIcon(covering,"Extend");
		reverseIcon.Value=BondActions.ButtonIcon(covering,"Retract");
		// All three capability flags stay false until a successful Work poll sets them, so
		// DoCommand refuses commands before the first poll.
		canForward.Value=canReverse.Value=canStop.Value=false;
	}
	#endregion

	#region Bond
	/// <summary>
	/// Single lock for all mutable state shared by the UI thread, both timers, thread-pool workers
	/// and licence callbacks.
	/// </summary>
	readonly object gate=new object();
    readonly PropertyValue<string> connection;
    readonly PropertyValue<string> result;
    readonly PropertyValue<string> licence;
    readonly PropertyValue<string> tile;
    readonly PropertyValue<string> tileIcon;
    readonly PropertyValue<string> forwardLabel;
    readonly PropertyValue<string> reverseLabel;
    readonly PropertyValue<string> forwardIcon;
    readonly PropertyValue<string> reverseIcon;
    readonly PropertyValue<bool> canForward;
    readonly PropertyValue<bool> canReverse;
    readonly PropertyValue<bool> canStop;
    /// <summary>
    /// timer runs Queue to poll the bridge and statusTimer runs RefreshTile; both are created once
    /// in Connect and disposed in Dispose.
    /// </summary>
    CTimer timer,statusTimer;
    string ip="",token="",device="";
    /// <summary>
    /// At most one queued command; a newer one overwrites it, except that a queued Stop cannot be
    /// replaced by a movement, and licence failures clear it unless it is Stop.
    /// </summary>
    string pending;
    /// <summary>
    /// busy is true while a Work call is outstanding, so Queue never starts a second concurrent
    /// bridge request.
    /// </summary>
    bool running,busy,disposed;
    /// <summary>
    /// Incremented on bridge setting changes, Disconnect and Dispose; Work compares its captured
    /// copy to discard stale results.
    /// </summary>
    int generation;
    readonly BondTravel travel=new BondTravel();
    readonly Stopwatch clock=Stopwatch.StartNew();
    int travelSeconds;
    bool tileClickable=true;
    /// <summary>
    /// Normalized covering type, or null when the setting is not recognized, which blocks polling
    /// and commands.
    /// </summary>
    string covering="Awning";
    bool showOnHomePage;

    public BondAwningDriver()
    {
        licence=Text("licence");licence.Value="Checking licence";
        tile=Text("tile");tile.Value="Stopped";
        connection=Text("connection");
        result=Text("result");
        tileIcon=Text("tileIcon");
        forwardLabel=Text("forwardLabel");
        reverseLabel=Text("reverseLabel");
        forwardIcon=Text("forwardIcon");
        reverseIcon=Text("reverseIcon");
        canForward=Flag("canForward");
        canReverse=Flag("canReverse");
        canStop=Flag("canStop");
        Presentation();
        connection.Value="Enter bridge settings";result.Value="No command sent";
    }

    public void Initialize()
    {
        ConnectionTransport=new BondTransport();
        DeviceProtocol=new BondProtocol(ConnectionTransport,Id,Setting);
        DeviceProtocol.Initialize(DriverData);
    }

    void Setting(string id,string value)
    {
        lock(gate)
        {
            // Values are trimmed and null becomes empty; an unchanged value returns early, so
            // repeated delivery does nothing.
            string next=(value??"").Trim();
			if(id=="LicenseKey")
			{
				if(_licenseKey==next)
					return;
				// A new key revokes movement and requests a check on the next Queue.
				_licenseKey=next;_licenseCheckPending=true;_licenseChecked=false;_licenseValid=false;
				_retryLicenseUtc=DateTime.MinValue;
				// A queued Stop survives a licence change so the shade can still be halted.
				if(pending!="Stop")pending=null;
				ReportLicenceStatus();
				return;
			}
			if(id=="ShowOnHomePage")
			{
				bool enabled;
				// Unparsable text leaves the current value; a change asks for the UI definition
				// again so GetUiDefinition can rewrite it.
				if(bool.TryParse(next,out enabled)&&showOnHomePage!=enabled)
				{
					showOnHomePage=enabled;
					RaiseUiDefinitionChangedEvent();
				}
				return;
			}
			if(id=="TileClickable")
			{
				bool enabled;
				if(bool.TryParse(next,out enabled)&&tileClickable!=enabled)
				{
					tileClickable=enabled;
					RaiseUiDefinitionChangedEvent();
				}
				return;
			}
			if(id=="TravelSeconds")
			{
				int seconds;
				// Example: "45" gives 45, while "-1", "900" or "abc" give 0.
				if(!int.TryParse(next,out seconds)||seconds<0||seconds>600)
					seconds=0;
				travelSeconds=seconds;
				return;
			}
            // Example: " Blinds " becomes "Blind"; an unrecognized type becomes null and the
            // connection text asks for a covering type.
            if(id=="CoveringType"){next=BondActions.Normalize(next);if(covering==next)return;covering=next;}
            else if(id=="BridgeIp"){if(ip==next)return;ip=next;}
            else if(id=="LocalToken"){if(token==next)return;token=next;}
            else if(id=="DeviceId"){if(device==next)return;device=next;}
            else return;

            // Shared reset for covering and bridge identity changes: a new generation makes
            // in-flight Work discard its result, and the queued command and estimate are dropped.
            generation++;pending=null;travel.Reset();
            tile.Value="Stopped";
            Connected=false;Presentation();
            connection.Value=covering==null?"Covering type: enter Awning, Curtain or Blind":"Checking settings";
            Commit();
        }
    }

    public override void Connect()
    {
        lock(gate)
        {
            // Timers are created only once, so a reconnect after Disconnect reuses them; the first
            // poll comes after 500 ms.
            if(disposed)
                return;
            running=true;_stopping=false;
			_licenseCheckPending=true;
            if(statusTimer==null)
                statusTimer=new CTimer(delegate{RefreshTile();},null,250,250);
            if(timer==null)
                timer=new CTimer(delegate{Queue();},null,500,5000);
        }
    }

    bool Valid()
    {
        IPAddress address;
        // Requires an IPv4 literal (no hostnames or IPv6), a 16-hex-digit token and an 8 to 16
        // hex-digit device id; \A and \z make the whole string match, so a trailing newline fails.
        return IPAddress.TryParse(ip,out address)&&
            address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork&&
            Regex.IsMatch(token,"\\A[0-9a-fA-F]{16}\\z")&&
            Regex.IsMatch(device,"\\A[0-9a-fA-F]{8,16}\\z");
    }

    void Queue()
    {
		// Runs outside the lock because CheckLicense takes the lock itself.
		CheckLicense();
		string host,secret,id,command,kind;int epoch,revision;
		lock(gate)
		{
			if(!running||disposed||busy)return;
			// Invalid settings skip the poll but leave any pending command in place.
			if(!Valid()||covering==null)
			{
				Connected=false;connection.Value="Check covering type, IP, token and device ID";Commit();return;
			}
			// The snapshot lets the worker use consistent values even if settings change
			// meanwhile; a command queued while busy is picked up later by QueuePending.
			busy=true;host=ip;secret=token;id=device;command=pending;kind=covering;pending=null;
			epoch=generation;revision=travel.Revision;
			ThreadPool.QueueUserWorkItem(delegate{Work(host,secret,id,command,epoch,kind,revision);});
		}
    }

    static JObject Request(string host,string secret,string path,string method)
    {
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create("http://"+host+"/v2/devices/"+path);
        // The 2.5 s timeouts bound how long a worker keeps busy set; with redirects off, a 3xx
        // response reaches the status check below and throws.
        request.Proxy=null;request.AllowAutoRedirect=false;request.Timeout=2500;request.ReadWriteTimeout=2500;
        request.Method=method;request.Headers["BOND-Token"]=secret;
        if(method=="PUT")
        {
            byte[] body=Encoding.UTF8.GetBytes("{}");request.ContentType="application/json";
            request.ContentLength=body.Length;
            using (System.IO.Stream stream=request.GetRequestStream())stream.Write(body,0,body.Length);
        }
        using (HttpWebResponse response=(HttpWebResponse)request.GetResponse())
        {
            if((int)response.StatusCode<200||(int)response.StatusCode>=300)throw new System.IO.IOException();
            using (System.IO.StreamReader reader=new System.IO.StreamReader(response.GetResponseStream()))
            {
                string json=reader.ReadToEnd();
                // An empty body yields an empty JObject, so a PUT with no reply content still
                // succeeds.
                return string.IsNullOrWhiteSpace(json)?new JObject():JObject.Parse(json);
            }
        }
    }

    void Work(string host,string secret,string id,string command,int epoch,string kind,int revision)
    {
        bool reachable=false,accepted=false,attempted=false;
        bool extend=false,retract=false,hold=false;string message=null;
        try
        {
            JObject status=Request(host,secret,id,"GET");
            JArray actions=status["actions"] as JArray;
            if(actions==null)throw new System.IO.IOException();
            // The device must list actions and report type "MS"; anything else counts as
            // unreachable.
            if((string)status["type"]!="MS")throw new System.IO.IOException();
            foreach(JToken token in actions)
            {
                string action=(string)token;
                // Example: for a Curtain, extend is set when the bridge lists "Close" and retract
                // when it lists "Open", because Map swaps them.
                if(action==BondActions.Map(kind,"Extend"))extend=true;
                if(action==BondActions.Map(kind,"Retract"))retract=true;
                if(action=="Hold")hold=true;
            }
            reachable=true;
            if(command!=null)
            {
                string mapped=BondActions.Map(kind,command);bool found=false;
                foreach(JToken token in actions)if((string)token==mapped)found=true;
                if(!found)message="Bond does not expose "+mapped+" for "+command;
                else
                {
					lock(gate)
					{
						// Returning here skips the PUT; the generation check in finally then
						// publishes nothing.
						if(!running||disposed||epoch!=generation)return;
						// A licence that lapsed after queueing is reported, and finally marks the
						// command failed; this check never blocks Stop.
						if(command!="Stop"&&!LicenceAllowsMovement())
						{
							message="Licence required";
							return;
						}
					}
					// Set before the PUT so a timeout after sending reads as possibly sent rather
					// than not sent.
					attempted=true;
					Request(host,secret,id+"/actions/"+mapped,"PUT");
					// Accepted only means a 2xx reply; no position feedback is read.
					accepted=true;
					message=BondActions.Label(kind,command)+" accepted by Bond; movement unconfirmed";
				}
			}
		}
		catch(Exception)
		{
			// Any failure, including a failed PUT after a good GET, marks the bridge unreachable
			// for this poll.
			reachable=false;
			message=attempted?"No confirmation from Bond; command may have been sent":
				command==null?null:"Command not sent: bridge check failed";
		}
		finally
		{
			lock(gate)
			{
				busy=false;
				// A stale worker changes nothing here except clearing busy.
				if(running&&!disposed&&epoch==generation)
				{
					Connected=reachable;
					// Movement flags also require licensed movement; DoCommand rejects any command
					// whose flag is false.
					canForward.Value=reachable&&extend&&LicenceAllowsMovement();
					canReverse.Value=reachable&&retract&&LicenceAllowsMovement();
					canStop.Value=reachable&&hold;
						connection.Value=reachable?"Bond reachable - position unverified":"Bond unavailable or settings rejected";
					if(message!=null)result.Value=message;
					if(command!=null)
					{
						if(accepted)
						{
							travel.Accepted(revision,command,clock.ElapsedMilliseconds,travelSeconds);
							AcceptedEvent(revision,command);
						}
						// Failed only resets the estimate when no newer command has begun since
						// this one was queued.
						if(!accepted)travel.Failed(revision);
						tile.Value=LicenceAllowsMovement()?travel.Status(clock.ElapsedMilliseconds):licence.Value;
					}

					Commit();
				}
			}
			// A command that arrived while this worker was busy starts straight away instead of
			// waiting for the next 5 s poll.
			QueuePending();
        }
    }

	void QueuePending()
	{
		lock(gate)
		{
			if(pending==null)
				return;
		}
		Queue();
	}

	protected override IOperationResult DoCommand(string command,string[] parameters)
    {
        lock (gate)
        {
            if(command=="toggle"||command=="programmingToggle")
            {
                if(command=="toggle"&&!tileClickable)return new OperationResult(OperationResultCode.Error);
                // Example: an estimate of Open or Opening gives Retract; anything else gives
                // Extend.
                command=travel.Next(clock.ElapsedMilliseconds);
            }
			if(!running||disposed||!Valid()||covering==null||(command!="Extend"&&command!="Retract"&&command!="Stop"))
				return new OperationResult(OperationResultCode.Error);
			if(command!="Stop"&&!LicenceAllowsMovement())
				return new OperationResult(OperationResultCode.Error);
			// Commands are refused unless the last successful poll reported the matching action.
			if(command=="Extend"&&!canForward.Value||command=="Retract"&&!canReverse.Value||
				command=="Stop"&&!canStop.Value)
				return new OperationResult(OperationResultCode.Error);

            // A queued Stop takes priority: a movement arriving before it is sent is refused,
            // while Stop may replace a queued movement.
            if(pending=="Stop"&&command!="Stop")return new OperationResult(OperationResultCode.Error);
            pending=command;
            // Begin bumps travel.Revision, so a worker already in flight for an earlier command
            // has its result and event ignored.
            travel.Begin(command);
            tile.Value=travel.Status(clock.ElapsedMilliseconds);
            result.Value=BondActions.Label(covering,command)+" queued";
            Commit();
            }
        // Success means queued, not delivered; delivery results appear later in the result
        // property.
        Queue();
        return new OperationResult(OperationResultCode.Success);
    }

    public override void Disconnect()
    {
        lock(gate)
        {
            running=false;
            _stopping=true;
            // The timers keep firing, but with running false Queue and RefreshTile return early,
            // and _stopping stops licence checks.
            generation++;pending=null;travel.Reset();
            Connected=false;
        }
        base.Disconnect();
    }

    public override void Dispose()
    {
        lock(gate)
        {
            // The disposed flag makes any later Connect, Queue or RefreshTile return early.
            disposed=true;running=false;
            _stopping=true;
            generation++;pending=null;
            if(timer!=null){timer.Stop();timer.Dispose();timer=null;}
            if(statusTimer!=null){statusTimer.Stop();statusTimer.Dispose();statusTimer=null;}
        }
        base.Dispose();
    }

    /// <summary>
    /// Driver properties are display-only, so writes to them are refused.
    /// </summary>
    protected override IOperationResult SetDriverPropertyValue<T>(string key,T value)
    {return new OperationResult(OperationResultCode.Error);}
    protected override IOperationResult SetDriverPropertyValue<T>(string id,string key,T value)
    {return new OperationResult(OperationResultCode.Error);}
	#endregion
	#region Licensing
		/// <summary>
		/// One shared HTTPS client with peer and host verification and no redirects, used for every
		/// licence request.
		/// </summary>
		readonly HttpsClient _licenseClient=new HttpsClient{TimeoutEnabled=true,Timeout=15,
			PeerVerification=true,HostVerification=true,AllowAutoRedirect=false};
		string _licenseKey=string.Empty;
		/// <summary>
		/// Starts true so no licence check runs before Connect.
		/// </summary>
		bool _stopping=true;
		string ReadProcessorMacAddress()
		{
			return CrestronEthernetHelper.GetEthernetParameter(
				CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS,0);
		}
		/// <summary>
		/// _licenseCheckPending requests a check on the next Queue, and _licenseCheckInProgress
		/// prevents overlapping checks.
		/// </summary>
		bool _licenseCheckInProgress;bool _licenseCheckPending=true;
		bool _licenseChecked;bool _licenseValid;
		string _licenseStatus="Checking";
		/// <summary>
		/// After an "unavailable" result, CheckLicense requests a retry once this time passes; it
		/// is set 60 s ahead by each finished check.
		/// </summary>
		DateTime _retryLicenseUtc=DateTime.MinValue;
		/// <summary>
		/// Remembers the last state logged, so each state change is written to the error log once.
		/// </summary>
		string _lastLicenceReport;
		DateTime? _trialExpiresUtc;

		bool LicenceAllowsMovement()
		{
			return LicencePolicy.AllowsMovement(_stopping,_licenseChecked,_licenseValid,
				_licenseStatus,_trialExpiresUtc,DateTime.UtcNow);
		}

		void ReportLicenceStatus()
		{
			// Example: checked, valid and "trial" gives "Trial active", and any unlisted status
			// such as "unavailable" gives "Licence check unavailable".
			string state=!_licenseChecked?"Checking licence":
				_licenseValid?_licenseStatus=="active"?"Licensed":"Trial active":
				_licenseStatus=="key_required"?"Licence key required":
				_licenseStatus=="expired"?"Trial expired":
				_licenseStatus=="invalid"?"Licence key invalid":"Licence check unavailable";
			licence.Value=state;
			// Without licensed movement the estimate and movement flags are cleared; the Stop flag
			// is left as it is.
			if(!LicenceAllowsMovement())
			{
				travel.Reset();canForward.Value=canReverse.Value=false;
				tile.Value=state;
			}
			Commit();
			if(_lastLicenceReport!=state)
			{
				_lastLicenceReport=state;
				ErrorLog.Notice("solvaDor Bond: "+state);
			}
		}

		string LoadVerifiedOfflineLicence(string processorMac,string licenseKey)
		{
			try
			{
				object saved=GetSetting("PurchasedOfflineLicenceV1");
				string licence=saved==null?null:saved.ToString();
				// Any error reading the setting yields null, so the online check is used.
				return OfflineLicence.IsValid(licence,processorMac,licenseKey)?licence:null;
			}
			catch(Exception)
			{
				return null;
			}
		}

		void CheckLicense()
		{
			string licenseKey;
			lock(gate)
			{
				// Expires a trial locally once its time has passed, without waiting for the
				// server.
				if(!_stopping&&_licenseValid&&_licenseStatus=="trial"&&
					_trialExpiresUtc.HasValue&&DateTime.UtcNow>=_trialExpiresUtc.Value)
				{
					_licenseValid=false;
					_licenseStatus="expired";
					_licenseChecked=true;
					_trialExpiresUtc=null;
					if(pending!="Stop")pending=null;
					ReportLicenceStatus();
				}
				if(!_stopping&&!_licenseValid&&_licenseChecked&&_licenseStatus=="unavailable"&&
					DateTime.UtcNow>=_retryLicenseUtc)
				{
					_licenseCheckPending=true;
				}
				// Example: a check already running or a stopped driver means nothing is sent.
				if(_stopping||!_licenseCheckPending||_licenseCheckInProgress)
					return;
				licenseKey=_licenseKey??string.Empty;
				_licenseCheckPending=false;_licenseCheckInProgress=true;
				// _licenseChecked is false for the whole check, so movement stays disabled until
				// FinishLicenseCheck runs.
				_licenseChecked=false;_licenseStatus="Checking";
			}
			try
			{
				string processorMac=ReadProcessorMacAddress();
				// Without a MAC no licence can be bound, so the result is unavailable and retried
				// after 60 s.
				if(string.IsNullOrWhiteSpace(processorMac))
				{
					FinishLicenseCheck(licenseKey,false,"unavailable");
					return;
				}
				string offlineLicence=LoadVerifiedOfflineLicence(processorMac,licenseKey);
				if(offlineLicence!=null)
				{
					ErrorLog.Notice("solvaDor Bond: saved purchased licence verified for offline use.");
					FinishLicenseCheck(licenseKey,true,"active");
					return;
				}
				var request=new HttpsClientRequest();
				request.Url.Parse("https://licensing.example/shop/license.php");
				request.RequestType=RequestType.Post;
				request.Header.SetHeaderValue("Content-Type","application/json");
				request.ContentSource=ContentSource.ContentString;
				request.ContentString=(new JObject{
					["product"]="bond",["mac"]=processorMac,["key"]=licenseKey
				}).ToString(Newtonsoft.Json.Formatting.None);
				// DispatchAsync returns at once and the callback runs later; any result other than
				// PENDING means no request started.
				if(_licenseClient.DispatchAsync(request,delegate(HttpsClientResponse response,HTTPS_CALLBACK_ERROR error)
				{
					bool valid=false;string status="unavailable";DateTime? expiry=null;
					string signedLicence=null;
					try
					{
						// A 403 body is parsed too so its status is reported, but only a 200 can
						// be valid; transport errors and other codes stay "unavailable".
						if(error==HTTPS_CALLBACK_ERROR.COMPLETED&&response!=null&&
							(response.Code==200||response.Code==403))
						{
							var result=JObject.Parse(response.ContentString);
							// A missing status counts as "invalid".
							status=(string)result["status"]??"invalid";
							if(status=="trial")
							{
								DateTime parsedExpiry;
								// A trial must carry an expires_at that parses and is read as UTC,
								// otherwise the catch makes the result unavailable.
								if(!DateTime.TryParse((string)result["expires_at"],
									CultureInfo.InvariantCulture,
									DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,
									out parsedExpiry))
									throw new Exception("Missing or invalid trial expiry.");
								expiry=parsedExpiry;
								if(parsedExpiry<=DateTime.UtcNow)status="expired";
							}
							valid=response.Code==200&&((bool?)result["ok"]??false)&&
								(status=="active"||(status=="trial"&&expiry.HasValue&&
								expiry.Value>DateTime.UtcNow));
							// An active licence must include an offline_license object that passes
							// OfflineLicence.IsValid, or it is downgraded to unavailable and
							// retried later.
							if(valid&&status=="active")
							{
								var offlineObject=result["offline_license"] as JObject;
								signedLicence=offlineObject==null?null:
									offlineObject.ToString(Newtonsoft.Json.Formatting.None);
								if(!OfflineLicence.IsValid(signedLicence,processorMac,licenseKey))
								{
									valid=false;status="unavailable";signedLicence=null;
									CrestronConsole.PrintLine("solvaDor: purchased licence signature verification failed.");
								}
							}
						}
					}
					catch(Exception)
					{
						valid=false;status="unavailable";
					}
					FinishLicenseCheck(licenseKey,valid,status,expiry,signedLicence);
				})!=HttpsClient.DISPATCHASYNC_ERROR.PENDING)
				{
					FinishLicenseCheck(licenseKey,false,"unavailable");
				}
			}
			catch(Exception)
			{
				FinishLicenseCheck(licenseKey,false,"unavailable");
			}
		}

		void FinishLicenseCheck(string checkedKey,bool valid,string status,
			DateTime? trialExpiresUtc=null,string signedLicence=null)
		{
			lock(gate)
			{
				_licenseCheckInProgress=false;
				// Discards the result if the driver is stopping, another check was requested
				// meanwhile, or the key changed since the check began.
				if(_stopping||_licenseCheckPending||checkedKey!=_licenseKey)return;
				if(valid&&status=="active"&&signedLicence!=null)
				{
					try
					{
						// Reading the setting back confirms the storage; a failed save is logged
						// but does not revoke the licence.
						SaveSetting("PurchasedOfflineLicenceV1",signedLicence);
						object readBack=GetSetting("PurchasedOfflineLicenceV1");
						if(readBack==null||readBack.ToString()!=signedLicence)
							throw new Exception("Licence storage read-back did not match.");
						ErrorLog.Notice("solvaDor Bond: purchased licence verified and saved for offline use.");
					}
					catch(Exception)
					{
						ErrorLog.Notice("solvaDor Bond: licence valid but could not be saved; offline restart is not yet assured.");
					}
				}
				_licenseValid=valid;_licenseStatus=status;_licenseChecked=true;
				_retryLicenseUtc=DateTime.UtcNow.AddSeconds(60);
				// An invalid licence drops a queued movement but keeps a queued Stop.
				if(!valid&&pending!="Stop")pending=null;
				_trialExpiresUtc=valid&&status=="trial"?trialExpiresUtc:null;
				ReportLicenceStatus();
			}
		}
		#endregion
	}
}
