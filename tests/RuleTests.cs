/*
 * Checks the rules on their own, with no bridge and no driver instance: naming of covering types
 * and mapping commands to Bond actions in BondActions, move timing and revisions in BondTravel,
 * and licence decisions in LicencePolicy and OfflineLicence. Every time is a number the test
 * supplies, so no result depends on the clock.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ExtensionDevice_SOLVADOR_BondAwning.Tests
{
    public class BondActionsTests
    {
        [Fact]
        public void NormalizeReadsSynonymsBlankAsAwningAndUnknownAsNull()
        {
            // Normalize trims, ignores case and plural, and reads null as Awning. "blind/shade"
            // gives Blind, and an unknown name gives null rather than an exception.
            Assert.Equal("Awning",BondActions.Normalize(" Awnings "));
            Assert.Equal("Awning",BondActions.Normalize(null));
            Assert.Equal("Curtain",BondActions.Normalize("CURTAINS"));
            Assert.Equal("Blind",BondActions.Normalize("blind/shade"));
            Assert.Null(BondActions.Normalize("window"));
        }

        [Fact]
        public void MapThrowsForUnknownTypeAndUnsupportedCommand()
        {
            // Map needs the canonical spelling: lower-case "awning" throws, so a raw setting has
            // to pass through Normalize first. A command a type lacks throws too.
            Assert.Throws<ArgumentException>(()=>BondActions.Map("awning","Extend"));
            Assert.Throws<ArgumentException>(()=>BondActions.Map("Curtain","Toggle"));
            Assert.Equal("Hold",BondActions.Map("Blind","Stop"));
        }

        [Fact]
        public void LabelsFollowTheCoveringType()
        {
            // The Extend, Retract and Stop commands are shown under each type's own words, for
            // example Raise/Lower/Stop for a blind.
            Assert.Equal("Extend/Retract/Stop",BondActions.Label("Awning","Extend")+"/"+BondActions.Label("Awning","Retract")+"/"+BondActions.Label("Awning","Stop"));
            Assert.Equal("Open/Close/Stop",BondActions.Label("Curtain","Extend")+"/"+BondActions.Label("Curtain","Retract")+"/"+BondActions.Label("Curtain","Stop"));
            Assert.Equal("Raise/Lower/Stop",BondActions.Label("Blind","Extend")+"/"+BondActions.Label("Blind","Retract")+"/"+BondActions.Label("Blind","Stop"));
        }
    }

    public class BondTravelTests
    {
        [Fact]
        public void TimedMoveOpensAtItsDeadlineThenSuggestsRetract()
        {
            var travel=new BondTravel();
            travel.Begin("Extend");
            // Starting at 1000 with 2 seconds of travel gives a deadline of 1000+2×1000=3000. At
            // 2999 the covering is still Opening and Stop is suggested, and from 3000 it is Open
            // and Retract is suggested.
            travel.Accepted(travel.Revision,"Extend",1000,2);
            Assert.Equal("Opening",travel.Status(2999));
            Assert.Equal("Stop",travel.Next(2999));
            Assert.Equal("Open",travel.Status(3000));
            Assert.Equal("Retract",travel.Next(3000));
        }

        [Fact]
        public void ZeroSecondsCompletesAtOnce()
        {
            var travel=new BondTravel();
            travel.Begin("Retract");
            // Zero seconds puts the deadline at the start time 0, so Status(0) is already Closed
            // and the next suggestion is Extend.
            travel.Accepted(travel.Revision,"Retract",0,0);
            Assert.Equal("Closed",travel.Status(0));
            Assert.Equal("Extend",travel.Next(0));
        }

        [Fact]
        public void OnlyTheCurrentRevisionIsAcceptedOrFailed()
        {
            var travel=new BondTravel();
            travel.Begin("Extend");
            // A second Begin moves Revision on, so Accepted and Failed carrying the older revision
            // change nothing and the move stays Closing.
            int stale=travel.Revision;
            travel.Begin("Retract");
            travel.Accepted(stale,"Extend",0,0);
            travel.Failed(stale);
            Assert.Equal("Closing",travel.Status(0));
            stale=travel.Revision;
            // After Reset, the revision taken before it is stale as well, and the status reads
            // Stopped.
            travel.Reset();
            travel.Accepted(stale,"Retract",0,0);
            travel.Failed(stale);
            Assert.Equal("Stopped",travel.Status(0));
            travel.Begin("Extend");
            // A failure on the current revision leaves the position Unknown.
            travel.Failed(travel.Revision);
            Assert.Equal("Unknown",travel.Status(0));
        }

        [Fact]
        public void StopReversesTheNextSuggestion()
        {
            var travel=new BondTravel();
            travel.Begin("Extend");
            // Stop during an Extend reads Stopped and suggests Retract, the direction opposite to
            // the last move.
            travel.Begin("Stop");
            Assert.Equal("Stopped",travel.Status(0));
            Assert.Equal("Retract",travel.Next(0));
        }
    }

    public class LicenceTests
    {
        /// <summary>
        /// A fixed UTC instant keeps the expiry comparisons independent of the machine's clock.
        /// </summary>
        static readonly DateTime Now=new DateTime(2026,12,13,12,0,0,DateTimeKind.Utc);

        [Fact]
        public void TrialAllowsMovementOnlyStrictlyBeforeItsExpiry()
        {
            // A trial allows movement only while its expiry is later than now: one second ahead
            // passes, equal fails, and a missing expiry fails. An active licence with no expiry
            // passes.
            Assert.True(LicencePolicy.AllowsMovement(false,true,true,"trial",Now.AddSeconds(1),Now));
            Assert.False(LicencePolicy.AllowsMovement(false,true,true,"trial",Now,Now));
            Assert.False(LicencePolicy.AllowsMovement(false,true,true,"trial",null,Now));
        }

        [Fact]
        public void StoppingUncheckedOrInvalidBlocksEverything()
        {
            Assert.True(LicencePolicy.AllowsMovement(false,true,true,"active",null,Now));
            // Each of these blocks movement on its own: a true first argument, a false second or a
            // false third.
            Assert.False(LicencePolicy.AllowsMovement(true,true,true,"active",null,Now));
            Assert.False(LicencePolicy.AllowsMovement(false,false,true,"active",null,Now));
            Assert.False(LicencePolicy.AllowsMovement(false,true,false,"active",null,Now));
        }

        static string Envelope(int signatureLength)
        {
            // The payload's key digest is the lower-case hex SHA-256 of "KEY-1". It is signed with
            // a key generated here of signatureLength×8 bits, so the signature is signatureLength
            // bytes long: 384 gives a 3072-bit key, and 256 gives a 2048-bit key and a shorter
            // signature.
            string digest=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("KEY-1"))).ToLowerInvariant();
            byte[] payload=Encoding.UTF8.GetBytes("{\"version\":1,\"key_id\":\"solvador-rsa-2026-01\",\"product\":\"bond\",\"mac\":\"001A2B3C4D5E\",\"status\":\"active\",\"expires_at\":null,\"license_key_sha256\":\""+digest+"\"}");
            using(var other=RSA.Create(signatureLength*8))
            {
                byte[] signature=other.SignData(payload,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
                return "{\"payload\":\""+Convert.ToBase64String(payload)+"\",\"signature\":\""+Convert.ToBase64String(signature)+"\"}";
            }
        }

        [Fact]
        public void OfflineLicenceRefusesBadMacBlankKeyShortSignatureAndForeignSignature()
        {
            string envelope=Envelope(384);
            // A MAC of five groups is refused, and so is one holding "5g", which is not hex.
            Assert.False(OfflineLicence.IsValid(envelope,"00:1a:2b:3c:4d","KEY-1"));
            Assert.False(OfflineLicence.IsValid(envelope,"00:1a:2b:3c:4d:5g","KEY-1"));
            Assert.False(OfflineLicence.IsValid(envelope,"00:1a:2b:3c:4d:5e"," "));
            Assert.False(OfflineLicence.IsValid(Envelope(256),"00:1a:2b:3c:4d:5e","KEY-1"));
            // The MAC and key match the payload once colons and case are set aside. Because the
            // key was generated in the test, the signature is all that is left to fail, and
            // refusal is expected.
            Assert.False(OfflineLicence.IsValid(envelope,"00:1a:2b:3c:4d:5e","KEY-1"));
        }
    }
}
