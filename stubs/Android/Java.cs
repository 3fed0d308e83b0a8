// Stand-in for Mono.Android's Java bindings: Java.Lang.Object, Java.IO.File, Java.Util.UUID, BitSet, Locale.
using System;
using System.Globalization;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; private set; }
        public string Path { get { return AbsolutePath; } }
        public string Name { get { return System.IO.Path.GetFileName(AbsolutePath); } }

        public bool Exists()
        {
            return System.IO.File.Exists(AbsolutePath) || System.IO.Directory.Exists(AbsolutePath);
        }

        public override string ToString()
        {
            return AbsolutePath;
        }
    }
}

namespace Java.Util
{
    public class UUID : Java.Lang.Object
    {
        UUID(long most, long least)
        {
            MostSignificantBits = most;
            LeastSignificantBits = least;
        }

        public long MostSignificantBits { get; private set; }
        public long LeastSignificantBits { get; private set; }

        // "0000AF01-5151-efde-1523-785feabcd123": 8-4-4-4-12 hex digits
        public static UUID FromString(string name)
        {
            var hex = name.Replace("-", "");
            if (hex.Length != 32)
            {
                throw new ArgumentException("Invalid UUID string: " + name);
            }
            // Dashes are dropped wherever they stand, and exactly 32 hex digits are required.
            // Java's fromString instead parses five dash-separated fields, which may be shorter.
            return new UUID(Convert.ToInt64(hex.Substring(0, 16), 16), Convert.ToInt64(hex.Substring(16), 16));
        }

        public override bool Equals(object obj)
        {
            var other = obj as UUID;
            return other != null && other.MostSignificantBits == MostSignificantBits && other.LeastSignificantBits == LeastSignificantBits;
        }

        public override int GetHashCode()
        {
            return (MostSignificantBits ^ LeastSignificantBits).GetHashCode();
        }

        public override string ToString()
        {
            var hex = MostSignificantBits.ToString("x16") + LeastSignificantBits.ToString("x16");
            return string.Join("-", hex.Substring(0, 8), hex.Substring(8, 4), hex.Substring(12, 4), hex.Substring(16, 4), hex.Substring(20));
        }
    }

    public class BitSet : Java.Lang.Object
    {
        ulong _bits;

        public void Set(int bitIndex)
        {
            // Only 64 bits are held, and the shift count wraps, so index 64 sets bit 0. Java's
            // BitSet grows instead.
            _bits |= 1UL << bitIndex;
        }

        public bool Get(int bitIndex)
        {
            return (_bits & (1UL << bitIndex)) != 0;
        }
    }

    public class Locale : Java.Lang.Object
    {
        string _name;

        Locale(string name)
        {
            _name = name;
        }

        // Android's form of the current culture, e.g. "en_NZ"
        public static Locale Default
        {
            get
            {
                var name = CultureInfo.CurrentCulture.Name;
                return new Locale(string.IsNullOrEmpty(name) ? "en_US" : name.Replace("-", "_"));
            }
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
