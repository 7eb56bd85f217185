/*
 * Copies public property values from a source object onto a destination by matching property
 * names, and recurses into nested objects and collections of objects. The list overload starts one
 * single-object mapping per item and collects the results in input order. The single-object
 * overload walks the source properties and skips names missing on the destination or marked
 * NotMapped on either side. It then assigns the value directly when the types match, rebuilds a
 * List of the destination item type, or maps a nested object into a fresh instance. Recursive
 * calls pass a pre-created instance, so the destination's runtime type, not the generic argument,
 * decides which properties are set.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using TORSATRA.Microservice.Common.Helpers.ValidateHelpers;

namespace Utilities.Helpers.MappingHelpers
{
    public static class Mapper
    {
        public static async Task<List<TDestination>> Auto<TDestination>(IEnumerable<object> source) where TDestination : class, new()
        {
            var destination = new List<TDestination>();

            // A null sequence yields an empty list, never null.
            if (source is null) return await Task.FromResult(destination);

            var enumerator = source.GetEnumerator();

            List<Task<TDestination>> tasks = new();
            while (enumerator.MoveNext())
            {
                var mappingObjectInstance = Activator.CreateInstance<TDestination>();
                tasks.Add(Auto<TDestination>(enumerator.Current, mappingObjectInstance));
            }
            // Task.WhenAll returns results in the order the tasks were added, so item i of the
            // output maps item i of the input.
            destination = (await Task.WhenAll(tasks)).ToList();


            return await Task.FromResult(destination);
        }

        public static async Task<TDestination?> Auto<TDestination>(object source, TDestination? destination = null) where TDestination : class, new()
        {
            // A null source returns the destination as passed, which may itself be null.
            if (source is null) return await Task.FromResult(destination);

            destination ??= Activator.CreateInstance<TDestination>();

            PropertyInfo[] sourceInfos = source.GetType().GetProperties();


            foreach (var sourceInfo in sourceInfos)
            {
                // The lookup uses the runtime type, so recursive calls with a dynamic generic
                // argument still find the real properties.
                var destinationInfo = destination.GetType().GetProperty(sourceInfo.Name);

                if (destinationInfo == null) continue;

                if ((sourceInfo.GetCustomAttributes(typeof(NotMappedAttribute), true)).Any() || (destinationInfo.GetCustomAttributes(typeof(NotMappedAttribute), true)).Any())
                {
                    continue;
                }
                var value = sourceInfo.GetValue(source, null);
                if (value.IsNullOrEmpty())
                {
                    // Only Nullable<T> targets are cleared: an int? property becomes null, while a
                    // string or other reference-type property keeps whatever value it already had.
                    if (destinationInfo.PropertyType.IsGenericType &&
                         destinationInfo.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        destinationInfo.SetValue(destination, null);
                    continue;
                }
                if (destinationInfo.PropertyType == sourceInfo.PropertyType)
                {
                    // Direct assignment shares reference-type values between source and
                    // destination rather than copying them.
                    destinationInfo.SetValue(destination, value);
                }
                else if (sourceInfo.PropertyType.IsEnumerableCustomObjectType() && destinationInfo.PropertyType.IsEnumerableCustomObjectType())
                {
                    // The destination's first generic argument, such as AddressDto for
                    // List<AddressDto>, sets the item type of the rebuilt list.
                    Type? collectionItemType = destinationInfo.PropertyType.GetGenericArguments()[0];
                    if (collectionItemType == null) continue;

                    var tempList = (IList?)Activator.CreateInstance(typeof(List<>).MakeGenericType(collectionItemType));
                    IEnumerator? enumerator = ((IEnumerable)value).GetEnumerator();


                    if (enumerator == null || tempList == null) continue;

                    if (collectionItemType.IsCustomObjectType())
                        while (enumerator.MoveNext())
                        {
                            var mappingObjectInstance = Activator.CreateInstance(collectionItemType);
                            if (mappingObjectInstance == null)
                            {
                                continue;
                            }
                            tempList.Add(await Auto<dynamic>(enumerator.Current, mappingObjectInstance));
                        }

                    // The new list replaces the destination's collection instead of adding to it.
                    destinationInfo.SetValue(destination, tempList);
                }
                else if (destinationInfo.PropertyType.IsCustomObjectType() && sourceInfo.PropertyType.IsCustomObjectType())
                {
                    // Nested objects are always mapped into a new instance, which replaces any
                    // object the destination property already held.
                    object mappingObjectInstance = Activator.CreateInstance(destinationInfo.PropertyType);

                    if (mappingObjectInstance == null)
                    {
                        continue;
                    }

                    dynamic result = await Auto<dynamic>(value, mappingObjectInstance);
                    destinationInfo.SetValue(destination, result);
                }
                else
                {
                    continue;
                }
            }
            return await Task.FromResult(destination);

        }
    }
}
