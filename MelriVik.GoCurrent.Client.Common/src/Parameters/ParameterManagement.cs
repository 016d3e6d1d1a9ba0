/*
 * Keeps the argument value of every parameter of a set of package manifests and turns them into a
 * final, checked map per package. The constructor builds a value table in which every parameter
 * starts as null, then applies each manifest's fill parameters to the packages they target.
 * Callers then set arguments, run ApplyDefaultValues to add defaults and turn the nulls left over
 * into empty strings, expand ${...} placeholders with ResolveVariables, and check the result with
 * ValidateParameters or GetParameters. GetParameters and FillContext hand out the stored
 * dictionaries themselves, so later writes through either are visible here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Utils;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.Libraries.Logger;
using Newtonsoft.Json;

#nullable enable
namespace MelriVik.GoCurrent.Client.Common.Parameters {
    public class ParameterManagement {
        /// <summary>
        /// Matches a same-package placeholder such as ${Port}; the key may hold word characters,
        /// hyphens and slashes but no dot, so package-qualified placeholders are left to the next
        /// pattern.
        /// </summary>
        private static readonly Regex _variablePattern = new Regex(@"\$\{(?<ParameterKey>[\w\d\-\/]+)\}");
        /// <summary>
        /// Matches a package-qualified placeholder such as ${web.Port}; the key part may not
        /// contain a slash.
        /// </summary>
        private static readonly Regex _packageVariablePattern = new Regex(@"\$\{(?<PackageId>[\w\d\-\/]+)\.(?<ParameterKey>[\w\d\-]+)\}");

        /// <summary>
        /// Outer key is the lowercased manifest id and the inner key is the parameter key, both
        /// compared case-insensitively; a value stays null until an argument, fill parameter or
        /// default sets it.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _allParameters;
        /// <summary>
        /// Keyed by the manifest id as written, with the default comparer; the lookups into
        /// _allParameters still succeed because that table ignores case.
        /// </summary>
        private readonly Dictionary<string, List<string>> _requiredParameters;
        private readonly List<Manifest> _manifests;
        /// <summary>
        /// Argument sets passed to SetArguments with setAsFill true, kept as references so
        /// GetFillParameters counts them as filled.
        /// </summary>
        private readonly List<Dictionary<string, Dictionary<string, string>>> _additionalFillParameters = new List<Dictionary<string, Dictionary<string, string>>>();
        /// <summary>
        /// When true, an argument for a parameter the package does not declare throws instead of
        /// only logging a warning.
        /// </summary>
        private readonly bool _strictMode;

        private const string ConstPackageId = "PackageId";
        private const string ConstParameterKey = "ParameterKey";

        /// <summary>
        /// Duplicate ids are rejected before ToDictionary runs, so two manifests whose ids differ
        /// only by case raise a GoCurrentException rather than an ArgumentException.
        /// </summary>
        public ParameterManagement(List<Manifest> manifests, bool strictMode = false) {
            _strictMode = strictMode;
            _manifests = manifests;
            ThrowOnDuplicates(manifests);

            _allParameters = manifests.ToDictionary(
                x => x.Id.ToLower(),
                x => x.Parameters.ToDictionary(y => y.Key, y => (string?)null, StringComparer.InvariantCultureIgnoreCase),
                StringComparer.InvariantCultureIgnoreCase);
            _requiredParameters = manifests.ToDictionary(
                x => x.Id,
                x => x.Parameters
                    .Where(y => y.Required)
                    .Select(a => a.Key)
                    .ToList());

            // Set fill parameters
            SetFillParameters(_manifests);
        }


        /// <summary>
        /// Used only by Copy; _strictMode keeps its default of false and _additionalFillParameters
        /// starts empty in the new instance.
        /// </summary>
        private ParameterManagement(List<Manifest> manifests, Dictionary<string, Dictionary<string, string>> allParameters,
            Dictionary<string, List<string>> required) {
            _allParameters = allParameters;
            _manifests = manifests;
            _requiredParameters = required;
        }

        /// <summary>
        /// Compares manifest parameters only with fill sets, so a parameter given a value through
        /// SetArgument or a non-fill SetArguments call is still reported.
        /// </summary>
        public List<KeyValuePair<string, List<ParameterDto>>> GetUnfilledParameters() {
            var fillParameters = GetFillParameters();

            // Filter out parameters that are already filled
            return GetParametersToFill(fillParameters).ToList();
        }


        /// <summary>
        /// Runs from the constructor; ResolveFillParameters rewrites each manifest's FillParameters
        /// dictionary in place before it is applied, so GetFillParameters later reads the rewritten
        /// values.
        /// </summary>
        private void SetFillParameters(List<Manifest> manifests) {
            foreach (var manifest in manifests) {
                if (manifest.FillParameters == null || manifest.FillParameters.Count == 0) continue;
                // Resolve fill parameters
                ResolveFillParameters(manifest.Id, manifest.Version, manifest.Version, manifest.FillParameters);

                // If manifest wants to fill a parameter that exists on a manifest set it.
                SetArguments(manifest.FillParameters, manifest.Id, false);
            }
        }

        /// <summary>
        /// Scopes bare placeholders to the package that declares the fill set, then substitutes its
        /// package.* values. For example, with packageId "web", "${Port}/${package.id}" becomes
        /// "${web.Port}/web", so the later ResolveVariables pass reads Port from web and not from
        /// the target package.
        /// </summary>
        private static void ResolveFillParameters(string packageId, string version, string semanticVersion,
            Dictionary<string, Dictionary<string, string>> fillParameters) {
            // No dot or slash in the key class, so ${package.id} and already-qualified
            // placeholders are not rewritten here.
            var variablePattern = new Regex(@"\$\{(?<ParameterKey>[\w\d\-]+)\}");
            var valueMap = new Dictionary<string, string> {
                { "package.id", packageId },
                { "package.version", version },
                { "package.semanticversion", semanticVersion }
            };
            foreach (var package in fillParameters.Keys) {
                // Keys are copied to a list because values are reassigned during the loop.
                foreach (var parameterKey in fillParameters[package].Keys.ToList()) {
                    // The matches come from the string as it was before the loop, while field
                    // rereads the current text, so each match's replacement builds on the ones
                    // before it.
                    foreach (Match match in variablePattern.Matches(fillParameters[package][parameterKey])) {
                        var field = fillParameters[package][parameterKey];
                        // Set to package scope 
                        fillParameters[package][parameterKey] =
                            field.Replace("${" + match.Groups[ConstParameterKey] + "}", "${" + packageId + "." + match.Groups[ConstParameterKey] + "}");
                    }
                    fillParameters[package][parameterKey] = ReplaceVariableMap(valueMap, fillParameters[package][parameterKey]);
                }
            }
        }

        /// <summary>
        /// Replaces each ${name} in the map, ignoring case, one map entry after another.
        /// </summary>
        private static string ReplaceVariableMap(Dictionary<string, string> variableMap, string value) {
            foreach (var variableKey in variableMap.Keys) {
                value = ReplaceIgnoreCase(value, "${" + variableKey + "}", variableMap[variableKey]);
            }
            return value;
        }

        /// <summary>
        /// A null replacement leaves the placeholder in the text. Each "$" is doubled because
        /// Regex.Replace reads "$" in the replacement as a substitution token, and the search text
        /// is escaped so it is matched literally.
        /// </summary>
        private static string ReplaceIgnoreCase(string value, string search, string replace) {
            if (replace == null)
                return value;
            var replaceWith = replace.Replace("$", "$$");
            return Regex.Replace(value, Regex.Escape(search), replaceWith, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Merges key by key: an existing value for the same package and key is overwritten, and a
        /// missing package gets a new dictionary with the default comparer.
        /// </summary>
        public static void MergeParameters(Dictionary<string, Dictionary<string, string>> result,
            Dictionary<string, Dictionary<string, string>> additional) {
            foreach (var packageId in additional.Keys) {
                if (!result.ContainsKey(packageId)) {
                    result[packageId] = new Dictionary<string, string>();
                }

                foreach (var key in additional[packageId].Keys) {
                    result[packageId][key] = additional[packageId][key];
                }
            }
        }

        /// <summary>
        /// The new package gets an empty inner dictionary with the default comparer, unlike the
        /// case-insensitive ones built from manifests.
        /// </summary>
        public void AddPackage(string packageId) {
            if (!_allParameters.ContainsKey(packageId)) _allParameters[packageId] = new Dictionary<string, string>();
        }

        /// <summary>
        /// Argument sets for packages not in the table are skipped silently. An unknown parameter
        /// key is still stored after the warning, so in non-strict mode it becomes a new entry of
        /// that package.
        /// </summary>
        public void SetArguments(Dictionary<string, Dictionary<string, string>> parameters, string? packageSetter = null, bool setAsFill = false) {
            var packageIds = _allParameters.Keys;
            foreach (var argument in parameters) {
                if (!packageIds.Contains(argument.Key)) continue;
                foreach (var parameter in parameters[argument.Key].ToList()) {
                    if (!_allParameters[argument.Key].ContainsKey(parameter.Key)) {
                        var warningMessage = $"Parameter \"{parameter.Key}\" does not exists on package \"{argument.Key}\".";
                        if (!string.IsNullOrWhiteSpace(packageSetter))
                            warningMessage =
                                $"Parameter \"{parameter.Key}\" does not exists on package \"{argument.Key}\", being set by \"{packageSetter}\".";

                        if (_strictMode)
                            throw new GoCurrentException(warningMessage);
                        Log.Instance.Warning(warningMessage);
                    }

                    _allParameters[argument.Key][parameter.Key] = parameter.Value;
                }
            }
            if (setAsFill)
                _additionalFillParameters.Add(parameters);
        }

        /// <summary>
        /// Unknown packages are ignored; the key is added or overwritten without the existence
        /// check or warning of SetArguments.
        /// </summary>
        public void SetArgument(string packageId, string key, string value) {
            if (!_allParameters.ContainsKey(packageId)) return;
            _allParameters[packageId][key] = value;
        }

        public Dictionary<string, Dictionary<string, string>> GetParameters() {
            // Throw if arguments and parameters mismatch
            ValidateParameters(new Dictionary<string, string>());
            return _allParameters;
        }

        /// <summary>
        /// Returns null both for an unknown package or key and for a parameter not yet set; after
        /// ApplyDefaultValues an unset parameter gives an empty string instead.
        /// </summary>
        public string? GetParameter(string packageId, string key) {
            if (_allParameters.ContainsKey(packageId) && _allParameters[packageId].ContainsKey(key)) {
                return _allParameters[packageId][key];
            }

            return null;
        }

        public void FillContext(List<PackageContext> contexts) {
            foreach (var context in contexts) {
                // The context receives the stored dictionary itself, so writes to
                // context.Parameters change this object's values.
                context.Parameters = _allParameters.ContainsKey(context.Package.Id) ? _allParameters[context.Package.Id] : new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// updateList is keyed by package id with one value per package, so any non-empty entry for
        /// a package counts all of its required parameters as present.
        /// </summary>
        public void ValidateParameters(Dictionary<string, string> updateList) {
            var exceptions = new List<string>();
            foreach (var package in _requiredParameters) {
                var missingParameters = new List<string>();
                foreach (var parameter in package.Value) {
                    string? updateParameter = null;
                    if (updateList.ContainsKey(package.Key)) {
                        updateParameter = updateList[package.Key];
                    }
                    // A whitespace-only stored value counts as missing, while the update value
                    // only has to be non-empty.
                    if (string.IsNullOrWhiteSpace(_allParameters[package.Key][parameter]) && string.IsNullOrEmpty(updateParameter)) {
                        missingParameters.Add(parameter);
                        // Each missing parameter adds its own line here, and the package then adds
                        // a summary line, so both appear in the message.
                        exceptions.Add($"Package: {package.Key}, Parameter Name: {parameter}.");
                    }
                }

                if (missingParameters.Count > 0)
                    exceptions.Add($"Package {package.Key}, parameters {string.Join(",", missingParameters)}.");
            }

            // Validate select one parameters
            var selectPackages = _manifests.Where(m => m.Parameters.Any(p => p.Widget == WidgetEnum.SelectOne));
            foreach (var package in selectPackages) {
                var selectParameters = package.Parameters.Where(p => p.Widget == WidgetEnum.SelectOne);
                foreach (var parameter in selectParameters) {
                    // A select-one value passes if it equals any label or any value, ignoring
                    // case; an empty value from ApplyDefaultValues fails unless the widget lists
                    // an empty option.
                    if (!parameter.Labels.Contains(_allParameters[package.Id][parameter.Key], StringComparer.OrdinalIgnoreCase) &&
                        !parameter.Values.Contains(_allParameters[package.Id][parameter.Key], StringComparer.OrdinalIgnoreCase)) {
                        exceptions.Add($"Package {package.Id}, parameters {string.Join(",", new[] { parameter.Key })}.");
                    }
                }
            }
            // All problems are gathered first so one exception lists every missing or invalid
            // parameter, joined with " - ".
            if (exceptions.Count > 0)
                throw new GoCurrentException(
                    $"The following parameters are either missing or invalid: {Environment.NewLine} {string.Join(" - ", exceptions)}");
        }

        /// <summary>
        /// Writes every stored value at debug level, including parameters not declared in any
        /// manifest, which fall through to the default case and are logged as stored.
        /// </summary>
        public void LogParameters() {
            Log.Instance.Debug("Resolved parameters/arguments for packages:");

            foreach (var packageId in _allParameters.Keys) {
                Log.Instance.Debug($"  - {packageId}");
                foreach (var key in _allParameters[packageId].Keys) {
                    // The keys are lowercased ids, so the manifest is found ignoring case.
                    var package = _manifests.FirstOrDefault(m => string.Equals(m.Id, packageId, StringComparison.InvariantCultureIgnoreCase));
                    // The key match is case-sensitive, so a key stored with different casing finds
                    // no parameter and is logged unmasked.
                    var parameter = package?.Parameters.FirstOrDefault(p => p.Key == key);
                    var parameterLogRow = "";
                    switch (parameter?.Widget) {
                        case WidgetEnum.Password:
                            parameterLogRow = $"    - {key}: **********";
                            break;
                        case WidgetEnum.SqlServerConnection:
                        case WidgetEnum.LicenseFile:
                        case WidgetEnum.CertificateSelectFile:
                            // Connection, license and certificate values are passed through the
                            // VariousUtils helper rather than written as stored.
                            parameterLogRow = $"    - {key}: {VariousUtils.ObfuscateConnectionString(_allParameters[packageId][key])}";
                            break;
                        default:
                            parameterLogRow = $"    - {key}: {_allParameters[packageId][key]}";
                            break;
                    }

                    Log.Instance.Debug(parameterLogRow);
                }
            }
        }

        /// <summary>
        /// Combines the manifests' fill sets first and the added sets after, so for the same
        /// package and key the last one applied wins, with a debug note when an earlier value is
        /// replaced.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> GetFillParameters() {
            var fillParameters = new Dictionary<string, Dictionary<string, string>>();
            var packagesInInstallationIds = _manifests.Select(x => x.Id).ToList();

            void ApplyFillParameters(Dictionary<string, Dictionary<string, string>> fillParametersBatch) {
                foreach (var p in fillParametersBatch) {
                    // Only packages whose id is in the manifest list, compared case-sensitively,
                    // are kept; fill sets for packages outside it are dropped.
                    if (!packagesInInstallationIds.Contains(p.Key))
                        continue;

                    if (!fillParameters.ContainsKey(p.Key))
                        fillParameters[p.Key] = new Dictionary<string, string>();

                    foreach (var key in p.Value.Keys) {
                        if (fillParameters[p.Key].ContainsKey(key)) {
                            Log.Instance.Debug($"Already filled parameter {key} for package {p.Key}.");
                        }

                        fillParameters[p.Key][key] = p.Value[key];
                    }
                }
            }

            foreach (var manifest in _manifests) {
                if (manifest.FillParameters == null) continue;

                ApplyFillParameters(manifest.FillParameters);
            }

            foreach (var additionalFillParameter in _additionalFillParameters) {
                ApplyFillParameters(additionalFillParameter);
            }

            return fillParameters;
        }

        /// <summary>
        /// Call this after arguments are set: a default only replaces a value that is still null
        /// and never overwrites an argument, even an empty one.
        /// </summary>
        public void ApplyDefaultValues() {
            var defaults = _manifests.ToDictionary(x => x.Id, x => x.Parameters);
            foreach (var id in defaults.Keys) {
                foreach (var parameter in defaults[id].Where(p => !string.IsNullOrEmpty(p.DefaultValue))) {
                    // Indexing by manifest id works because _allParameters ignores case.
                    if (_allParameters[id][parameter.Key] == null) _allParameters[id][parameter.Key] = parameter.DefaultValue;
                }
            }


            // Handle null values
            foreach (var packageId in _allParameters.Keys) {
                foreach (var key in _allParameters[packageId].Keys.ToList()) {
                    // Every null left over becomes an empty string, which ResolveVariables needs
                    // because Regex.Replace and Regex.Matches throw on a null input.
                    if (_allParameters[packageId][key] == null) _allParameters[packageId][key] = string.Empty;
                }
            }
        }

        /// <summary>
        /// One resolved map is shared by all calls so each value is expanded once; later
        /// placeholders read the already expanded text.
        /// </summary>
        public void ResolveVariables(Dictionary<string, string> packageToInstanceNameMap) {
            var resolved = new Dictionary<string, List<string>>();
            var packageVariableMap = _manifests.ToDictionary(m => m.Id, m => new Dictionary<string, string> {
                { "package.id", m.Id },
                { "package.version", m.Version },
                { "package.semanticversion", m.Version },
                { "package.instancename", packageToInstanceNameMap.ContainsKey(m.Id) ? packageToInstanceNameMap[m.Id] : null! }
            }, StringComparer.InvariantCultureIgnoreCase);
            // Keys are copied to lists because ResolveString writes values back into these
            // dictionaries during the loop.
            foreach (var package in _allParameters.Keys.ToList()) {
                foreach (var key in _allParameters[package].Keys.ToList()) {
                    ResolveString(package, key, resolved, _allParameters, packageVariableMap);
                }
            }
        }

        private static bool ResolveString(string packageId, string parameterKey, Dictionary<string, List<string>> resolved,
            Dictionary<string, Dictionary<string, string>> allParameters, Dictionary<string, Dictionary<string, string>> packageVariableMap, int level = 0) {
            // The resolved map uses the default comparer, so ids are lowercased to share entries;
            // the parameter key check in the list is still case-sensitive.
            packageId = packageId.ToLower();
            if (resolved.ContainsKey(packageId) && resolved[packageId].Contains(parameterKey)) return true;
            // The memo check comes first, so an already resolved value is returned even at depth
            // 10. A cycle such as A referring to B and B to A is never marked resolved, so it
            // recurses until level reaches 10 and throws.
            if (level == 10) throw new GoCurrentException("Possible circular variable reference or too many references (max 10).");
            if (!allParameters.ContainsKey(packageId) || !allParameters[packageId].ContainsKey(parameterKey)) return false;
            // packageVariableMap only has manifest ids. A package added through AddPackage that is
            // not in a manifest has no package.* values, so its value is taken as written.
            var value = packageVariableMap.TryGetValue(packageId, out var variableMap)
                ? ReplaceVariableMap(variableMap, allParameters[packageId][parameterKey])
                : allParameters[packageId][parameterKey];
            foreach (Match match in _variablePattern.Matches(value)) {
                if (ResolveString(packageId, match.Groups[ConstParameterKey].Value, resolved, allParameters, packageVariableMap, level + 1)) {
                    value = ReplaceIgnoreCase(
                        value,
                        $"${{{match.Groups[ConstParameterKey].Value}}}",
                        allParameters[packageId][match.Groups[ConstParameterKey].Value]);
                }
            }

            // Run package references last
            foreach (Match match in _packageVariablePattern.Matches(value)) {
                if (ResolveString(match.Groups[ConstPackageId].Value, match.Groups[ConstParameterKey].Value, resolved, allParameters,
                    packageVariableMap, level + 1)) {
                    value = ReplaceIgnoreCase(
                        value,
                        $"${{{match.Groups[ConstPackageId]}.{match.Groups[ConstParameterKey]}}}",
                        allParameters[match.Groups[ConstPackageId].Value][match.Groups[ConstParameterKey].Value]);
                }
            }

            // handle sql instance > sql server instance
            if (packageId == "system" && parameterKey == "SqlServerInstance" && value.Length > 0 && value.EndsWith("\\"))
                value = value.Substring(0, value.Length - 1);


            // The expanded value is written back before the key is marked resolved, so callers
            // that return true can read it straight from allParameters.
            allParameters[packageId][parameterKey] = value;
            if (!resolved.ContainsKey(packageId)) resolved[packageId] = new List<string>();
            resolved[packageId].Add(parameterKey);
            return true;
        }

        /// <summary>
        /// Starts from the visible parameters of each manifest and drops those named in the fill
        /// set for that package; the fill lookups are case-sensitive, and packages left with
        /// nothing are removed.
        /// </summary>
        private Dictionary<string, List<ParameterDto>> GetParametersToFill(Dictionary<string, Dictionary<string, string>> fillParameters) {
            var result = _manifests.ToDictionary(x => x.Id, x => x.Parameters.Where(p => !p.Hidden).ToList());

            foreach (var package in result.Keys.ToList()) {
                // Filter out filled parameters
                if (fillParameters.ContainsKey(package)) {
                    foreach (var parameter in result[package].ToList()) {
                        if (fillParameters[package].ContainsKey(parameter.Key)) {
                            result[package].Remove(parameter);
                        }
                    }
                }

                if (result[package].Count < 1) {
                    result.Remove(package); // Remove empty entries
                }
            }
            return result;
        }

        /// <summary>
        /// Ids are grouped ignoring case, matching the case-insensitive table the constructor
        /// builds.
        /// </summary>
        private static void ThrowOnDuplicates(List<Manifest> manifests) {
            var duplicates = manifests
                .GroupBy(x => x.Id, StringComparer.InvariantCultureIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(y => y.Key).ToList();

            if (duplicates.Count > 0) throw new GoCurrentException($"Got multiple manifests for the same package: {string.Join(", ", duplicates)}");
        }
        /// <summary>
        /// Outer and inner dictionaries are new and keep their comparers, so changing a copy's
        /// values does not touch this instance; the manifests and the required list are shared.
        /// </summary>
        public ParameterManagement Copy() {
            var allParameters = _allParameters.ToDictionary(
                x => x.Key,
                x => new Dictionary<string, string>(x.Value, x.Value.Comparer),
                _allParameters.Comparer);
            return new ParameterManagement(_manifests, allParameters, _requiredParameters);
        }

        /// <summary>
        /// Makes a copy by a Json.NET round trip, so only what Json.NET serializes by default is
        /// carried over.
        /// </summary>
        public static T DeepCopy<T>(T obj) {
            var json = JsonConvert.SerializeObject(obj);
            return JsonConvert.DeserializeObject<T>(json)!;
        }
    }
}
