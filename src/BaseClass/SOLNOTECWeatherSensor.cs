/*
 * Holds one weather sensor's identity and readings as a plain mutable record. Each field has a
 * get/set property that stores the value without validation, and ToString renders the whole record
 * as one pipe-separated line, which suits logging.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECWeatherSensor
    {
        private string _id = string.Empty;
        private string _name = string.Empty;
        private SOLNOTECWeatherSensorKind _kind;
        private bool _isPresent;
        private double _temperature;
        /// <summary>
        /// Humidity starts at -1 while every other reading starts at its type's default of 0 or
        /// false. No range is enforced, so any long can be stored.
        /// </summary>
        private long _humidity = -1;
        private double _value;
        private bool _isWet;

        public SOLNOTECWeatherSensor()
        {

        }

        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public SOLNOTECWeatherSensorKind kind
        {
            get { return _kind; }
            set { _kind = value; }
        }

        public bool isPresent
        {
            get { return _isPresent; }
            set { _isPresent = value; }
        }

        public double temperature
        {
            get { return _temperature; }
            set { _temperature = value; }
        }

        public long humidity
        {
            get { return _humidity; }
            set { _humidity = value; }
        }

        public double value
        {
            get { return _value; }
            set { _value = value; }
        }

        public bool isWet
        {
            get { return _isWet; }
            set { _isWet = value; }
        }

        public override string ToString()
        {
            // The presence slot is empty when isPresent is true and " | Not Present" otherwise. So
            // a present sensor prints its kind directly followed by " | temperature=...", and an
            // absent one gets the extra segment in between.
            return string.Format(@"{0} | {1} | {2}{3} | temperature={4} | humidity={5} | value={6} | isWet={7}",
                id,
                name,
                kind,
                isPresent ? string.Empty : @" | Not Present",
                temperature,
                humidity,
                value,
                isWet);
        }
    }
}
