/*
 * Wraps a command's named arguments in one key-to-object map and hands them out as strings,
 * numbers, booleans, enums, lists or a matching property of a target object. The map comes either
 * from a JSON object line, which Newtonsoft turns into strings, numbers and nested objects, or
 * from a dictionary the caller supplies. Only the JSON constructor also stores a client and an
 * error callback. Every getter reads that one map and converts with the invariant culture. Most
 * getters fall back to a given or default value when a key is missing, while the OrThrowException
 * variants throw instead. Add writes into the same map afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.Device
{
    public class CommandArgs
    {
        /// <summary>
        /// Key lookups use the dictionary's comparer. The JSON path and the empty default use the
        /// default case-sensitive one, while a caller's dictionary keeps whatever comparer it was
        /// built with.
        /// </summary>
        private readonly Dictionary<string, object> _arguments;
        public string JsonLine { get; }

        /// <summary>
        /// The raw line is kept in JsonLine. Deserialization expects the line to be a JSON object
        /// whose members become the argument keys.
        /// </summary>
        public CommandArgs(string line, object connectedClient = null, Action<Exception> onError = null, IBreezeProgress progress = null)
        {
            JsonLine = line;
            _arguments = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonLine);
            ConnectedClient = connectedClient;
            OnError = onError;

            ProgressManager = progress;
        }

        public CommandArgs(Dictionary<string, object> arguments = null, IBreezeProgress progress = null)
        {
            // The caller's dictionary instance is stored, not copied, so later Add calls also
            // change the caller's map. A null argument gives a new empty map.
            _arguments = arguments ?? new Dictionary<string, object>();

            ProgressManager = progress;
        }

        //A Command can at some point require for a client
        public object ConnectedClient { get; }

        //A Progress reporting can be done unit
        public Action<Exception> OnError { get; }
        public IBreezeProgress ProgressManager { get; init; }

        /// <summary>
        /// Copies the string map into a new object map, so this constructor does not share the
        /// caller's instance.
        /// </summary>
        public CommandArgs(Dictionary<string, string> arguments, IBreezeProgress progress = null) : this(arguments.ToDictionary(kv => kv.Key, kv => (object)kv.Value), progress)
        {
        }

        public PropertyInfo FindFirstProperty(object obj)
        {
            // Only properties whose names appear as argument keys match. PropertyFinder throws
            // when none does.
            return PropertyFinder.FindProperty(obj, property => _arguments.ContainsKey(property.Name) && !property.Name.Equals("Id") && !property.Name.Equals("CameraId")); //exclude ID since its common for all parameters
        }

        /// <summary>
        /// The first property of obj named by an argument key, with that argument as text: numbers
        /// are written with the invariant culture, so the caller converts back with it and parses
        /// enums by name.
        /// </summary>
        public (PropertyInfo Property, string Value) GetPropertyValue(object obj)
        {
            var property = FindFirstProperty(obj);
            // The property found above is named by a key of the map, so this indexer lookup cannot
            // miss.
            return (property, Convert.ToString(_arguments[property.Name], CultureInfo.InvariantCulture));
        }

        public bool IsSet(string key)
        {
            // A key whose value is null counts as not set here, though Contains still reports it.
            return GetValueOrNull(key) != null;
        }

        public string GetValue(string key)
        {
            return GetValue(key, string.Empty);
        }

        public string GetValueOrNull(string key)
        {
            return GetValue(key, null);
        }

        public string GetValue(string key, string fallbackValue)
        {
            if (_arguments.TryGetValue(key, out var val))
            {
                // A present key holding null returns null rather than the fallback.
                return val?.ToString();
            }

            return fallbackValue;
        }

        public string GetValueOrThrowException(string key)
        {
            if (_arguments.TryGetValue(key, out var val))
            {
                return val?.ToString();
            }

            throw new Exception($@"Could not find argument '{key}', please supply argument as such: '{key}=value'");
        }

        public T GetValueOrThrowException<T>(string key)
        {
            if (_arguments.TryGetValue(key, out var val))
            {
                var type = typeof(T);
                try
                {
                    if (type.IsEnum)
                    {
                        var str = val?.ToString();
                        // Enum.Parse accepts a member name or its numeric text, and matches names
                        // case-sensitively.
                        return (T)Enum.Parse(type, str);
                    }
                    else
                    {
                        var culture = CultureInfo.InvariantCulture;
                        return (T)Convert.ChangeType(val, type, culture);
                    }
                }
                catch
                {
                    // Any conversion failure is reported with this message, and the original
                    // exception is not attached.
                    throw new Exception($"The argument '{key}' was found but could not be converted to the specified type");
                }
            }

            throw new Exception($"Could not find argument '{key}', please supply argument as such: '{key}=value'");
        }

        public string? GetValueOrDefault(string key)
        {
            return GetValueOrDefault<string>(key);
        }

        public T GetValueOrDefault<T>(string key)
        {
            if (_arguments.TryGetValue(key, out var val))
            {
                var type = typeof(T);
                try
                {
                    if (type.IsEnum)
                    {
                        var str = val?.ToString();
                        return (T)Enum.Parse(type, str);
                    }
                    else
                    {
                        var culture = CultureInfo.InvariantCulture;
                        return (T)Convert.ChangeType(val, type, culture);
                    }
                }
                catch
                {
                    // Unlike GetValueOrThrowException<T>, a failed conversion returns default(T).
                    // For example, an int argument holding "abc" gives 0.
                    return default(T);
                }
            }

            return default(T);
        }

        public Time.Seconds GetSec(string key, Time fallbackValue)
        {
            // The cast applies to Ms before the integer division, which truncates, so a fallback
            // of 2500 ms becomes 2 seconds.
            return GetSec(key, (int)fallbackValue.Ms / 1000);
        }


        public Time.Seconds GetSec(string key, int fallbackValue)
        {
            return new Time.Seconds(GetValueInt(key, fallbackValue));
        }

        public int GetValueInt(string key)
        {
            return GetValueInt(key, 0);
        }

        public int GetValueInt(string key, int fallbackValue)
        {
            // The null-conditional check also returns the fallback when the map itself is null.
            if (_arguments?.ContainsKey(key) != true)
            {
                return fallbackValue;
            }

            // An unparseable value gives NaN, which returns the fallback.
            var val = ToNumber(GetValueOrDefault<string>(key));
            if (double.IsNaN(val))
            {
                return fallbackValue;
            }
            // The cast truncates toward zero: "7.9" gives 7 and "-7.9" gives -7.
            return (int)val;
        }

        public short GetValueShort(string key, short fallbackValue)
        {
            var val = GetValueInt(key, fallbackValue);
            // In the default unchecked context the cast keeps only the low 16 bits, so an argument
            // of 40000 becomes -25536.
            return (short)val;
        }

        public float GetValueFloat(string key, float fallbackValue)
        {
            if (_arguments?.ContainsKey(key) != true)
            {
                return fallbackValue;
            }

            var val = ToNumber(GetValueOrDefault<string>(key));
            // There is no NaN check here, so an unparseable value returns float.NaN instead of the
            // fallback.
            return (float)val;
        }

        /// <summary>
        /// Commas become dots, so "3,5" reads as 3.5. Text with both, such as "1,000.5", becomes
        /// "1.000.5", fails and gives NaN. Only FormatException is caught.
        /// </summary>
        static double ToNumber(string text)
        {
            try
            {
                return double.Parse(text.Replace(",", "."), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }

            return double.NaN;
        }

        public bool Contains(string key)
        {
            // Also counts keys whose value is null, unlike IsSet.
            return _arguments.ContainsKey(key);
        }

        public bool GetValueBool(string key)
        {
            return GetValueBool(key, false);
        }

        public bool GetValueBool(string key, bool fallbackValue)
        {
            if (!_arguments.ContainsKey(key))
            {
                return fallbackValue;
            }


            var val = GetValueOrDefault<string>(key);
            // bool.Parse accepts "true" or "false" in any case, with surrounding spaces. Any other
            // text throws rather than returning the fallback, and so does a null value.
            return bool.Parse(val);
        }

        public T GetValue<T>(string key)
        {
            return GetValue(key, default(T));
        }

        public T GetValue<T>(string key, T fallbackValue)
        {
            if (_arguments.TryGetValue(key, out var val))
            {
                if (val == null)
                {
                    return fallbackValue;
                }

                try
                {
                    // Enums are parsed by name, which Convert.ChangeType cannot do.
                    if (typeof(T).IsEnum)
                    {
                        return (T)Enum.Parse(typeof(T), val.ToString());
                    }

                    var culture = CultureInfo.InvariantCulture;
                    return (T)Convert.ChangeType(val, typeof(T), culture);
                }
                catch
                {
                    // Any conversion failure gives the fallback. For example, GetValue("n", 5)
                    // with "abc" stored returns 5.
                    return fallbackValue;
                }
            }

            return fallbackValue;
        }


        /// <summary>
        /// Splits and converts values of type string into a list of T type. The format is that all values must be of the same type, and be within the same string value. Example "12; 13; 53.3; 3.0"
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">The value name</param>
        /// <returns></returns>
        public List<T> GetValueList<T>(string key)
        {
            if (_arguments.TryGetValue(key, out var val))
            {
                // The text is split on ';' and each item is trimmed, so "12; 13" read as int gives
                // [12, 13]. A part that does not convert throws, because nothing here catches.
                var values = new List<string>(val?.ToString().Split(';'));
                var culture = CultureInfo.InvariantCulture;

                return values.Select(item => (T)Convert.ChangeType(item.Trim(), typeof(T), culture)).ToList();
            }
            else
            {
                return null;
            }
        }

        public bool GetValue<T>(string key, out T outputValue)
        {
            if (_arguments.TryGetValue(key, out var val))
            {
                try
                {
                    var culture = CultureInfo.InvariantCulture;
                    // Unlike GetValue<T>(key, fallback), text is not parsed to an enum by name
                    // here, so such a conversion returns false.
                    outputValue = (T)Convert.ChangeType(val, typeof(T), culture);
                    return true;
                }
                catch
                {
                    outputValue = default;
                    return false;
                }
            }
            else
            {
                outputValue = default;
                return false;
            }
        }

        public void Add(string key, string value)
        {
            // Dictionary.Add throws on an existing key rather than replacing it.
            _arguments.Add(key, value);
        }

        public override string ToString()
        {
            // Each entry prints as [key, value], so two arguments give "[a, 1],[b, 2]".
            return string.Join(",", _arguments);
        }
    }
}
