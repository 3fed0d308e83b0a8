/*
 * Holds one sensor's identity, readings, display texts and flags for binding. Each setter stores
 * its value and then calls Notify, so assigning an equal value still raises PropertyChanged,
 * unlike ModelBase.SetProperty, which skips equal values. ConnectedLoggerModel keeps four of these
 * in slots, reads IsLoaded in HasEnabledSensors, and writes the Serial of the first two to the
 * logger profile.
 */
using Velsavel.Data.Types;
using System;

namespace Velsavel.Products.AquaflexApp.Models
{
    public class SensorModel : ModelBase
    {
        string name;
        public string Name
        {
            get { return name; }
            set { name = value; Notify("Name"); }
        }

        string serial;
        public string Serial
        {
            get { return serial; }
            set { serial = value; Notify("Serial"); }
        }
        string softwareVersion;
        public string SoftwareVersion
        {
            get { return softwareVersion; }
            set { softwareVersion = value; Notify("SoftwareVersion"); }
        }

        string value1Text;
        public string Value1Text
        {
            get { return value1Text; }
            set { value1Text = value; Notify("Value1Text"); }
        }

        string value2Text;
        public string Value2Text
        {
            get { return value2Text; }
            set { value2Text = value; Notify("Value2Text"); }
        }

        double soilVolumetric;
        public double SoilVolumetric
        {
            get { return soilVolumetric; }
            set { soilVolumetric = value; Notify("SoilVolumetric"); }
        }

        double soilTemperature;
        public double SoilTemperature
        {
            get { return soilTemperature; }
            set { soilTemperature = value; Notify("SoilTemperature"); }
        }

        double otherValue;
        public double OtherValue
        {
            get { return otherValue; }
            set { otherValue = value; Notify("OtherValue"); }
        }

        string otherValueUnit;
        public string OtherValueUnit
        {
            get { return otherValueUnit; }
            set { otherValueUnit = value; Notify("OtherValueUnit"); }
        }

        /// <summary>
        /// HasEnabledSensors counts a slot only when this is true, and ClearSensors sets it false
        /// on the new models it places.
        /// </summary>
        bool isLoaded;
        public bool IsLoaded
        {
            get { return isLoaded; }
            set { isLoaded = value; Notify("IsLoaded"); }
        }

        bool isBottom;
        public bool IsBottom
        {
            get { return isBottom; }
            set { isBottom = value; Notify("IsBottom"); }
        }

        bool isTouchEnabled;
        public bool IsTouchEnabled
        {
            get { return isTouchEnabled; }
            set { isTouchEnabled = value; Notify("IsTouchEnabled"); }
        }

        bool isUploadEnabled;
        public bool IsUploadEnabled
        {
            get { return isUploadEnabled; }
            set { isUploadEnabled = value; Notify("IsUploadEnabled"); }
        }

        DateTime uploadedTimeStamp;
        public DateTime UploadedTimeStamp
        {
            get { return uploadedTimeStamp; }
            set { uploadedTimeStamp = value; Notify("UploadedTimeStamp"); }
        }

        /// <summary>
        /// A plain auto-property that raises no change notification. ChartsModel passes it to
        /// ListSensorRecords when loading a sensor's records.
        /// </summary>
        public SensorProfile Profile { get; set; }
    }
}
