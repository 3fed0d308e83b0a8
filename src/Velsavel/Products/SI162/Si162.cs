/*
 * Declares the sensor setting enumerations, where every enum maps unknown to zero so an unset
 * field reads as unknown, plus an interface exposing test data as byte blocks and a string
 * identifier.
 */
using System;
using System.Collections.Generic;

namespace Velsavel.Products.SI162
{
    public enum SI162SensorMode
    {
        unknown = 0,
        currentreading = 1,
        logging = 2,
        ma = 3,
        sdi12 = 4,
        pulse = 5
    }

    public enum SI162PulseOutputMode
    {
        unknown = 0,
        opendrain = 1,
        pushpull = 2
    }

    public enum SI162SensorBuadRate
    {
        unknown = 0,
        /// <summary>
        /// The underlying value is 5, not 9600, so casting this member to int gives 5.
        /// </summary>
        Buad9600 = 5
    }

    public enum SI162SoilType
    {
        unknown = 0,
        sand = 1,
        clay = 2
    }

    public interface IAfSensorTestData
    {
        List<Byte[]> Blocks { get; }
        String UID { get; }
    }
}
