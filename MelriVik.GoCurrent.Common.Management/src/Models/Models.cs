/*
 * Defines the plain data shapes the management cmdlets pass around, plus two PowerShell type
 * converters that let cmdlet parameters accept loose input. The Arguments converter turns a JSON
 * file path, a hashtable or a PSObject into a two-level map from package name to parameter key to
 * value. It refuses conversion in the other direction. The Installer converter works only the
 * other way, reducing an Installer to its Guid.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management.Automation;

namespace MelriVik.GoCurrent.Common.Management.Models
{
    public class Account
    {
        public string Name { get; set; }
        public Guid Guid { get; set; }
    }

    /// <summary>
    /// The attribute ties ArgumentsConverter to this type, so PowerShell can use it when a value of
    /// another type is bound to an Arguments parameter.
    /// </summary>
    [TypeConverter(typeof(ArgumentsConverter))]
    public class Arguments
    {
        /// <summary>
        /// The outer key is the package name and the inner map holds that package's parameter
        /// key/value pairs; the parameterless constructor leaves it null.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Value;

        public Arguments()
        {

        }

        public Arguments(Dictionary<string, Dictionary<string, string>> dictionary)
        {
            Value = dictionary;
        }
    }

    public class ArgumentsConverter : PSTypeConverter
    {
        /// <summary>
        /// Agrees to convert only strings naming an existing file, hashtables and PSObjects;
        /// ConvertFrom's Dictionary branch is reached through its hashtable path.
        /// </summary>
        public override bool CanConvertFrom(object sourceValue, System.Type destinationType)
        {
            var filePath = sourceValue as string;
            if (filePath != null && File.Exists(filePath))
            {
                return true;
            }

            if (sourceValue is Hashtable)
            {
                return true;
            }

            if (sourceValue is PSObject)
            {
                return true;
            }

            return false;
        }

        public override object ConvertFrom(object sourceValue, System.Type destinationType, IFormatProvider formatProvider, bool ignoreCase)
        {
            var filePath = sourceValue as string;
            // The file must hold JSON of the nested shape, e.g. {"pkg":{"port":"80"}}; any read or
            // parse error is logged and reported as a cast failure naming the file.
            if (filePath != null && File.Exists(filePath))
            {
                try
                {
                    var jsonData = File.ReadAllText(filePath);

                    return new Arguments(JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(jsonData));
                }
                catch (Exception e)
                {
                    MelriVik.Libraries.Logger.Log.Instance.Error(e, "Converting json file to arguments.");
                    throw new InvalidCastException($"Could not load and convert file \"{filePath}\" to arguments.");
                }
            }

            if (sourceValue is Hashtable)
            {
                try
                {
                    // A flat table such as @{'pkg:port'='80'} becomes a string map and falls
                    // through to the Dictionary branch below, which splits the keys. If a value is
                    // not a string, the cast throws and the catch treats the table as nested, e.g.
                    // @{pkg=@{port='80'}}. Values that are neither strings nor hashtables then
                    // fail in the nested cast too.
                    sourceValue = HashtableToDictionary<string, string>((Hashtable)sourceValue);
                }
                catch
                {
                    var nested = new Dictionary<string, Dictionary<string, string>>();
                    var outerTable = HashtableToDictionary<string, Hashtable>((Hashtable)sourceValue);

                    foreach (var key in outerTable.Keys)
                    {
                        nested[key] = HashtableToDictionary<string, string>(outerTable[key]);
                    }

                    return new Arguments(nested);
                }
            }

            var psObject = sourceValue as PSObject;
            if (psObject != null)
            {
                var arguments = new Dictionary<string, Dictionary<string, string>>();
                // A property whose value is itself a PSObject becomes a whole inner map under the
                // property name. Any other property must be named "pkg:key" with exactly one
                // colon, and the text of its value lands at arguments[pkg][key].
                foreach (var dynamicProperty in psObject.Properties)
                {
                    var psObjectValue = dynamicProperty.Value as PSObject;
                    if (psObjectValue != null)
                    {
                        arguments[dynamicProperty.Name] = ConvertPsObjectParameters(psObjectValue);
                        continue;
                    }

                    var keys = dynamicProperty.Name.Split(new[] { ':' });
                    if (keys.Length != 2)
                    {
                        throw new InvalidCastException("Cannot cast PSObject to arguments format.");
                    }

                    if (!arguments.ContainsKey(keys[0]))
                    {
                        arguments[keys[0]] = new Dictionary<string, string>();
                    }

                    arguments[keys[0]][keys[1]] = dynamicProperty.Value.ToString();
                }

                return new Arguments(arguments);
            }

            var dictionaryParameters = sourceValue as Dictionary<string, string>;
            if (dictionaryParameters != null)
            {
                return new Arguments(ConvertDictionaryToParameters(dictionaryParameters));
            }

            // Strings that name no existing file end here, as does any other unhandled type.
            throw new InvalidCastException("Conversion failed.");
        }

        public override bool CanConvertTo(object sourceValue, System.Type destinationType)
        {
            return false;
        }

        public override object ConvertTo(object sourceValue, System.Type destinationType, IFormatProvider formatProvider, bool ignoreCase)
        {
            throw new InvalidCastException("Conversion failed.");
        }

        private static Dictionary<TKey, TValue> HashtableToDictionary<TKey, TValue>(Hashtable table)
        {
            // Casts each key and value directly, so an entry of another type throws
            // InvalidCastException, which the hashtable branch relies on to detect nesting.
            return table
                .Cast<DictionaryEntry>()
                .ToDictionary(kvp => (TKey)kvp.Key, kvp => (TValue)kvp.Value);
        }

        private static Dictionary<string, string> ConvertPsObjectParameters(PSObject psObject)
        {
            // Values are stored as their ToString text, so numbers or booleans arrive as strings.
            return psObject.Properties.ToDictionary(kvp => kvp.Name, kvp => kvp.Value.ToString());
        }

        public static Dictionary<string, Dictionary<string, string>> ConvertDictionaryToParameters(Dictionary<string, string> parametersParameter)
        {
            var builder = new Dictionary<string, Dictionary<string, string>>();
            foreach (var key in parametersParameter.Keys)
            {
                // Only the first colon separates package from key: "pkg:a:b" splits to [pkg, a, b]
                // and is stored as builder[pkg]["a:b"], while a key without any colon is rejected.
                var keys = key.Split(new[] { ':' });
                if (keys.Count() <= 1)
                {
                    throw new InvalidCastException("Parameter keys must be on the form \"package-name:parameter_key\"");
                }

                if (!builder.ContainsKey(keys[0]))
                {
                    builder[keys[0]] = new Dictionary<string, string>();
                }

                builder[keys[0]][string.Join(":", keys.Skip(1).Take(keys.Length - 1))] = parametersParameter[key];
            }

            return builder;
        }
    }

    public class InstallerPackage
    {
        public System.Guid Installer { get; set; }
        public string PackageId { get; set; }
        public string VersionQuery { get; set; }
        public string InstanceNameSuggestion { get; set; }
        public string Description { get; set; }
        public string UpdateStrategy { get; set; }
        public int Index { get; set; }
        public InstallerPackage()
        {

        }
    }

    public class PackageVersion
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Version { get; set; }
        public bool IsInstance { get; set; }
    }

    [TypeConverter(typeof(InstallerConverter))]
    public class Installer
    {
        public string Name { get; set; }
        public Guid Guid { get; set; }
    }

    public class InstallerConverter : PSTypeConverter
    {
        public override bool CanConvertFrom(object sourceValue, System.Type destinationType)
        {
            return false;
        }

        public override object ConvertFrom(object sourceValue, System.Type destinationType, IFormatProvider formatProvider, bool ignoreCase)
        {
            throw new InvalidCastException("Conversion failed.");
        }

        public override bool CanConvertTo(object sourceValue, System.Type destinationType)
        {
            // Guid is the only target offered, so an Installer can be bound where a Guid is
            // expected.
            return destinationType == typeof(Guid);
        }

        public override object ConvertTo(object sourceValue, System.Type destinationType, IFormatProvider formatProvider, bool ignoreCase)
        {
            return ((Installer)sourceValue).Guid;
        }
    }
}
