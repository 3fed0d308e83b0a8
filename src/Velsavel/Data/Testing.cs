/*
 * Produces test data: sensors with synthetic readings, plus random companies, users, networks,
 * stations and service records. GenerateSensorAndDataAllTypes calls GenerateSensorAndData<T> once
 * per reading type. Each result goes through AddToCollection into a SensorDataCollection keyed by
 * profile, which InsertToDatabase can then write inside one transaction. GenerateSensorAndData<T>
 * builds its values from a daily sine wave scaled by a fresh random factor at each step, with
 * special models for soil water and rainfall. Sensor generation seeds its own Random from the time
 * of day, while the name and UID helpers all draw from one shared static Random.
 */
using Velsavel.Data;
using Velsavel.Data.Enumerations;
using Velsavel.Data.Types;
using System;
using System.Collections.Generic;
using Velsavel.Data.Aquaflex;

namespace Velsavel.Data
{
    public static class Testing
    {
        /// <summary>
        /// Writes every profile in the collection inside one transaction: each profile is saved,
        /// its readings are inserted, and the profile is saved again. Commit runs only after the
        /// loop completes, so an exception part way through leaves the using block without reaching
        /// Commit.
        /// </summary>
        public static void InsertToDatabase(this SensorDataCollection sensorsAndData, IVelsavelDbConnection Db)
        {
            using (var tdb = Db.BeginTransaction())
            {
                foreach (var sensor in sensorsAndData.Keys)
                {
                    Db.Save(sensor);
                    Db.InsertSensorData(sensor, sensorsAndData[sensor]);
                    Db.Save(sensor);
                }
                tdb.Commit();
            }
        }

        /// <summary>
        /// Ends the window at local midnight today and starts it 14 days earlier with an hourly
        /// step. The loop includes both ends, so a 14-day span gives 14 × 24 + 1 = 337 readings per
        /// sensor.
        /// </summary>
        public static SensorDataCollection GenerateSensorAndDataAllTypes()
        {
            var time = DateTime.Now.Date;
            var start = time.AddDays(-14);
            TimeSpan logInterval = new TimeSpan(1, 0, 0);
            return GenerateSensorAndDataAllTypes(start, time, logInterval);
        }

        /// <summary>
        /// Builds ten sensors, one per reading type, each with its own min/max range. Each UID
        /// joins a prefix to the sensor type's number written as two digits, e.g. "999901" and a
        /// type numbered 5 give "99990105". The percent sensor uses the longer prefix "99990180",
        /// and only the rain gauge passes a data type tag.
        /// </summary>
        public static SensorDataCollection GenerateSensorAndDataAllTypes(DateTime start, DateTime end, TimeSpan logInterval)
        {
            var result = new SensorDataCollection();

            AddToCollection(result, GenerateSensorAndData<AnalogData>(Uid.GetCyvevoUID("999901", AquaflexDatabaseSensorType.Analog), "Analog", null, start, end, logInterval, 0, 100));
            AddToCollection(result, GenerateSensorAndData<AquaflexData>(Uid.GetCyvevoUID("999901", AquaflexDatabaseSensorType.Aquaflex), "Aquaflex", null, start, end, logInterval, 10, 40));
            AddToCollection(result, GenerateSensorAndData<DepthData>(Uid.GetCyvevoUID("999901", AquaflexDatabaseSensorType.Hydrologger), "Depth", null, start, end, logInterval, 100, 150));
            AddToCollection(result, GenerateSensorAndData<DepthData>(Uid.GetCyvevoUID("999901", AquaflexDatabaseSensorType.RainGaugeInput1), "Raingauge", "raingauge", start, end, logInterval, 0, 5));
            // The upper bound is the step length in seconds, 3600 for an hour, so the generated
            // value stays below the length of one interval.
            AddToCollection(result, GenerateSensorAndData<DigitalActiveTimeData>(Uid.GetCyvevoUID("999901", AquaflexDatabaseSensorType.StateInput1), "DigitalActive", null, start, end, logInterval, 0, logInterval.TotalSeconds));
            AddToCollection(result, GenerateSensorAndData<DigitalStateData>(Uid.GetCyvevoUID("999901", AquaflexDatabaseSensorType.StateInput2), "DigitalState", null, start, end, logInterval, 0, 1.5));
            AddToCollection(result, GenerateSensorAndData<PercentData>(Uid.GetCyvevoUID("99990180", AquaflexDatabaseSensorType.SDI12), "Percent", null, start, end, logInterval, 0, 100));
            AddToCollection(result, GenerateSensorAndData<TemperatureData>(Uid.GetCyvevoUID("999901", AquaflexDatabaseSensorType.AirTemperture), "Temperature", null, start, end, logInterval, 15, 25));
            AddToCollection(result, GenerateSensorAndData<VoltageData>(Uid.GetCyvevoUID("999901", AquaflexDatabaseSensorType.BatteryVoltage), "Voltage", null, start, end, logInterval, 9, 15));
            AddToCollection(result, GenerateSensorAndData<VolumeData>(Uid.GetCyvevoUID("999901", AquaflexDatabaseSensorType.FlowMeterInput1), "Volume", null, start, end, logInterval, 0, 150));
            return result;
        }

        /// <summary>
        /// Same 14-day hourly window as the all-types shortcut, with no tag and the default 0 to
        /// 100 range.
        /// </summary>
        public static SensorAndData GenerateSensorAndData<T>(string uid, string name) where T : ISensorData, new()
        {
            var time = DateTime.Now.Date;
            var start = time.AddDays(-14);
            TimeSpan logInterval = new TimeSpan(1, 0, 0);
            return GenerateSensorAndData<T>(uid, name, null, start, time, logInterval);
        }

        /// <summary>
        /// Steps a timestamp from start to end inclusive by the log interval and adds one reading
        /// per step. The model is picked by T's short type name: AquaflexData, DigitalStateData and
        /// DepthData have their own cases, and any other GenericSingleValueData type gets the raw
        /// wave value.
        /// </summary>
        public static SensorAndData GenerateSensorAndData<T>(string uid, string name, string dataTypeTag, DateTime dataStartTime, DateTime dataEndTime, TimeSpan logTimespan, double minValue = 0, double maxValue = 100) where T : ISensorData, new()
        {
            // The seed is whole seconds since midnight, so two calls within the same second replay
            // the same random sequence.
            var seed = (int)DateTime.Now.TimeOfDay.TotalSeconds;
            var rnd = new Random(seed);

            var type = typeof(T);
            var profile = new SensorProfile()
            {
                Created = DateTime.Now,
                Uid = uid,
                Name = name,
                DataType = type.FullName,
                DataTypeTag = dataTypeTag,
            };

            var data = new List<ISensorData>();

            var endTime = dataEndTime.ToUtcTimestamp();
            var startTime = dataStartTime.ToUtcTimestamp();
            var logTime = startTime;
            // The cast drops fractions of a second; an interval under one second gives a step of
            // 0, and logTime then never advances past endTime.
            var stepSeconds = (uint)logTimespan.TotalSeconds;
            var typename = type.Name;
            // The starting soil level lies between half and three quarters of maxValue, e.g. 20 to
            // 30 for the Aquaflex range of 10 to 40.
            double prevWater = maxValue * (0.5 + rnd.NextDouble() * 0.25);
            double prevWaterDiff = 0L;
            const double wpRatePerHour = 0.05;
            const double irrigationAmount = 1.5;
            while (logTime <= endTime)
            {
                // Per-step random factor in [0.75, 1). It scales the wave height and the Aquaflex
                // drying rate, and it also triggers irrigation.
                var upToMaxTempMod = 0.75 + rnd.NextDouble() * 0.25;

                // One day is 86400 seconds
                var dayModifier = (double)(logTime % 86400) / 86400 * (Math.PI * 2);

                // The value runs from minValue up to minValue + maxValue × factor, not from min to
                // max. At 06:00 of the timestamp's day the sine is 1, so min 15, max 25 and factor
                // 0.8 give 15 + 20 = 35; at 18:00 the sine is −1 and the value is 15.
                var tempSensorVal = Math.Round(minValue + (1 + Math.Sin(dayModifier)) * 0.5 * (maxValue * upToMaxTempMod), 2);

                switch (typename)
                {
                    case "AquaflexData":
                        {
                            var temperature = tempSensorVal;

                            // A drying rate of 0.05 per hour that swings between 0.025 and 0.075
                            // over the day, following the same sine.
                            var wp = wpRatePerHour * (1 + (Math.Sin(dayModifier) * 0.5));
                            // For example, prevWater 25, wp 0.05, a one-hour step and factor 0.8
                            // give 25 − 0.04 = 24.96.
                            var level = prevWater - wp * logTimespan.TotalHours * upToMaxTempMod;
                            // watering zone
                            if (upToMaxTempMod > 0.99)
                            {
                                // Irrigation fires only when the factor exceeds 0.99, that is, a
                                // random draw above 0.96, about one step in 25. It adds just under
                                // 1.5.
                                level += upToMaxTempMod * irrigationAmount;
                            }
                            else
                            {
                                // very crappy absorption + wind blown soil model
                                if (prevWaterDiff > 0 && level > 9)
                                {
                                    // Applies only after a step that changed the level, and only
                                    // while the level is above 9. The loss grows exponentially
                                    // with the last change: a change of 1.5 over one hour removes
                                    // e × 0.05 ≈ 0.136.
                                    var absortpion = Math.Exp(prevWaterDiff / irrigationAmount) * wpRatePerHour * logTimespan.TotalHours;
                                    level -= absortpion;
                                }
                            }

                            double tcorner, twater;
                            // Converts the modelled level into the Level and Corner values for
                            // sandy soil. The stored reading holds these outputs rather than the
                            // level itself, and CalculateMoisture then works on the reading with
                            // the same soil type.
                            AquaflexData.CalculateLevelCorner(level, out twater, out tcorner, AquaflexSoilType.Sandy);
                            var method = new AquaflexData
                            {
                                SensorId = profile.Id,
                                Timestamp = (int)logTime,
                                Level = Math.Round(twater, 2),
                                Corner = Math.Round(tcorner, 2),
                                Temperature = Math.Round(temperature, 1)
                            };
                            method.CalculateMoisture(AquaflexSoilType.Sandy);

                            // prevWaterDiff feeds the next step's absorption check, and prevWater
                            // carries the model level from before the conversion.
                            prevWaterDiff = Math.Abs(level - prevWater);

                            prevWater = level;
                            data.Add(method);
                        }
                        break;
                    case "DigitalStateData":
                        {
                            var input = new DigitalStateData();
                            input.SensorId = profile.Id;
                            input.Timestamp = (int)logTime;
                            // With the range 0 to 1.5, the wave value stays below 1.5 because the
                            // factor is below 1, so rounding to whole numbers yields 0 or 1.
                            input.Value = Math.Round(tempSensorVal, 0);
                            data.Add(input);
                        }
                        break;
                    case "DepthData":
                        {
                            var depthData = new DepthData();
                            depthData.SensorId = profile.Id;
                            depthData.Timestamp = (int)logTime;
                            // The tag, not T, selects the rainfall model; only the exact lowercase
                            // "raingauge" switches to random totals.
                            if (dataTypeTag == "raingauge")
                            {
                                var rnd_01 = rnd.NextDouble();
                                // Steps with a draw above 0.2, about 80% of them, get (min + max ×
                                // draw) / 1000 rounded to 3 decimals; the other steps get 0. For
                                // example, range 0 to 5 and draw 0.6 give 0.003, which the
                                // rainfall converter's × 1000 shows as 3 mm.
                                depthData.Value = Math.Round((rnd_01 > 0.2) ? ((minValue + maxValue * rnd_01) / 1000) : 0, 3);
                            }
                            else
                            {
                                depthData.Value = tempSensorVal;
                            }
                            data.Add(depthData);
                        }
                        break;
                    default:
                        {
                            // Handles every other T. If T does not derive from
                            // GenericSingleValueData, the reading is built but never added, and
                            // the sensor ends up with no data.
                            var sensor = Activator.CreateInstance<T>();
                            sensor.SensorId = profile.Id;
                            sensor.Timestamp = (int)logTime;
                            if (sensor is GenericSingleValueData)
                            {
                                (sensor as GenericSingleValueData).Value = tempSensorVal;
                                data.Add(sensor);
                            }
                        }
                        break;
                }

                logTime += stepSeconds;
            }

            return new SensorAndData()
            {
                Profile = profile,
                Data = data,
            };
        }

        /// <summary>
        /// The name is a random last name plus " Co.", e.g. "adams Co.", and the contact is a
        /// random person name.
        /// </summary>
        public static CompanyProfile GenerateCompany()
        {

            return new CompanyProfile()
            {
                Created = DateTime.UtcNow,
                Name = RandCompanyName(),
                Contact = RandPersonName(),
            };
        }

        /// <summary>
        /// CompanyId takes the given company's Id, or stays null when no company is passed.
        /// </summary>
        public static UserProfile GenerateUser(CompanyProfile company = null)
        {
            return new UserProfile()
            {
                Created = DateTime.UtcNow,
                Name = RandPersonName(),
                CompanyId = company == null ? (int?)null : company.Id,
            };
        }


        /// <summary>
        /// NetworkCode is four random digits kept as text, so leading zeros survive, e.g. "0472".
        /// </summary>
        public static NetworkProfile GenerateNetwork(CompanyProfile company = null)
        {
            return new NetworkProfile()
            {
                Created = DateTime.UtcNow,
                Name = "Network " + RandPersonName(),
                CompanyId = company == null ? (int?)null : company.Id,
                NetworkCode = RandUid(4)
            };
        }

        /// <summary>
        /// ConnectionId and ConnectionType are set together: both are null without a network,
        /// otherwise they hold the network's Id and NetworkProfile's full type name. UID and
        /// NetworkUid are separate six-digit draws.
        /// </summary>
        public static StationProfile GenerateStation(CompanyProfile company = null, NetworkProfile network = null)
        {
            return new StationProfile()
            {
                Created = DateTime.UtcNow,
                Name = RandStationName(),
                UID = RandUid(6),
                CompanyId = (company == null) ? (int?)null : company.Id,
                ConnectionId = (network == null) ? (int?)null : network.Id,
                ConnectionType = (network != null) ? typeof(NetworkProfile).FullName : null,
                NetworkUid = RandUid(6)
            };
        }

        /// <summary>
        /// An explicit company or network wins; otherwise CompanyId and NetworkId fall back to the
        /// station's CompanyId and ConnectionId.
        /// </summary>
        public static ServiceRecord GenerateServiceRecord(StationProfile station, NetworkProfile network = null, CompanyProfile company = null)
        {
            return new ServiceRecord()
            {
                Created = DateTime.UtcNow,
                CompanyId = (company != null) ? (int?)company.Id : station.CompanyId,
                NetworkId = (network != null) ? (int?)network.Id : station.ConnectionId,
                StationId = (station == null) ? (int?)null : station.Id,
                Status = "InProgress",
                ServiceType = "SERVICE"
            };
        }

        /// <summary>
        /// The profile becomes the key and its reading list the value; InsertToDatabase walks these
        /// keys.
        /// </summary>
        public static void AddToCollection(SensorDataCollection col, SensorAndData sdata)
        {
            col.Add(sdata.Profile, sdata.Data);
        }

        #region Generating Random People and Organisation Names

        /// <summary>
        /// Word lists for the random name helpers. Every pick uses Next(0, Length), whose upper
        /// bound is exclusive, so each list can change size freely as long as it is not empty.
        /// </summary>
        private static string[] maleNames = {
                                                    "aaron",
                                                    "abdul",
                                                    "abe",
                                                    "abel",
                                                    "abraham",
                                                    "adam",
                                                    "adan",
                                                    "adolfo",
                                                    "adolph",
                                                    "adrian"
                                                };

        private static string[] femaleNames = {
                                                      "abby",
                                                      "abigail",
                                                      "adele",
                                                      "adrian"
                                                  };

        private static string[] lastNames = {
                                                    "abbott",
                                                    "acosta",
                                                    "adams",
                                                    "adkins",
                                                    "aguilar"
                                                };

        private static string[] stationNames = new string[]{
                                                        "big pump",
                                                        "paddock 3",
                                                        "sump",
                                                        "shed",
                                                        "river take"
                                                    };

        private static string[] stationPartNumber = new string[]{
                                                                   "SI.88",
                                                                   "SI.98",
                                                                   "SI.160",
                                                                   "SI.182"
                                                               };



        /// <summary>
        /// One Random shared by every name and UID helper, so consecutive calls keep drawing from
        /// one sequence instead of reseeding.
        /// </summary>
        private static readonly Random sharedRandom = new Random();

        public static string RandPersonName()
        {
            string result = "";
            Random rand = sharedRandom;
            // Next(1, 3) returns 1 or 2, giving an even chance of a male or a female first name.
            if (rand.Next(1, 3) == 1)
            {
                result += maleNames[rand.Next(0, maleNames.Length)];
            }
            else
            {
                result += femaleNames[rand.Next(0, femaleNames.Length)];
            }
            result += " " + lastNames[rand.Next(0, lastNames.Length)];
            return result;
        }

        public static string RandCompanyName()
        {
            string result = "";
            Random rand = sharedRandom;
            result += lastNames[rand.Next(0, lastNames.Length)] + " Co.";
            return result;
        }

        public static string RandStationName()
        {
            string result = "";
            Random rand = sharedRandom;
            result += lastNames[rand.Next(0, lastNames.Length)] + " " + stationNames[rand.Next(0, stationNames.Length)];
            return result;
        }

        /// <summary>
        /// Appends one digit from 0 to 9 per pass until the requested length is reached; a length
        /// of 0 or less returns an empty string.
        /// </summary>
        public static string RandUid(int length = 6)
        {
            string result = "";
            Random rand = sharedRandom;
            while (result.Length < length)
            {
                result += rand.Next(0, 10).ToString();
            };
            return result;
        }


        #endregion
    }
}
