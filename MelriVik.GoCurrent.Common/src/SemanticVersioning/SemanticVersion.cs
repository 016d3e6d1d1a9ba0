using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace MelriVik.GoCurrent.Common.SemanticVersioning
{
    /// <summary>
    /// A version of the form X.Y[.Z[.C]][-pre-release][+metadata]. It remembers how many numeric
    /// parts were written, so "3.6" stays "3.6" when printed and increments to "3.7". Missing parts
    /// count as 0 when comparing, so "1.0" equals "1.0.0". Metadata takes no part in comparing.
    /// Over WCF it travels as its text in the data member "Version"; in JSON it is a plain string.
    /// </summary>
    [DataContract]
    [JsonConverter(typeof(SemanticVersionJsonConverter))]
    public class SemanticVersion : IComparable, IComparable<SemanticVersion>, IEquatable<SemanticVersion>
    {
        /// <summary>
        /// Pattern of a pre-release label (and of the "*-LABEL" filter of a range): dot-separated
        /// identifiers made of letters, digits and '-'.
        /// </summary>
        public static Regex AdditionalPattern { get; } = new Regex(@"^[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*$");

        private static readonly Regex VersionPattern = new Regex(
            @"^(\d+)\.(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:-([0-9A-Za-z.-]+))?(?:\+([0-9A-Za-z.-]+))?$");

        private int[] _parts;
        private string _preRelease;
        private string _metadata;

        private SemanticVersion(int[] parts, string preRelease, string metadata)
        {
            _parts = parts;
            _preRelease = preRelease ?? string.Empty;
            _metadata = metadata ?? string.Empty;
        }

        public int Major => _parts[0];
        public int Minor => _parts[1];
        public int Patch => Part(2);
        public int Revision => Part(3);

        /// <summary>
        /// The label after '-', empty for a release.
        /// </summary>
        public string PreRelease => _preRelease;

        public bool IsPreRelease => _preRelease.Length > 0;

        [DataMember(Name = "Version")]
        private string Text
        {
            get => ToString();
            set
            {
                var parsed = Parse(value);
                _parts = parsed._parts;
                _preRelease = parsed._preRelease;
                _metadata = parsed._metadata;
            }
        }

        private int Part(int index) => index < _parts.Length ? _parts[index] : 0;

        public static SemanticVersion Parse(string value)
        {
            if (value == null)
            {
                throw new SemanticVersionParseException("Version cannot be null.");
            }

            var match = VersionPattern.Match(value.Trim());
            if (!match.Success)
            {
                throw new SemanticVersionParseException($"\"{value}\" is not a valid version (X.Y[.Z[.C]][-suffix]).");
            }

            var parts = Enumerable.Range(1, 4).Where(i => match.Groups[i].Success).Select(i =>
            {
                if (!int.TryParse(match.Groups[i].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int part))
                {
                    throw new SemanticVersionParseException($"Version part \"{match.Groups[i].Value}\" of \"{value}\" is too large.");
                }

                return part;
            }).ToArray();

            return new SemanticVersion(parts, match.Groups[5].Value, match.Groups[6].Value);
        }

        public static bool TryParse(string value, out SemanticVersion version)
        {
            version = null;
            try
            {
                version = Parse(value);
                return true;
            }
            catch (SemanticVersionParseException)
            {
                return false;
            }
        }

        /// <summary>
        /// The same version without pre-release label and metadata.
        /// </summary>
        public SemanticVersion GetFront() => new SemanticVersion(_parts, null, null);

        /// <summary>
        /// New version with the last written part raised by one ("3.6" gives "3.7").
        /// </summary>
        internal SemanticVersion IncrementLastPart()
        {
            var parts = (int[])_parts.Clone();
            parts[parts.Length - 1]++;
            return new SemanticVersion(parts, null, null);
        }

        /// <summary>
        /// One string per version: at least three parts, the fourth only when not 0, no metadata
        /// ("1.0" and "1.0.0.0" give "1.0.0").
        /// </summary>
        public string ToNormalizedString()
        {
            var text = $"{Major}.{Minor}.{Patch}" + (Revision != 0 ? $".{Revision}" : "");
            return IsPreRelease ? text + "-" + PreRelease : text;
        }

        public override string ToString() => ToString(true, true);

        /// <summary>
        /// The parts as written, with the pre-release label and the metadata when asked for.
        /// </summary>
        public string ToString(bool includePreRelease, bool includeMetadata)
        {
            var text = string.Join(".", _parts);
            if (includePreRelease && IsPreRelease)
            {
                text += "-" + PreRelease;
            }

            if (includeMetadata && _metadata.Length > 0)
            {
                text += "+" + _metadata;
            }

            return text;
        }

        public int CompareTo(SemanticVersion other)
        {
            if (other is null)
            {
                return 1;
            }

            for (int i = 0; i < 4; i++)
            {
                int result = Part(i).CompareTo(other.Part(i));
                if (result != 0)
                {
                    return result;
                }
            }

            // A release sorts above its pre-releases.
            if (IsPreRelease != other.IsPreRelease)
            {
                return IsPreRelease ? -1 : 1;
            }

            return ComparePreRelease(PreRelease, other.PreRelease);
        }

        /// <summary>
        /// Identifiers are compared one by one: numeric ones by value and below text ones, text
        /// ones without regard to case; a shorter label that is a prefix of the other sorts first.
        /// </summary>
        private static int ComparePreRelease(string a, string b)
        {
            var left = a.Split('.');
            var right = b.Split('.');
            for (int i = 0; i < Math.Min(left.Length, right.Length); i++)
            {
                bool leftNumeric = long.TryParse(left[i], NumberStyles.None, CultureInfo.InvariantCulture, out long leftNumber);
                bool rightNumeric = long.TryParse(right[i], NumberStyles.None, CultureInfo.InvariantCulture, out long rightNumber);
                int result = leftNumeric && rightNumeric
                    ? leftNumber.CompareTo(rightNumber)
                    : leftNumeric != rightNumeric
                        ? (leftNumeric ? -1 : 1)
                        : string.Compare(left[i], right[i], StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                {
                    return result;
                }
            }

            return left.Length.CompareTo(right.Length);
        }

        public int CompareTo(object obj)
        {
            if (obj != null && !(obj is SemanticVersion))
            {
                throw new ArgumentException("Object is not a SemanticVersion.", nameof(obj));
            }

            return CompareTo((SemanticVersion)obj);
        }

        public bool Equals(SemanticVersion other) => !(other is null) && CompareTo(other) == 0;

        public override bool Equals(object obj) => Equals(obj as SemanticVersion);

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                for (int i = 0; i < 4; i++)
                {
                    hash = hash * 31 + Part(i);
                }

                // Hashed the way ComparePreRelease compares, so equal versions hash alike.
                foreach (var identifier in PreRelease.Split('.'))
                {
                    hash = hash * 31 + (long.TryParse(identifier, NumberStyles.None, CultureInfo.InvariantCulture, out long number)
                        ? number.GetHashCode()
                        : StringComparer.OrdinalIgnoreCase.GetHashCode(identifier));
                }

                return hash;
            }
        }

        private static int Compare(SemanticVersion a, SemanticVersion b) =>
            a is null ? (b is null ? 0 : -1) : a.CompareTo(b);

        public static bool operator ==(SemanticVersion a, SemanticVersion b) => Compare(a, b) == 0;
        public static bool operator !=(SemanticVersion a, SemanticVersion b) => Compare(a, b) != 0;
        public static bool operator <(SemanticVersion a, SemanticVersion b) => Compare(a, b) < 0;
        public static bool operator >(SemanticVersion a, SemanticVersion b) => Compare(a, b) > 0;
        public static bool operator <=(SemanticVersion a, SemanticVersion b) => Compare(a, b) <= 0;
        public static bool operator >=(SemanticVersion a, SemanticVersion b) => Compare(a, b) >= 0;
    }

    /// <summary>
    /// Thrown when a version, range or query cannot be read.
    /// </summary>
    public class SemanticVersionParseException : FormatException
    {
        public SemanticVersionParseException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Writes a SemanticVersion as its text and reads it back with Parse.
    /// </summary>
    public class SemanticVersionJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(SemanticVersion);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
            reader.TokenType == JsonToken.Null ? null : SemanticVersion.Parse((string)reader.Value);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
            writer.WriteValue(value?.ToString());
    }
}
