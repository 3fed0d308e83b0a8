/*
 * Base row for management tables: an auto-increment id, created and modified audit fields, and
 * change notification that setters in derived classes such as SyncSetting call through
 * OnPropertyChanged. It also holds a static parser that turns latitude or longitude text, in
 * degree-minute-second or decimal form with an optional hemisphere letter, into signed decimal
 * degrees or null.
 */
using Velsavel.Data.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    public class ManagementTableBase : IManagementProfile, INotifyPropertyChanged
    {
        [PrimaryKey, AutoIncrement, SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        public DateTime Created { get; set; }
        public string CreatedBy { get; set; }

        public DateTime? Modified { get; set; }
        public string ModifiedBy { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propName)
        {
            // Nothing is raised when no handler is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// Converts a little bit more than double, string of a latitude or longitude from dd°mm'ss" W|E format or decimal to decimal.
        /// ex. 174°30'23" W , 174.221,  N -60.23, S 2°30'2.3,  
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        public static double? ConvertAngleStringToDouble(string angle)
        {
            double result = 0;
            double dd = 0;
            double mm = 0;
            double ss = 0;
            double direction = 1;

            // angle must not be null, since IndexOfAny is called on it directly; only the first
            // hemisphere letter is found and removed, and S or W flips the sign.
            int directionCharIndex = angle.IndexOfAny(new char[] { 'e', 'E', 'w', 'W', 'n', 'N', 's', 'S' });
            if (directionCharIndex >= 0)
            {
                char direc = angle[directionCharIndex];
                angle = angle.Remove(directionCharIndex, 1);
                if (direc == 's' || direc == 'S' || direc == 'w' || direc == 'W')
                {
                    direction = -1;
                }
            }
            string[] split = angle.Split(new char[] { ' ', '°', '"', '\'' }, StringSplitOptions.RemoveEmptyEntries);
            // Degree-minute-second path, taken when several parts remain or the letter was not the
            // first character, e.g. "174°30'23" W" splits to 174, 30, 23, giving 174 + 0.5 +
            // 0.006389 = 174.506389, then -174.506389.
            if (split.Length > 1 || directionCharIndex > 0)
            {
                // A part that fails to parse counts as 0 because TryParse writes 0 on failure.
                if (split.Length >= 1) double.TryParse(split[0], out dd);
                if (split.Length >= 2) double.TryParse(split[1], out mm);
                if (split.Length >= 3) double.TryParse(split[2], out ss);

                result = dd + (mm / 60.0) + (ss / 3600.0);
                result *= direction;

                // An exact 0 or a value outside -180 to 180 returns null; latitudes are not held
                // to ±90.
                if (result != 0 && result <= 180 && result >= -180)
                {
                    return result;
                }
            }
            else if (double.TryParse(angle, out result))
            {
                // Plain decimal path, e.g. "S 2.5" loses its leading letter, " 2.5" parses to 2.5
                // and the sign makes -2.5.
                result *= direction;
                if (result != 0 && result <= 180 && result >= -180)
                {
                    return result;
                }
            }

            return null;
        }
    }
}
