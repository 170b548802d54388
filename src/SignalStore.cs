/*
 * Saves and restores the values of Signal properties on persisted component types through a JSON
 * file. PersistableSignals resolves each listed type from the service provider and gathers its
 * public Signal<T> properties as triples, using the type name as section and the property name as
 * key. Save writes those values as invariant strings in a two-level JSON object, and Load reads
 * the same shape and converts each string back into the signal's value type.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Rig.Logging;

namespace Rig;

internal sealed class SignalStore(IServiceProvider sp,
                                  IReadOnlyList<Type> persistTypes)
{
    private static readonly ILogger<SignalStore> Log = Logging.Log.For<SignalStore>();

    public void Load(string path)
    {
        Log.LogDebug("[Persist] Load: path={Path}", path);
        // A null path or missing file leaves every signal at its current value.
        if (path is null || !File.Exists(path)) { Log.LogDebug("[Persist] Load: file not found, skipping"); return; }

        Dictionary<string, Dictionary<string, string>> stored;
        try
        {
            stored = JsonSerializer.Deserialize<
                Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path))
                ?? new();
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "[Persist] Load: failed to deserialize {Path}", path);
            // Malformed JSON is logged and ends the load before any signal is touched.
            return;
        }

        var pairs = PersistableSignals();
        Log.LogDebug("[Persist] Load: found {Count} persistable signals", pairs.Count);
        foreach (var (signal, section, key) in pairs)
        {
            // File entries without a matching signal are ignored, and signals absent from the file
            // keep their values.
            if (stored.TryGetValue(section, out var byKey) &&
                byKey.TryGetValue(key, out var raw))
            {
                SetValue(signal, raw);
                Log.LogDebug("[Persist] Load: restored {Section}.{Key} = {Value}", section, key, raw);
            }
        }
    }

    public void Save(string path)
    {
        Log.LogDebug("[Persist] Save: path={Path}", path);
        if (path is null) return;

        var pairs = PersistableSignals();
        Log.LogDebug("[Persist] Save: found {Count} persistable signals", pairs.Count);
        var stored = new Dictionary<string, Dictionary<string, string>>();

        foreach (var (signal, section, key) in pairs)
        {
            var value = GetValue(signal);
            // Null values are left out, and the whole file is rewritten, so entries not produced
            // now disappear. Example: a persisted type named Settings with a Signal<double> Width
            // holding 2.5 becomes {"Settings": {"Width": "2.5"}}.
            if (value is not null)
            {
                if (!stored.TryGetValue(section, out var byKey))
                    stored[section] = byKey = [];
                byKey[key] = TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)!;
                Log.LogDebug("[Persist] Save: {Section}.{Key} = {Value}", section, key, byKey[key]);
            }
        }

        File.WriteAllText(path, JsonSerializer.Serialize(stored,
            new JsonSerializerOptions { WriteIndented = true }));
        Log.LogDebug("[Persist] Save: wrote {Path}", path);
    }

    private List<(object signal, string componentType, string propName)> PersistableSignals()
    {
        var result = new List<(object, string, string)>();
        foreach (var type in persistTypes)
        {
            object? component;
            try
            {
                // A resolution failure or unregistered type is skipped rather than failing the
                // whole save or load.
                component = sp.GetService(type);
            }
            catch (Exception ex)
            {
                Log.LogDebug(ex, "[Persist] GetService failed for {Type}", type.Name);
                continue;
            }
            if (component is null) continue;
            // Only the simple type name is used, so types with equal names in different namespaces
            // share one section.
            var section = type.Name;
            foreach (var prop in type.GetProperties().Where(p => IsSignalType(p.PropertyType)))
            {
                object? signal;
                try
                {
                    signal = prop.GetValue(component);
                }
                catch (Exception ex)
                {
                    Log.LogDebug(ex, "[Persist] GetValue failed for {Type}.{Prop}", type.Name, prop.Name);
                    continue;
                }
                if (signal is not null) result.Add((signal, section, prop.Name));
            }
        }
        return result;
    }

    private static bool IsSignalType(Type t)
        => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Signal<>);

    /// <summary>
    /// Reading through the Value property also reports the read to the Tracker, like any other
    /// read.
    /// </summary>
    private static object? GetValue(object signal)
        => signal.GetType().GetProperty("Value")?.GetValue(signal);

    private static void SetValue(object signal, string raw)
    {
        var prop    = signal.GetType().GetProperty("Value");
        if (prop is null) return;
        try
        {
            var t       = prop.PropertyType;
            // Enums go through Enum.Parse, which accepts the name form the converter wrote; other
            // types use their converter with invariant culture, so a saved 2.5 reads back as 2.5
            // in any locale. A parse failure is logged and leaves the signal unchanged; a
            // successful set notifies subscribers if the value differs.
            var typed   = t.IsEnum ? Enum.Parse(t, raw)
                                   : TypeDescriptor.GetConverter(t).ConvertFromInvariantString(raw);
            prop.SetValue(signal, typed);
        }
        catch (Exception ex)
        {
            Log.LogDebug(ex, "[Persist] SetValue failed for key with raw value {Raw}", raw);
        }
    }
}
