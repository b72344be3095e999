/*
 * BondActions maps a covering type and the generic commands to bridge action names, labels and
 * icons. BondTravel keeps a position estimate without feedback: Begin marks a command in flight,
 * Accepted or Failed settle it when the revision matches, and Status turns the estimate into text.
 * Revision changes on every state change except a zero-second Accepted, so callers can ignore
 * results for a superseded command.
 */
using System;

namespace ExtensionDevice_SOLVADOR_BondAwning.PositionEstimate {
    static class BondActions {
        public static string Normalize(string value) {
            // Example: "Window Awning" gives "Awning"; anything unlisted gives null.
            string v = (value ?? "").Trim().ToLowerInvariant();
            return v == "awning" || v == "awnings" || v == "window awning" ? "Awning" :
                v == "curtain" || v == "curtains" ? "Curtain" :
                v == "blind" || v == "blinds" ? "Blind" : null;
        }

        public static string Label(string kind, string action) {
            bool open = action == "Extend", stop = action == "Stop";
            if (kind == "Curtain") return stop ? "Stop" : open ? "Extend" : "Retract";
            if (kind == "Blind") return stop ? "Stop" : open ? "Tilt up" : "Tilt down";
            return stop ? "Stop" : open ? "Open" : "Close";
        }

        public static string Icon(string kind) {
            return kind == "Curtain" ? "curtain-panels" : kind == "Blind" ? "blind" : "awning";
        }

        public static string ButtonIcon(string kind, string action) {
            if (action == "Stop") return "stop";
            if (kind == "Curtain") return action == "Extend" ? "arrow-diagonal-1" : "arrow-diagonal-2";
            if (kind == "Blind") return action == "Extend" ? "arrow-up" : "arrow-down";
            return action == "Extend" ? "arrow-up" : "arrow-down";
        }

        public static string Map(string kind, string action) {
            bool extend = action == "Extend", stop = action == "Stop";
            // Example: Curtain with Extend maps to "Close", and any kind with Stop maps to "Hold";
            // unrecognized kinds use the awning mapping.
            if (kind == "Curtain") return stop ? "Hold" : extend ? "Close" : "Open";
            if (kind == "Blind") return stop ? "Hold" : extend ? "TiltUp" : "TiltDown";
            return stop ? "Hold" : extend ? "Open" : "Close";
        }
    }

    sealed class BondTravel {
        public int Revision {
            get;
            private set;
        }

        /// <summary>
        /// Direction set by Accepted, or "Stop" after Reset or Failed; Fraction uses it for the
        /// direction of motion.
        /// </summary>
        string last = "Stop";
        public string Last {
            get {
                return last;
            }
        }
        string pending;
        /// <summary>
        /// Estimated openness from 0 (closed) to 1 (open) as of the time in changed, or null when
        /// unknown.
        /// </summary>
        double? position;
        DateTime changed = DateTime.UtcNow;
        public string Next(long elapsed) {
            // Clearing the in-flight command first bases the toggle on the estimated position.
            pending = null;string current = Status(elapsed);
            return current == "Open" || current == "Opening" ? "Retract" : "Extend";
        }

        public void Reset() {
            Revision++; last = "Stop"; pending = null; position = null;
            changed = DateTime.UtcNow;
        }

        public void Begin(string command) {
            // Freezes the estimate while a movement is under way, so a later Accepted continues
            // from there.
            if (last == "Extend" || last == "Retract") position = Fraction();
            Revision++; pending = command; changed = DateTime.UtcNow;
        }

        public void Accepted(int revision, string command, long elapsed, int seconds) {
            if (revision != Revision || command != pending) return;
            // With zero seconds the shade jumps to the end (Extend gives 1.0, Retract 0.0);
            // otherwise the position is rebased to now and motion starts.
            if (seconds <= 0) {
                last = command; pending = null; position = command == "Extend" ? 1.0 : 0.0;
                changed = DateTime.UtcNow;
            } else {
                last = command; pending = null; position = Fraction();
                changed = DateTime.UtcNow;
                Revision++;
            }
        }

        public void Failed(int revision) {
            if (revision == Revision) {
                Revision++; last = "Stop"; pending = null; position = null;
                changed = DateTime.UtcNow;
            }
        }

        double Fraction() {
            if (position == null) return last == "Extend" ? 1 : 0;
            // Example: position 0.5 with last Extend, 0.1 s later gives 0.5 + 0.4 = 0.9, clamped
            // to the range 0 to 1.
            double moved = (DateTime.UtcNow - changed).TotalSeconds * 4.0;
            return Math.Max(0, Math.Min(1, position.Value + (last == "Extend" ? moved : -moved)));
        }

        public string Status(long elapsed) {
            if (pending != null) return pending == "Extend" ? "Opening" : "Closing";
            double value = Fraction();
            // Example: 0.9 gives "Open", 0.1 gives "Closed", and 0.5 after Extend gives "Opening".
            return value <= 0.125 ? "Closed" : value >= 0.875 ? "Open" :
                last == "Extend" ? "Opening" : last == "Retract" ? "Closing" : "Stopped";
        }
    }
}
