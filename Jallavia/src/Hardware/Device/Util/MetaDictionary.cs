/*
 * Keeps metadata as text under string keys and converts values on the way in and out. The typed
 * Add overloads store a value's text form, replacing any earlier value for that key. The getters
 * parse the text back and return a default when the key is missing or, for numbers, when the text
 * does not parse. Floats and doubles are written with the invariant culture, and number parsing
 * also accepts a comma as the decimal separator.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Jallavia.Hardware.Device.Util
{
    public class MetaDictionary
    {
        protected readonly Dictionary<string, string> _dictionary = new();

        public void Add(string key, string value)
        {
            // The indexer replaces an existing value, so adding a key twice keeps the last value.
            _dictionary[key] = value;
        }

        public void Add(string key, int value)
        {
            // Written with the current culture, unlike the float and double overloads.
            _dictionary[key] = value.ToString();
        }

        public void Add(string key, bool value)
        {
            // Stored as "True" or "False", which GetValueBool parses back.
            _dictionary[key] = value.ToString();
        }

        public void Add(string key, float value)
        {
            _dictionary[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        public void Add(string key, double value)
        {
            _dictionary[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        public bool Contains(string key)
        {
            return _dictionary.ContainsKey(key);
        }

        public string GetValue(string key, string defaultValue = "NA")
        {
            if (!_dictionary.ContainsKey(key))
            {
                return defaultValue;
            }

            return _dictionary[key];
        }

        public bool GetValueBool(string key, bool defaultValue = false)
        {
            // A missing key parses the default's own text. Stored text that is not a boolean
            // throws FormatException.
            return bool.Parse(GetValue(key, defaultValue.ToString()));
        }

        public string GetValueNullIfMissing(string key)
        {
            return GetValue(key, null);
        }

        public int GetNumberInt(string key, int defaultValue = 0)
        {
            var val = GetNumber(key, defaultValue);
            // The cast truncates toward zero, so "7.9" gives 7.
            return (int)val;
        }

        public float GetNumberFloat(string key, float defaultValue = 0)
        {
            var val = GetNumber(key, defaultValue);
            return (float)val;
        }

        public double GetNumber(string key, double defaultValue = 0)
        {
            // Missing and unparseable text both give the default. For example, "2,5" gives 2.5 and
            // "abc" gives 0.
            return GetNumberNullIfMissing(key) ?? defaultValue;
        }

        public double? GetNumberNullIfMissing(string key)
        {
            var val = GetValueNullIfMissing(key);
            return ToNumber(val);
        }

        public static double? ToNumber(string text)
        {
            if (text != null)
                try
                {
                    // Commas become dots, so "1,000.5" turns into "1.000.5" and returns null.
                    return double.Parse(text.Replace(",", "."), CultureInfo.InvariantCulture);
                }
                catch (System.FormatException)
                {
                }

            return null;
        }
    }
}
