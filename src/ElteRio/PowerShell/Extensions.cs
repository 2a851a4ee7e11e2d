/*
 * Reads a named property from a PSObject, giving back the type's default (null for strings) when
 * the name is empty, the property is missing or its value is null.
 */
using System.Management.Automation;


namespace ElteRio.PowerShell
{
    public static class Extensions
    {
        public static string GetPropertyValue(this PSObject pso, string property)
        {
            return GetPropertyValue<string>(pso, property);
        }

        public static T GetPropertyValue<T>(this PSObject pso, string property)
        {
            T retval = default(T);
            if (!string.IsNullOrEmpty(property))
            {
                PSPropertyInfo prop = pso.Properties[property];
                // No conversion is done: the value must already be a T, so an int 5 read as string
                // gives null, not "5".
                if (prop != null &&
                    prop.Value != null &&
                    prop.Value is T)
                {
                    retval = (T)prop.Value;
                }
            }
            return retval;
        }

        /// <summary>
        /// Any non-null value is turned to text with ToString, so an enum or bool comes back as its
        /// name, e.g. true as "True".
        /// </summary>
        public static string GetEnumValue(this PSObject pso, string property)
        {
            string retval = null;
            if (!string.IsNullOrEmpty(property))
            {
                PSPropertyInfo prop = pso.Properties[property];
                if (prop != null && prop.Value != null)
                {
                    retval = prop.Value.ToString();
                }
            }
            return retval;
        }

    }
}
