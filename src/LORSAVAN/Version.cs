/*
 * Holds a four-part dotted version (major.minor.delta.patch, each 0 to 65535) that can be built
 * from numbers or text, printed back as text, and ordered. Ordering packs the four parts into one
 * 64-bit integer and compares those integers.
 */
using System;

namespace LORSAVAN
{
    //version value for firmware and software suite and etc.
    public struct Version : IComparable<Version>
    {
        //! version digit for example version = major.minor.delta.patch
        ushort major, minor, delta, patch;

        [System.Runtime.CompilerServices.MethodImplAttribute(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Version(ushort major, ushort minor, ushort delta, ushort patch)
        {
            this.major = major;
            this.minor = minor;
            this.delta = delta;
            this.patch = patch;
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Version(string str)
        {
            // The text must split on '.' into exactly four parts, or an ArgumentException is
            // thrown; "1.2.3" fails this check. Each part then goes through ushort.Parse, which
            // throws for non-numeric text or values above 65535.
            string[] parts = str.Split('.');
            if (parts.Length == 4)
            {
                major = ushort.Parse(parts[0]);
                minor = ushort.Parse(parts[1]);
                delta = ushort.Parse(parts[2]);
                patch = ushort.Parse(parts[3]);
            }
            else
                throw new ArgumentException("Wrong string format.");
        }

        [System.Runtime.CompilerServices.MethodImplAttribute(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}.{3}", major, minor, delta, patch);
        }
        /// <summary>
        /// as UInt64
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImplAttribute(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public UInt64 ToInt()
        {
            return ((UInt64)major << 48) | ((UInt64)minor << 32) | ((UInt64)delta << 16) |
                patch;
        }
        /// <summary>
        /// comparing version numbers
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImplAttribute(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public int CompareTo(Version other)
        {
            return ToInt().CompareTo(other.ToInt());
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool operator >(Version self, Version other)
        {
            // Both operators go through CompareTo, so they share its ordering.
            return self.CompareTo(other) > 0;
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool operator <(Version self, Version other)
        {
            return self.CompareTo(other) < 0;
        }
    }

}
