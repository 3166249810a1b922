/*
 * Holds one weather sensor's readings as plain get/set properties (identity, kind, presence,
 * temperature, humidity, a generic value and a wet flag) and formats them as a multi-line text
 * block. No property checks or converts what it is given. Only humidity starts at -1 rather than
 * zero.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECWeatherSensor
    {
        private string _id               = string.Empty;
        private string _name             = string.Empty;
        private SOLNOTECWeatherSensorKind _kind;
        private bool _isPresent;
        private double _temperature;
        private long _humidity;
        private double _value;
        private bool _isWet;
        
        /// <summary>
        /// Humidity starts at -1, so until it is set ToString prints "-1% RH" instead of "0% RH".
        /// The other numeric fields keep their default of zero.
        /// </summary>
        public SOLNOTECWeatherSensor()
        {
            _humidity = -1;
        }
        
        public string id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }
        
        public string name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        
        public SOLNOTECWeatherSensorKind kind
        {
            get
            {
                return _kind;
            }
            set
            {
                _kind = value;
            }
        }
        
        public bool isPresent
        {
            get
            {
                return _isPresent;
            }
            set
            {
                _isPresent = value;
            }
        }
        
        public double temperature
        {
            get
            {
                return _temperature;
            }
            set
            {
                _temperature = value;
            }
        }
        
        public long humidity
        {
            get
            {
                return _humidity;
            }
            set
            {
                _humidity = value;
            }
        }
        
        public double value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }
        
        public bool isWet
        {
            get
            {
                return _isWet;
            }
            set
            {
                _isWet = value;
            }
        }
        
        /// <summary>
        /// Each value goes on its own line after a leading newline. Presence shares a line with the
        /// kind and adds "Expired" only when isPresent is false, and the temperature is rounded to
        /// one decimal. For example, temperature 21.46, humidity 55 and isWet false give the lines
        /// "21.5° C.", "55% RH" and "Wetted False".
        /// </summary>
        public override string ToString()
        {
            return string.Format("\nWeatherSensor\n{0}\n{1}\n{2} {3}\n{4:f1}° C.\n{5}% RH\n{6}\nWetted {7}",
                                 id, name, kind, isPresent ? string.Empty : "Expired", temperature, humidity, value, isWet);
        }
    }
}
