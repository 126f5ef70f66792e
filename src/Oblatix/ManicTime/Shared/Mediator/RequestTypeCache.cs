/*
 * Scans the loaded non-dynamic assemblies once for types marked with UiRequestAttribute and maps
 * each type name to its type; when two types share a name, the first one found wins.
 */
using System.Reflection;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>The request types marked with UiRequestAttribute in the loaded assemblies, by type name.</summary>
public class RequestTypeCache
{
    /// <summary>
    /// Built on the first GetType call, so assemblies loaded after that call are never searched.
    /// </summary>
    private readonly Lazy<Dictionary<string, Type>> _types = new(() => AppDomain.CurrentDomain.GetAssemblies()
        .Where(assembly => !assembly.IsDynamic)
        .SelectMany(assembly =>
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // When some types fail to load, the array holds nulls for them; OfType keeps only
                // the types that did load.
                return e.Types.OfType<Type>().ToArray();
            }
        })
        .Where(type => type.GetCustomAttribute<UiRequestAttribute>() != null)
        .GroupBy(type => type.Name)
        .ToDictionary(group => group.Key, group => group.First()));

    /// <summary>Null for an unknown name.</summary>
    public Type? GetType(string requestName) => _types.Value.GetValueOrDefault(requestName);
}
