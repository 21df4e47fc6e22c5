/*
 * Abstract model of one light that drivers build on. Identity, state, level and transition values
 * sit in plain properties with no checks. A subclass sends them to the device in setOn, setOff and
 * setI. The host writes I (and TT) first, then calls the matching method, so assigning a property
 * never reaches the device by itself.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A light as its host sees it. I runs from 0.0 to 1.0; the host sets it, then calls setI.
    /// </summary>
    public abstract class SOLNOTECLightDevice
    {
        /// <summary>
        /// The range of levels the device itself takes.
        /// </summary>
        public class Scale
        {
            /// <summary>
            /// Plain fields: nothing here checks that deviceMin is below deviceMax or that either
            /// is set.
            /// </summary>
            public double deviceMin;
            public double deviceMax;
        }

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private string _id = string.Empty;
        private string _name = string.Empty;
        private string _manufacturer = string.Empty;
        private string _model = string.Empty;
        private bool _isDimmable;
        private bool _isAvailable;
        private bool _isInitialized;
        private bool _isOn;
        private double _i;
        /// <summary>
        /// IScale has only a getter, so the Scale object cannot be replaced, but its fields can
        /// still be changed through it.
        /// </summary>
        private Scale _iScale = new Scale();
        /// <summary>
        /// The transition time in ms that setOn, setOff and setI hand on.
        /// </summary>
        private long _tt;
        private int _ttUnitMs;

        public string ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Manufacturer
        {
            get { return _manufacturer; }
            set { _manufacturer = value; }
        }

        public string Model
        {
            get { return _model; }
            set { _model = value; }
        }

        public bool isDimmable
        {
            get { return _isDimmable; }
            set { _isDimmable = value; }
        }

        public bool isAvailable
        {
            get { return _isAvailable; }
            set { _isAvailable = value; }
        }

        public bool isInitialized
        {
            get { return _isInitialized; }
            set { _isInitialized = value; }
        }

        public bool isOn
        {
            get { return _isOn; }
            set { _isOn = value; }
        }

        public double I
        {
            get { return _i; }
            set { _i = value; }
        }

        public Scale IScale
        {
            get { return _iScale; }
        }

        public long TT
        {
            get { return _tt; }
            set { _tt = value; }
        }

        public int TTunitMs
        {
            get { return _ttUnitMs; }
            set { _ttUnitMs = value; }
        }

        /// <summary>
        /// The base class gives these three no behaviour; each driver decides what reaching its
        /// device means.
        /// </summary>
        public abstract void setOn();

        public abstract void setOff();

        public abstract void setI();
    }
}
