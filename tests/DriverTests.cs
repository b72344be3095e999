using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.RAD.Common.Enums;
using Xunit;

namespace ExtensionDevice_SOLVADOR_BondAwning.Tests
{
    public class SettingsTests:Host
    {
        [Fact]
        public void CoveringTypeSetsLabelsIconOrAsksForAType()
        {
            // The lower-case plural "curtains" is expected to be taken as a curtain: Open and
            // Close labels and a left-right curtain icon.
            var driver=Driver("CoveringType","curtains");
            Assert.Equal("Open",Read(driver,"forwardLabel"));
            Assert.Equal("Close",Read(driver,"reverseLabel"));
            Assert.Equal("icShadesOpenLeftRightToCenter",Read(driver,"tileIcon"));
            // An unrecognised type such as "window" puts a prompt in the connection text instead
            // of picking a covering type.
            driver.DeviceProtocol.SetUserAttribute("CoveringType","window");
            Assert.Equal("Covering type: enter Awning, Curtain or Blind",Read(driver,"connection"));
        }

        [Fact]
        public void BadAddressOrTokenIsReportedAfterConnect()
        {
            var badAddress=Driver("BridgeIp","127.0.0.300","LocalToken",Token,"DeviceId",Device);
            var badToken=Driver("BridgeIp","127.0.0.20","LocalToken","0123","DeviceId",Device);
            badAddress.Connect();badToken.Connect();
            Until(()=>Read(badAddress,"connection")=="Check covering type, IP, token and device ID"&&
                Read(badToken,"connection")=="Check covering type, IP, token and device ID");
        }

        [Fact]
        public void HomeUiFollowsShowOnHomePageAndTileClickable()
        {
            var driver=Driver();
            int changed=0;
            driver.UiDefinitionChanged+=()=>changed++;
            // Each of the two attribute changes must raise UiDefinitionChanged exactly once,
            // counted 1 then 2. The definition read from BaseDirectory keeps the toggle action
            // only while TileClickable is true.
            driver.DeviceProtocol.SetUserAttribute("ShowOnHomePage",true);
            Assert.Equal(1,changed);
            Assert.Contains("showinhomepage=\"#true\"",driver.UiDefinition(AppContext.BaseDirectory));
            Assert.Contains(" action=\"command:toggle\"",driver.UiDefinition(AppContext.BaseDirectory));
            driver.DeviceProtocol.SetUserAttribute("TileClickable",false);
            Assert.Equal(2,changed);
            Assert.DoesNotContain(" action=\"command:toggle\"",driver.UiDefinition(AppContext.BaseDirectory));
        }
    }

    public class PollTests:BridgeHost
    {
        public PollTests():base("127.0.0.21"){}

        [Fact]
        public void FirstPollReportsTheBridgeReachable()
        {
            var driver=Connected();
            // Three seconds instead of the default eight, so the first poll has to land quickly.
            // Stop is already expected to be available before any licence result counts.
            Until(()=>driver.Connected,3);
            Assert.Equal("Bond reachable - position unverified",Read(driver,"connection"));
            Assert.True(Read<bool>(driver,"canStop"));
        }

        [Fact]
        public void WrongTokenOrDeviceTypeIsUnavailable()
        {
            Bridge("CT","Extend,Retract,Hold");
            var wrongType=Connected();
            var wrongToken=Connected("LocalToken","fedcba9876543210");
            Until(()=>Read(wrongType,"connection")=="Bond unavailable or settings rejected"&&
                Read(wrongToken,"connection")=="Bond unavailable or settings rejected");
            Assert.False(wrongType.Connected||wrongToken.Connected);
        }
    }

    public class StopTests:BridgeHost
    {
        public StopTests():base("127.0.0.22"){}

        [Fact]
        public void StopReachesTheBridgeAsHold()
        {
            var driver=Connected();
            int stopped=0;
            driver.Stopped+=()=>stopped++;
            Until(()=>Read<bool>(driver,"canStop"));
            Assert.Equal(OperationResultCode.Success,driver.Command("Stop",null).Code);
            Until(()=>Read(driver,"result")=="Stop accepted by Bond; movement unconfirmed");
            driver.StopCovering();
            Until(()=>stopped==2);
            Assert.Equal(new[]{"action: Hold","action: Hold"},Sent);
        }

        [Fact]
        public void ActionTheDeviceLacksIsReported()
        {
            var driver=Connected();
            Until(()=>Read<bool>(driver,"canStop"));
            Bridge("MS","Extend,Retract");
            driver.Command("Stop",null);
            Until(()=>Read(driver,"result")=="Bond does not expose Hold for Stop");
            Assert.Empty(Sent);
        }
    }

    public class LicenceGateTests:BridgeHost
    {
        public LicenceGateTests():base("127.0.0.23"){}

        [Fact]
        public void RefusedLicenceBlocksMovementButNotStop()
        {
            var driver=Connected();
            var blank=Connected("LicenseKey","");
            Until(()=>Read(driver,"tile")=="Licence key invalid"&&Read(blank,"licence")=="Licence key required"&&
                Read<bool>(driver,"canStop"));
            Assert.Equal(OperationResultCode.Error,driver.Command("Extend",null).Code);
            Assert.Equal(OperationResultCode.Error,driver.Command("Retract",null).Code);
            Assert.Equal(OperationResultCode.Success,driver.Command("Stop",null).Code);
            Until(()=>Read(driver,"result")=="Stop accepted by Bond; movement unconfirmed");
            Assert.Equal(new[]{"action: Hold"},Sent);
        }
    }

    public class MovementTests:BridgeHost
    {
        public MovementTests():base("127.0.0.24"){}

        [Fact]
        public void ExtendOpensThenTheTileTogglesBack()
        {
            // With one second of travel, the tile reads Opening right after Extend and Open well
            // inside Until's eight seconds, and Opening and EstimatedOpen each fire once.
            var driver=Connected("TravelSeconds","1");
            int opening=0,opened=0;
            driver.Opening+=()=>opening++;
            driver.EstimatedOpen+=()=>opened++;
            Licensed(driver);
            Assert.Equal(OperationResultCode.Success,driver.Command("Extend",null).Code);
            Assert.Equal("Opening",Read(driver,"tile"));
            Until(()=>Read(driver,"tile")=="Open");
            Assert.Equal(1,opening);
            Assert.Equal(1,opened);
            // From Open, toggle sends Retract. Once TileClickable is false, the toggle command
            // returns Error, but the ToggleCovering operation still moves the covering, here with
            // Extend after Closed.
            Assert.Equal(OperationResultCode.Success,driver.Command("toggle",null).Code);
            Until(()=>Read(driver,"tile")=="Closed");
            driver.DeviceProtocol.SetUserAttribute("TileClickable",false);
            Assert.Equal(OperationResultCode.Error,driver.Command("toggle",null).Code);
            driver.ToggleCovering();
            Until(()=>Sent.Count==3);
            Assert.Equal(new[]{"action: Extend","action: Retract","action: Extend"},Sent);
        }
    }

    public class CurtainTests:BridgeHost
    {
        public CurtainTests():base("127.0.0.25"){Bridge("MS","Open,Close,Hold");}

        [Fact]
        public void CurtainSendsItsMappedActions()
        {
            var driver=Connected("CoveringType","Curtain");
            Licensed(driver);
            driver.Command("Extend",null);
            // Waiting for each action before sending the next keeps the order in Sent fixed.
            Until(()=>Sent.Count==1);
            driver.Command("Retract",null);
            Until(()=>Sent.Count==2);
            Assert.Equal(new[]{"action: Open","action: Close"},Sent);
        }
    }

    public class DisconnectTests:BridgeHost
    {
        public DisconnectTests():base("127.0.0.26"){}

        [Fact]
        public void NothingChangesAfterDisconnectAndDisposeStopsTheTimers()
        {
            var driver=Connected();
            Until(()=>Read<bool>(driver,"canStop"));
            driver.Command("Stop",null);
            driver.Disconnect();
            Bridge("MS","Hold");
            Thread.Sleep(6000);
            Assert.Equal("Stop queued",Read(driver,"result"));
            Assert.Equal("Bond reachable - position unverified",Read(driver,"connection"));
            driver.Dispose();
            // Dispose must leave both timer fields null, found by reflection under these exact
            // names.
            foreach(string timer in new[]{"timer","statusTimer"})
                Assert.Null(typeof(BondAwningDriver).GetField(timer,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(driver));
        }
    }
}
