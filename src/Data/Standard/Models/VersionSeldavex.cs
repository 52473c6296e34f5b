using System;
using System.Runtime.CompilerServices;

namespace Data.Standard.Models
{
    public struct VersionSeldavex : ICloneable, IComparable, IComparable<VersionSeldavex>, IEquatable<VersionSeldavex>
    {
        public long VersionLong { get; private set; }




        /// <summary>
        /// Converts a long to VersionSeldavex.
        /// OBS: Casting needed
        /// </summary>
        /// <returns></returns>
        public static explicit operator VersionSeldavex(long x)
        {
            return new VersionSeldavex(x);
        }

        public VersionSeldavex(int major, int minor, int build = 0, int revision = 0)
        {
            this.VersionLong = ToLong(major, minor, build, revision);
        }

        public VersionSeldavex(long version)
        {
            this.VersionLong = version;
        }

        public VersionSeldavex(Version version)
        {
            this.VersionLong = ToLong(version);
        }

        public VersionSeldavex(string version)
        {
            // Throws on null, on malformed text and on out-of-range parts, as Parse does.
            this.VersionLong = VersionSeldavex.Parse(version).VersionLong;
        }

        public override string ToString()
        {
            return ToString(4);
        }

        /// <summary>
        /// Converts version number to string
        /// </summary>
        /// <param name="depth">
        /// How long to draw version number. 
        /// 1 => Converts to Major
        /// 2 => Converts to Major.Minor
        /// 3 => Converts to Major.Minor.Build
        /// 4 => Converts to Major.Minor.Build.Revision
        /// </param>
        /// <returns></returns>
        public string ToString(byte depth)
        {
            (int major, int minor, int build, int revision) = FromLong(this.VersionLong);

            switch (depth)
            {
                case 1:
                    return String.Format("{0}", major);
                case 2:
                    return String.Format("{0}.{1}", major, minor);
                case 3:
                    return String.Format("{0}.{1}.{2}", major, minor, build);
                default:
                    return String.Format("{0}.{1}.{2}.{3}", major, minor, build, revision);
            }
        }

        /// <summary>
        /// For at VersionA kan læse databasen skal alle numre før byggenummer (<-- Der tæller også med) stemme overens..
        /// </summary>
        /// <param name="B">versionB</param>
        /// <returns>True or false. :D</returns>
        public bool IsDatabaseCompatible(VersionSeldavex B)
        {
            return IsDatabaseCompatible(this, B);
        }

        /// <summary>
        /// For at VersionA kan læse databasen skal alle numre før byggenummer (<-- Der tæller også med) stemme overens..
        /// </summary>
        /// <param name="A">versionA</param>
        /// <param name="B">versionB</param>
        /// <returns>True or false. :D</returns>
        public static bool IsDatabaseCompatible(VersionSeldavex A, VersionSeldavex B)
        {
            var version_A_SKAL_VÆRE_SAMME = A.ToString(3);
            var version_B = B.ToString(3);

            if (version_A_SKAL_VÆRE_SAMME == version_B)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checker om version har samme sæson
        /// </summary>
        /// <param name="Other">Version at sammenligne med</param>
        /// <returns>True or false. :D</returns>
        public bool IsSameSeasonRelease(VersionSeldavex Other)
        {
            return IsSameSeasonRelease(this, Other);
        }

        /// <summary>
        /// Checker om version A har samme generelle sæson som B
        /// </summary>
        /// <param name="A">Version A</param>
        /// <param name="B">Version at sammenligne med</param>
        /// <returns>True or false. :D</returns>
        public static bool IsSameSeasonRelease(VersionSeldavex A, VersionSeldavex B)
        {
            var version_A_SKAL_VÆRE_SAMME = A.ToString(2);
            var version_B = B.ToString(2);

            if (version_A_SKAL_VÆRE_SAMME == version_B)
            {
                return true;
            }

            return false;
        }

        public static VersionSeldavex Parse(string input)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            return ParseString(input, true);
        }

        public static bool TryParse(string input, out VersionSeldavex value)
        {
            try
            {
                if (input == null)
                {
                    throw new ArgumentNullException("input");
                }

                // Any failure, including a format error, a part out of range or a fifth dot, is
                // caught and returns false with a zero version.
                value = ParseString(input, false);
            }
            catch
            {
                value = new VersionSeldavex();
                return false;
            }

            return true;
        }


        /// <summary>
        /// Ex: Returns Version {x.x.9999.99}
        /// </summary>
        /// <returns></returns>
        public VersionSeldavex GetSeasonMax()
        {
            var Data = GetVersionObj();
            // 9999 and 99 are the highest Build (under 10000) and Revision (under 100), so this
            // always validates.
            return new VersionSeldavex(Data.Major, Data.Minor, 9999, 99);
        }

        /// <summary>
        /// Ex: Returns Version {x.x.0.0}
        /// </summary>
        /// <returns></returns>
        public VersionSeldavex GetSeasonMinimum()
        {
            var Data = GetVersionObj();
            return new VersionSeldavex(Data.Major, Data.Minor, 0, 0);
        }

        /// <summary>
        /// Return database minimum
        /// Ex: Version 1.2.3.4 return 1.2.3.0
        /// </summary>
        /// <returns></returns>
        public VersionSeldavex GetDatabaseMinimum()
        {
            var Data = GetVersionObj();
            return new VersionSeldavex(Data.Major, Data.Minor, Data.Build, 0);
        }

        /// <summary>
        /// Return database max
        /// Ex: Version 1.2.3.4 return 1.2.3.99
        /// </summary>
        /// <returns></returns>
        public VersionSeldavex GetDatabaseMaximum()
        {
            var Data = GetVersionObj();
            return new VersionSeldavex(Data.Major, Data.Minor, Data.Build, 99);
        }

        /// <summary>
        /// Indeholder imellemresultat på vej til ToString. Skulle ikke være behov for at bruge denne.
        /// </summary>
        /// <returns></returns>
        public Version GetVersionObj()
        {
            (int major, int minor, int build, int revision) = FromLong(this.VersionLong);

            return new Version(major, minor, build, revision);
        }


        /// <summary>
        /// Parse versionstring to version int
        /// </summary>
        /// <param name="rawstr">Versionstring "[1-99].[1-99].[1-9999].[1-99]"</param>
        /// <param name="throwOnFailure"></param>
        static VersionSeldavex ParseString(string rawstr, bool throwOnFailure)
        {
            if (throwOnFailure && string.IsNullOrEmpty(rawstr))
            {
                throw new ArgumentNullException("rawstr");
            }

            // k is the start of the current part and j is the index of the part being filled.
            // Missing trailing parts stay 0, so "1.2" gives 1.2.0.0.
            int k = 0;
            int j = 0;

            string Part = "";

            int[] Temp = new int[4];

            for (int i = 0; i < rawstr.Length; i++)
            {
                if (rawstr[i] == '.')
                {
                    Part = rawstr.Substring(k, i - k);
                    // A fifth part overflows Temp and throws IndexOutOfRangeException; an empty
                    // part such as "1..2" throws FormatException.
                    Temp[j] = Int32.Parse(Part);
                    j++;
                    k = i + 1;
                }
            }
            Part = rawstr.Substring(k, rawstr.Length - k);

            Temp[j] = int.Parse(Part);

            return new VersionSeldavex(Temp[0], Temp[1], Temp[2], Temp[3]);
        }

        /// <summary>
        /// Converts long back to major, minor, build and revision
        /// </summary>
        /// <param name="input">Input long to convert to 4 parts.</param>
        /// <returns>Returns {Major, Minor, Build, Revision}</returns>
        static (int Major, int Minor, int Build, int Revision) FromLong(long input)
        {
            // Zero is handled on its own.
            if (input == 0)
            {
                return (0, 0, 0, 0);
            }

            // This relies on a value produced by ToLong: the last 2 digits are the revision, the 4
            // before them the build, and the next 2 the minor, with the rest being the major.
            // Example: 102000304 gives 1, 02, 0003, 04. Padding to nine digits gives a major of 0
            // its own digit, as in 001000203 for 0.1.2.3.
            string str = input.ToString("D9");
            int Length = str.Length - 2;
            string R = str.Substring(Length);

            string B = str.Substring(Length - 4, 4);
            Length = Length - 4;

            string M = str.Substring(Length - 2, 2);
            Length = Length - 2;

            return (Int32.Parse(str.Substring(0, Length)), Int32.Parse(M), Int32.Parse(B), Int32.Parse(R));
        }

        /// <summary>
        /// Convert version to long.
        /// </summary>
        /// <param name="version">Version object to convert into a long.</param>
        /// <returns></returns>
        static long ToLong(Version version)
        {
            // Version.Build and Version.Revision are -1 when not given, and ValidateVersion
            // rejects that, so a two-part Version throws here.
            return ToLong(version.Major, version.Minor, version.Build, version.Revision);
        }

        /// <summary>
        /// Convert major, minor, build, revision to long.
        /// </summary>
        /// <param name="Major"></param>
        /// <param name="Minor"></param>
        /// <param name="Build"></param>
        /// <param name="Revision"></param>
        /// <returns></returns>
        static long ToLong(int Major, int Minor, int Build, int Revision)
        {
            if (!ValidateVersion(Major, Minor, Build, Revision))
            {
                throw new Exception("Invalid version number provided");
            }

            // The casts to long make the products use 64-bit arithmetic. The ranges checked above
            // keep each field inside its own digits, so the packing is order-preserving.
            return Major * (long)100000000 + Minor * (long)1000000 + Build * (long)100 + Revision;
        }

        /// <summary>
        /// Validate version is present on numbers.
        /// Returns false if invalid version.
        /// </summary>
        /// <param name="Major">2</param>
        /// <param name="Minor">2</param>
        /// <param name="Build">4</param>
        /// <param name="Revision">2</param>
        /// <returns></returns>
        static bool ValidateVersion(int Major, int Minor, int Build, int Revision)
        {
            if (Major < 0 || Major >= 100)
            {
                return false;
            }

            if (Minor < 0 || Minor >= 100)
            {
                return false;
            }

            if (Build < 0 || Build >= 10000)
            {
                return false;
            }

            if (Revision < 0 || Revision >= 100)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// V1 == V2
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(VersionSeldavex v1, VersionSeldavex v2)
        {
            return v1.VersionLong == v2.VersionLong;
        }

        /// <summary>
        /// V1 != V2
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool operator !=(VersionSeldavex v1, VersionSeldavex v2)
        {
            return !(v1 == v2);
        }

        /// <summary>
        /// V1 Indhold er < V2 indhold
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool operator <(VersionSeldavex v1, VersionSeldavex v2)
        {
            return v1.VersionLong < v2.VersionLong;
        }


        /// <summary>
        /// V1 Indhold er > V2 indhold
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool operator >(VersionSeldavex v1, VersionSeldavex v2)
        {
            return v1.VersionLong > v2.VersionLong;
        }

        /// <summary>
        /// V1 Indhold er <= V2 indhold
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool operator <=(VersionSeldavex v1, VersionSeldavex v2)
        {
            return v1.VersionLong <= v2.VersionLong;
        }

        /// <summary>
        /// V1 Indhold er >= V2 indhold
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool operator >=(VersionSeldavex v1, VersionSeldavex v2)
        {
            return v1.VersionLong >= v2.VersionLong;
        }

        public bool Equals(VersionSeldavex v2)
        {
            return this.VersionLong == v2.VersionLong;
        }

        public override bool Equals(object obj)
        {
            if (obj is VersionSeldavex v)
            {
                return Equals(v);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return this.VersionLong.GetHashCode();
        }

        public object Clone()
        {
            return new VersionSeldavex(VersionLong);
        }

        public int CompareTo(object obj)
        {
            if (obj is VersionSeldavex v)
            {
                return CompareTo(v);
            }

            // Any object that is not a VersionSeldavex, including null, compares as equal.
            return 0;
        }

        public int CompareTo(VersionSeldavex other)
        {
            if (this == other)
            {
                return 0;
            }

            if (this > other)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }
    }
}
