/*
 * Returns the first public property of an object's runtime type that a predicate accepts,
 * searching the type's own properties before those declared on its interfaces. It throws when none
 * matches, and names name in the message when that is given.
 */
using System;
using System.Reflection;

namespace Jallavia.Hardware.Device.Util
{
    public static class PropertyFinder
    {
        public static PropertyInfo FindProperty(object obj, Predicate<PropertyInfo> match, string name = null)
        {
            var type = obj.GetType();
            // GetProperties does not guarantee an order, so when several properties match, which
            // one comes first is not fixed.
            foreach (var property in type.GetProperties())
            {
                if (match(property))
                {
                    return property;
                }
            }

            // Explicitly implemented interface properties are not public on the class, so only
            // this second pass finds them.
            foreach (var childInterface in type.GetInterfaces())
            {
                foreach (var property in childInterface.GetProperties())
                {
                    if (match(property))
                    {
                        return property;
                    }
                }
            }

            if (name != null)
            {
                throw new Exception("Could not find property from name: " + name);
            }

            throw new Exception("Could not find property matching the given condition.");
        }
    }
}
