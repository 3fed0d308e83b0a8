/*
 * Holds the identity and readings of one logger sensor as a bindable model, where every property
 * except Profile stores its value and then calls Notify with its own name, so bound views refresh
 * property by property. ConnectableLogger creates four of these as field initializers and exposes
 * them through Sensor1 to Sensor4. No setter validates or compares values, so assigning an equal
 * value still raises a notification.
 */
using Velsavel.Data;
using Velsavel.Data.Types;

namespace Velsavel.Products
{
    public class ConnectableLoggerSensorModel : ModelBase
    {
        private string name;
        private string serial;
        private string softwareVersion;
        private string value1Text;
        private string value2Text;
        private double soilVolumetric;
        private double soilTemperature;
        private double otherValue;
        private string otherValueUnit;
        private bool isLoaded;
        private bool isBottom;

        public string Name
        { 
            get { return name; }
            set {
                name = value;
                Notify("Name");
            }
        }

        public string Serial
        { 
            get { return serial; }
            set
            { 
                serial = value;
                Notify("Serial");
            }
        }

        public string SoftwareVersion
        {
            get { return softwareVersion; }
            set { 
                softwareVersion = value;
                Notify("SoftwareVersion");
            }
        }

        public string Value1Text
        {
            get { return value1Text; }
            set {
                value1Text = value;
                Notify("Value1Text");
            }
        }

        public string Value2Text
        {
            get { return value2Text; }
            set {
                value2Text = value;
                Notify("Value2Text");
            }
        }

        /// <summary>
        /// Soil values and OtherValue are stored exactly as given, with no range checks, and
        /// OtherValueUnit is the only unit kept in this class.
        /// </summary>
        public double SoilVolumetric
        {
            get { return soilVolumetric; }
            set {
                soilVolumetric = value;
                Notify("SoilVolumetric");
            }   
        }

        public double SoilTemperature
        { 
            get { return soilTemperature; }
            set {
                soilTemperature = value;
                Notify("SoilTemperature");
            }
        }

        public double OtherValue
        { 
            get { return otherValue; }
            set {
                otherValue = value;
                Notify("OtherValue");
            }
        }

        public string OtherValueUnit
        {
            get { return otherValueUnit; }
            set {
                otherValueUnit = value;
                Notify("OtherValueUnit");
            }
        }

        /// <summary>
        /// IsLoaded and IsBottom only store and notify; nothing in this class reads them.
        /// </summary>
        public bool IsLoaded
        { 
            get { return isLoaded; }
            set {
                isLoaded = value;
                Notify("IsLoaded");
            }
        }

        public bool IsBottom
        { 
            get { return isBottom; }
            set {
                isBottom = value;
                Notify("IsBottom");
            }
        }

        /// <summary>
        /// An auto-property with no Notify call, so views bound to Profile are not told when it is
        /// reassigned.
        /// </summary>
        public SensorProfile Profile { get; set; }
    }
}
