/*
 * Represents one Helvar output device, either a dimmer or a relay, as a light that mirrors its
 * last known level and forwards commands to the owning SOLNOTECHelvar. The controller creates it
 * and pushes bus state in through setName, setAvailable and setState, each of which reports
 * whether something changed so the controller can decide whether to raise onUpdate. Outgoing
 * requests from setOn, setOff and setI all funnel into setLevel. setLevel queues a level command
 * for the bus address and, while the light is available, echoes the target back through the
 * controller's updateLevel so local state follows at once.
 */
using System;
using System.Linq;

namespace SOLNOTEC.Device.Helvar
{
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;

    public class HelvarLight : SOLNOTECLightDevice
    {
        public const string cDimmer = @"Dimmer";
        public const string cRelay = @"Relay";

        private readonly SOLNOTECHelvar mHelvar;
        private long mType;
        private string mBusAddress = string.Empty;
        private int mLevel;
        /// <summary>
        /// Level restored by setOn. setState overwrites it with every non-zero level, so switching
        /// off and then on returns to the last brightness. It stays 100 until a non-zero state
        /// arrives.
        /// </summary>
        private int mOnLevel = 100;

        public string BusAddress
        {
            get { return this.mBusAddress; }
        }

        private void setBusAddress(string value)
        {
            this.mBusAddress = value;
        }

        public long Type
        {
            get { return this.mType; }
        }

        private void setType(long value)
        {
            this.mType = value;
        }

        public bool isRelay
        {
            get { return HelvarMessage.isRelay(this.Type); }
        }

        public int Level
        {
            get { return this.mLevel; }
        }

        private void setLevelValue(int value)
        {
            this.mLevel = value;
        }

        public override string ToString()
        {
            return string.Format(@"{0} | {1} | {2} | {3} | {4} | {5} | Level={6} | {7}",
                this.ID,
                this.Name,
                this.BusAddress,
                HelvarMessage.protocolName(this.Type),
                this.isRelay ? HelvarLight.cRelay : HelvarLight.cDimmer,
                this.isOn ? @"On" : @"Off",
                this.Level,
                this.isAvailable ? @"Available" : @"Unavailable");
        }

        /// <summary>
        /// ID is "Address." plus the bus address, while the controller keys its dictionary by the
        /// bare bus address. A blank name becomes "Light " plus the address. Relays are marked not
        /// dimmable, and the light starts unavailable until the controller marks it present.
        /// </summary>
        internal HelvarLight(SOLNOTECHelvar helvar, string busAddress, long type, string name)
        {
            this.mHelvar = helvar;
            this.setBusAddress(busAddress);
            this.setType(type);
            this.ID = @"Address." + busAddress;
            this.Name = string.IsNullOrWhiteSpace(name) ? @"Light " + busAddress : name.Trim();
            this.Manufacturer = @"Helvar";
            this.Model = HelvarMessage.protocolName(type) + @" " + (this.isRelay ? HelvarLight.cRelay : HelvarLight.cDimmer);
            this.isDimmable = !this.isRelay;
            this.IScale.deviceMin = 0.0;
            this.IScale.deviceMax = 100.0;
            this.TTunitMs = 1000;
            this.isAvailable = false;
            this.isInitialized = true;
        }

        internal bool setName(string name)
        {
            this.onConsole?.Invoke(@"setName(" + this.ID + @" " + name);
            // Returns false for a blank name as well as an unchanged one, so an empty description
            // reply never erases an existing name.
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == this.Name)
                return false;

            this.Name = name.Trim();
            return true;
        }

        internal bool setAvailable(bool available)
        {
            this.onConsole?.Invoke(string.Format(@"setAvailable({0} | available: {1})", this.ID, available));
            bool updated = available != this.isAvailable;
            this.isAvailable = available;
            return updated;
        }

        internal bool setState(int level)
        {
            this.onConsole?.Invoke(string.Format(@"setState({0} | level: {1})", this.ID, level));
            // Clamps to 0..100, and a relay then snaps any positive level to 100. For example, 140
            // on a dimmer becomes 100, 30 on a relay becomes 100, and -5 becomes 0 on either.
            int newLevel = Math.Max(0, Math.Min(100, level));
            if (this.isRelay)
                newLevel = newLevel > 0 ? 100 : 0;

            bool newOn = newLevel > 0;
            // The change is judged against the old values before they are overwritten. It is true
            // when either on/off or the level differs.
            bool updated = newOn != this.isOn || newLevel != this.Level;
            this.setLevelValue(newLevel);
            if (newOn)
                this.mOnLevel = newLevel;

            this.I = newLevel / 100.0;
            this.isOn = newOn;
            return updated;
        }

        public override void setOn()
        {
            this.onConsole?.Invoke(string.Format(@"{0}.setOn({1})", this.ID, this.mOnLevel));
            // A relay always goes to full. A dimmer goes to the remembered on-level.
            this.setLevel(this.isRelay ? 100 : this.mOnLevel, this.TT);
        }

        public override void setOff()
        {
            this.onConsole?.Invoke(@"setOff(" + this.ID);
            this.setLevel(0, this.TT);
        }

        public override void setI()
        {
            this.onConsole?.Invoke(string.Format(@"setI({0} | I: {1})", this.ID, this.I));
            this.setLevel((int)Math.Round(Math.Max(0, Math.Min(1.0, this.I)) * 100), this.TT);
        }

        private void setLevel(int level, long tt)
        {
            this.onConsole?.Invoke(string.Format(@"setLevel({0} | {1} | level: {2} | tt: {3})",
                this.ID, this.BusAddress, level, tt));
            int target = this.isRelay ? (level > 0 ? 100 : 0) : level;
            // A relay gets a fade time of 0 whatever TT holds.
            this.mHelvar.send(HelvarMessage.setLevel(this.BusAddress, target, this.isRelay ? 0 : tt));
            // The echo runs only while the light is available. updateLevel clamps the value again
            // and raises onUpdate only if the state actually changed.
            if (this.isAvailable)
                this.mHelvar.updateLevel(this.BusAddress, target);
        }
    }
}
