/*
 * Translates covering types and motor commands into the button names and icon ids shown to the
 * user, and tracks a covering's travel state. BondTravel is driven by Begin when a command is
 * issued, then by Accepted or Failed when its result arrives, carrying the Revision read after
 * Begin. Status and Next are polled with the current time in milliseconds, which finishes a timed
 * move once its deadline has passed.
 */
using System;

namespace ExtensionDevice_SOLVADOR_BondAwning
{
    public static class BondActions
    {
        public static string Map(string command)
        {
            return Map("Awning",command);
        }

        /// <summary>
        /// Matches free-text type names onto the three canonical types, ignoring case and
        /// surrounding spaces. Null or blank input becomes Awning, and any unrecognised text
        /// returns null rather than a default.
        /// </summary>
        public static string Normalize(string value)
        {
            switch((value??"").Trim().ToLowerInvariant())
            {
                case "awning":
                case "awnings":
                case "":
                    return "Awning";
                case "curtain":
                case "curtains":
                    return "Curtain";
                case "blinds":
                case "shades":
                case "blind":
                case "shade":
                case "blind/shade":
                    return "Blind";
                default:
                    return null;
            }
        }

        public static string Icon(string type)
        {
            return type=="Curtain"?"icShadesOpenLeftRightToCenter":"icShadesOpen";
        }

        public static string ButtonIcon(string type,string command)
        {
            if(command=="Stop")
                return "icStop";
            if(command=="Retract")
                return "icShadesClosed";
            return Icon(type);
        }

        /// <summary>
        /// Extend and Retract are renamed by type: Curtain gives Open/Close, Blind gives
        /// Raise/Lower, and Awning keeps the command itself. Any command other than Extend takes
        /// the second name.
        /// </summary>
        public static string Label(string type,string command)
        {
            if(command=="Stop")
                return "Stop";
            if(type=="Curtain")
                return command=="Extend"?"Open":"Close";
            if(type=="Blind")
                return command=="Extend"?"Raise":"Lower";
            return command;
        }

        /// <summary>
        /// Only the canonical types from Normalize are accepted. For example, Map("Blind","Extend")
        /// returns "Raise", and Stop maps to "Hold" for every type.
        /// </summary>
        public static string Map(string type,string command)
        {
            if(type!="Awning"&&type!="Curtain"&&type!="Blind")
                throw new ArgumentException("Unknown covering type");
            switch(command)
            {
                case "Extend":
                    return Label(type,command);
                case "Retract":
                    return Label(type,command);
                case "Stop":
                    return "Hold";
                default:
                    throw new ArgumentException("Unsupported awning command");
            }
        }
    }

    public sealed class BondTravel
    {
        /// <summary>
        /// next is the command the button should offer, direction is the last motion command, and
        /// status is the state shown.
        /// </summary>
        private string next="Extend",direction="Retract",status="Stopped";
        /// <summary>
        /// Millisecond time at which a timed move counts as complete; -1 means none is pending.
        /// </summary>
        private long deadline=-1;
        /// <summary>
        /// Bumped by Begin and Reset, so that replies for superseded commands are ignored by
        /// Accepted and Failed.
        /// </summary>
        private int revision;
        public string Status(long now){Next(now);return status;}
        public void Failed(int expected){if(expected==revision){deadline=-1;status="Unknown";}}
        public int Revision{get{return revision;}}
        public string Next(long now)
        {
            // For example, Accepted at now=1000 with 30 seconds sets the deadline to 31000. The
            // first Next at 31000 or later marks the covering Open or Closed and offers the
            // reverse command.
            if(deadline>=0&&now>=deadline)
            {
                next=direction=="Extend"?"Retract":"Extend";
                deadline=-1;
                status=direction=="Extend"?"Open":"Closed";
            }
            return next;
        }
        public void Begin(string command)
        {
            revision++;
            deadline=-1;
            status=command=="Stop"?"Stopped":(command=="Extend"?"Opening":"Closing");
            // Stop offers the reverse of the last motion, so a stopped extend offers Retract.
            if(command=="Stop")
            {
                next=direction=="Extend"?"Retract":"Extend";
                return;
            }
            direction=command;
            next="Stop";
        }
        public void Accepted(int expected,string command,long now,int seconds)
        {
            if(expected!=revision)
                return;
            // Without a positive travel time, or for Stop, the move is treated as finished at
            // once.
            if(command!="Stop"&&seconds>0)
            {
                deadline=now+(long)seconds*1000;
                status=command=="Extend"?"Opening":"Closing";
                return;
            }
            status=command=="Stop"?"Stopped":(command=="Extend"?"Open":"Closed");
            next=direction=="Extend"?"Retract":"Extend";
        }
        public void Reset(){revision++;deadline=-1;next="Extend";direction="Retract";status="Stopped";}
    }
}
