using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Rig;

/// <summary>
/// The application plane — template/data/spatial view of a Rhino document.
///
/// Derive a subclass; build your object graph in <see cref="Configure"/>; retrieve the
/// root handle and UI component from the DI container.
///
/// <code>
/// class MyModel : Model
/// {
///     protected override void Configure(ModelBuilder builder)
///     {
///         builder.Root&lt;MyRoot&gt;();
///         builder.Controls&lt;MyControls&gt;();  // optional — auto-registers as Controls singleton
///     }
/// }
/// </code></summary>
public abstract class Model
{
    /// <summary>
    /// Called once to build the object graph. Declare your root via <see cref="ModelBuilder.Root{T}"/>
    /// and optionally your UI via <see cref="ModelBuilder.Controls{T}"/>.
    /// </summary>
    protected abstract void Configure(ModelBuilder builder);

    /// <summary>
    /// Minimum log level the model initializes. Defaults to Information.
    /// Override as Debug/Trace when diagnosing; Trace produces high volume.
    /// </summary>
    protected virtual LogLevel MinimumLogLevel => LogLevel.Information;

    /// <summary>The root document, available after initialization.</summary>
    protected Rhino.RhinoDoc Document { get; private set; } = null!;

    /// <summary>The DI container for the active document.</summary>
    protected IServiceProvider Services { get; private set; } = null!;

    /// <summary>Called after the document becomes active. Runs after Configure and Rebuild.</summary>
    public virtual void OnActivated() { }

    /// <summary>Called after a file reload and rebuild completes.</summary>
    public virtual void OnReloaded() { }

    /// <summary>Called after every rebuild. Use for model-specific post-rebuild logic.</summary>
    public virtual void OnRebuilt() { }

    /// <summary>
    /// Entry point called when a document becomes active.
    /// Runs <see cref="Configure"/>, registers components via DI, and returns the
    /// service provider, root type, and UI type.
    /// </summary>
    internal (IServiceProvider Services, Type RootType, Type? ControlsType) Initialize(Rhino.RhinoDoc doc)
    {
        // Set before Configure so Configure can read Document.
        Document = doc!;
        var rigBuilder = new ModelBuilder();
        // Configure runs before the framework registrations below, so for a single resolve these
        // later ObjectChangeHub and RhinoDoc registrations win.
        Configure(rigBuilder);
        rigBuilder.Services.AddSingleton<ObjectChangeHub>();
        rigBuilder.Services.AddSingleton(doc!);
        rigBuilder.Services.AddLogging(loggingBuilder =>
        {
            // A level set on the builder inside Configure overrides the MinimumLogLevel property.
            var minimumLogLevel = rigBuilder.Logging.MinimumLevel ?? MinimumLogLevel;
            loggingBuilder.SetMinimumLevel(minimumLogLevel);
            foreach (var configureAction in rigBuilder.Logging.ConfigureActions)
                configureAction(loggingBuilder);
        });

        if (rigBuilder.MainComponentType is null)
            throw new InvalidOperationException(
                "No root component was configured. Call builder.Root<TComponent>() inside Configure.");

        // Runs after Configure and skips types already registered, so explicit registrations keep
        // their lifetimes.
        rigBuilder.AutoRegisterComponents();
        rigBuilder.AutoRegisterNamedObjects(doc!);
        // SignalStore needs the PersistTypes list captured at Configure() time, so
        // it's registered as a factory closure rather than via Activator.
        rigBuilder.Services.AddSingleton(sp => new SignalStore(sp, rigBuilder.PersistTypes));

        // Registrations added to the collection after this point are not seen by the provider.
        var provider = rigBuilder.Services.BuildServiceProvider();
        Services = provider;

        // The same level goes to the provider's static filter, since the default Log factory
        // passes every level through.
        Logging.RigLoggerProvider.MinimumLevel = rigBuilder.Logging.MinimumLevel ?? MinimumLogLevel;
        // From here Log uses the container's factory and does not dispose it on the next swap.
        Logging.Log.UseFactory(provider.GetRequiredService<ILoggerFactory>());

        return (provider, rigBuilder.MainComponentType, rigBuilder.MainControlsType);
    }
}
