/*
 * Fills null public properties of an object with fixed defaults chosen by each property's declared
 * type, changing the object in place and returning the same reference. Properties that already
 * hold a value are left alone, and nullable types with no branch below, such as float?, stay null.
 */
using System;
using System.Reflection;

namespace DorraTor.Helpers
{
    public static class DataSanitizer
    {
        public static T Sanitize<T>(T item) where T : class
        {
            if (item == null) return null;

            // The runtime type is used rather than T, so properties declared on a derived type are
            // included even when T is a base type.
            var properties = item.GetType().GetProperties();

            foreach (var prop in properties)
            {
                // Read-only properties cannot be assigned, and indexers need index arguments for
                // GetValue, so both are skipped.
                if (!prop.CanWrite || prop.GetIndexParameters().Length > 0) continue;

                var value = prop.GetValue(item);
                // A non-nullable value-type property always boxes to a non-null value, so only
                // reference and Nullable<T> properties reach the checks below.
                if (value != null) continue; // if it's not null, do nothing

                // Determine default value based on property type
                Type propType = prop.PropertyType;

                if (propType == typeof(string))
                {
                    prop.SetValue(item, string.Empty);
                }
                else if (propType == typeof(int?))
                {
                    prop.SetValue(item, 0);
                }
                else if (propType == typeof(short?))
                {
                    // The boxed value must match the underlying type exactly; passing the int 0 to
                    // a short? property would make SetValue throw, hence the cast.
                    prop.SetValue(item, (short)0);
                }
                else if (propType == typeof(long?))
                {
                    prop.SetValue(item, 0L);
                }
                else if (propType == typeof(byte?))
                {
                    prop.SetValue(item, (byte)0);
                }
                else if (propType == typeof(double?))
                {
                    prop.SetValue(item, 0.0);
                }
                else if (propType == typeof(decimal?))
                {
                    prop.SetValue(item, 0.0m);
                }
                else if (propType == typeof(bool?))
                {
                    prop.SetValue(item, false);
                }
                else if (propType == typeof(DateTime?))
                {
                    // Null dates become the fixed value 1899-01-01 rather than DateTime.MinValue.
                    prop.SetValue(item, new DateTime(1899, 1, 1));
                }
                else if (propType == typeof(Guid?))
                {
                    prop.SetValue(item, Guid.Empty);
                }
            }

            return item;
        }
    }
}
