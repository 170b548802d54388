/*
 * Loads a user's compiled C# project into a fresh collectible AssemblyLoadContext, finds its
 * single Model subclass, initializes it, restores saved signal values from a JSON file next to the
 * project, and hands the result to RigSession. LoadProject is the entry point: it reads the target
 * framework from the .csproj, finds the Debug output DLL, runs code generation, tears down any
 * previous LiveReloadService and context, then loads, starts watching and activates.
 * LiveReloadService calls back into Load, Unload and ActivateAssembly on each rebuild. Assemblies
 * run from temp shadow copies, so dotnet build can overwrite the bin output while they are loaded.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Rig.Plugin
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Loader;
    using System.Xml.Linq;
    using Rhino;
    using Rhino.PlugIns;
    using Rhino.UI;
    using UI;

    internal sealed class ProjectLoader : IDisposable
    {
        /// <summary>
        /// LoadProject refuses to run once today's date is past this value.
        /// </summary>
        public static readonly DateTime BetaExpiration = new(2026, 12, 31);

        static readonly ILogger<ProjectLoader> Log = Rig.Logging.Log.For<ProjectLoader>();
        /// <summary>
        /// Owned here; disposed at the next LoadProject and in Dispose.
        /// </summary>
        private LiveReloadService _liveReloadService;
        private readonly RigSession _session;
        private readonly RigPlugIn _plugin;

        /// <summary>
        /// Load assigns a new context on every call; Unload unloads it and clears the field.
        /// </summary>
        private AssemblyLoadContext _loadContext;

        /// <summary>
        /// Set by LoadProject and read by GetJsonPath; both stay null until a project passes the
        /// output-assembly check.
        /// </summary>
        public string ActiveProjectDirectory { get; private set; }
        public string ActiveRootNamespace { get; private set; }
        public LiveReloadService ActiveLiveReloadService => _liveReloadService;

        public ProjectLoader(RigPlugIn plugin, RigSession session)
        {
            _plugin = plugin;
            _session = session;
        }

        /// <summary>
        /// Returns false after logging on each failure path; exceptions are caught and logged, so
        /// none reach the caller.
        /// </summary>
        public bool LoadProject(string filename, RhinoDoc doc)
        {
            try
            {
                // Compares the date part only, so loading is refused from the day after the
                // expiration date.
                if (DateTime.Now.Date > BetaExpiration)
                {
                    Log.LogError("This beta version of Rig expired on {Date:dd-MMM-yyyy}. Please download a newer version.", BetaExpiration);
                    return false;
                }

                // For C:\p\Foo.3dm: projectDir is C:\p, projectName is Foo, the project file is
                // C:\p\Foo.csproj and the DLL name is Foo.dll.
                var projectDir = Path.GetDirectoryName(filename);
                var projectName = Path.GetFileNameWithoutExtension(filename);
                var assemblyName = projectName + ".dll";
                var csprojPath = Path.Combine(projectDir, projectName + ".csproj");

                Log.LogInformation("Reading file \"{Path}\"", csprojPath);
                // Lets Rhino process pending messages so the log line appears before the slow
                // steps that follow.
                RhinoApp.Wait();

                // Null covers both a missing .csproj and a .csproj with neither framework element.
                var targetFramework = GetTargetFrameworkFromProject(projectDir, projectName);
                if (targetFramework == null)
                {
                    Log.LogError("No .csproj file found or no <TargetFramework> defined in: {Directory}", projectDir);
                    return false;
                }

                // Only the Debug configuration is looked for, e.g. C:\p\bin\Debug\net8.0\Foo.dll.
                // Nothing is built here, so the DLL must already exist.
                var fullDllPath = Path.Combine(projectDir, "bin", "Debug", targetFramework, assemblyName);
                if (!File.Exists(fullDllPath))
                {
                    Log.LogError("Output assembly not found: {Path}. Please build the project first.", fullDllPath);
                    return false;
                }

                Log.LogInformation("Loading model from \"{Path}\"", fullDllPath);
                RhinoApp.Wait();

                // Set before activation because GetJsonPath reads these values inside
                // ActivateAssembly.
                ActiveProjectDirectory = projectDir;
                ActiveRootNamespace = projectName;

                Generation.DocumentCodeGenerator.Generate(doc, projectDir, projectName);

                // Dispose old live-reload service before swapping
                _liveReloadService?.Dispose();

                // Unload any previous user assembly
                Unload();

                // Create service (reads/shadow-copies)
                _liveReloadService = new LiveReloadService(fullDllPath, projectDir, doc, this);

                // Goes back through this object's Load, which creates the new context and loads a
                // shadow copy.
                var assembly = _liveReloadService.LoadAssembly();

                if (assembly == null)
                    return false;

                // Watching starts before activation, so a project whose Model fails to activate
                // can still be fixed and rebuilt.
                _liveReloadService.StartWatching();

                if (!ActivateAssembly(assembly, doc, isReload: false))
                    return false;

                Log.LogInformation("Project loaded and running: {Name}", projectName);

                var panelType = typeof(RigPanel);
                try
                {
                    // A registration failure is only logged; the panel is still opened.
                    Panels.RegisterPanel(_plugin, panelType, "Rig",
                        Assembly.GetExecutingAssembly(), "Rig.EmbeddedResources.rig.ico", PanelType.PerDoc);
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Failed to register Rig panel");
                }
                Panels.OpenPanel(panelType);

                return true;
            }
            catch (ReflectionTypeLoadException ex)
            {
                Log.LogError("Import failed: {Message}", ex.Message);
                foreach (var loaderEx in ex.LoaderExceptions)
                    Log.LogError("Loader exception: {Message}", loaderEx.Message);
                return false;
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Import failed");
                return false;
            }
        }

        /// <summary>
        /// Needs exactly one non-abstract type assignable to Model, e.g. it fails when two are
        /// found and lists their names. GetTypes can throw; callers catch.
        /// </summary>
        public bool ActivateAssembly(Assembly assembly, RhinoDoc doc, bool isReload)
        {
            var types = assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(Model).IsAssignableFrom(t))
                .ToArray();

            if (types.Length == 0)
            {
                Log.LogError("No Model implementation found in assembly: {Name}", assembly.GetName().Name);
                return false;
            }
            if (types.Length > 1)
            {
                Log.LogError("Multiple Model implementations found in assembly {Name}: {Types}. Exactly one is required.",
                    assembly.GetName().Name,
                    string.Join(", ", types.Select(t => t.FullName)));
                return false;
            }

            var modelType = types[0];
            // The Model type needs a public parameterless constructor, or Activator throws.
            var model = (Model)Activator.CreateInstance(modelType);
            var (serviceProvider, rootType, controlsType) = model.Initialize(doc);
            // GetRequiredService throws if the model's provider registers no SignalStore. The path
            // passed is null when no project directory or namespace is set.
            serviceProvider.GetRequiredService<SignalStore>().Load(GetJsonPath());
            _session.Activate(model, serviceProvider, rootType, controlsType, doc, isReload);
            return true;
        }

        /// <summary>
        /// For C:\p and Foo this gives C:\p\Foo.json; null when either value is empty.
        /// </summary>
        private string GetJsonPath()
        {
            if (!string.IsNullOrEmpty(ActiveProjectDirectory) && !string.IsNullOrEmpty(ActiveRootNamespace))
            {
                return Path.Combine(ActiveProjectDirectory, ActiveRootNamespace + ".json");
            }
            return null;
        }

        /// <summary>
        /// The context's base path is the DLL's folder and is used for dependency fallback. The
        /// context's name carries a new GUID. Returns null after logging on failure; _loadContext
        /// is replaced even then.
        /// </summary>
        public Assembly Load(string assemblyPath)
        {
            try
            {
                // Fresh ALC each time — no state to leak
                _loadContext = new SharedDepsLoadContext(
                    Path.GetDirectoryName(assemblyPath),
                    $"RigHotReload-{Guid.NewGuid()}");

                // Copy to temp to avoid file locking
                var runPath = ShadowCopy(assemblyPath);

                // Loading the temp copy leaves the bin DLL unlocked for the next build.
                return _loadContext.LoadFromAssemblyPath(runPath);
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "[ProjectLoader] Failed to load assembly");
                return null;
            }
        }

        public void Unload()
        {
            // Unloading a collectible context only begins once this is called; the memory is freed
            // after nothing references its assemblies anymore.
            _loadContext?.Unload();
            _loadContext = null;
        }

        public void Dispose()
        {
            _liveReloadService?.Dispose();
            Unload();
        }


        /// <summary>
        /// Polls every 100 ms by opening the file for reading with read sharing, e.g. about 30
        /// tries for 3000 ms. Only IOException counts as "not ready"; other exceptions propagate. A
        /// timeout of zero or less returns false without trying.
        /// </summary>
        public static bool WaitForFileReady(string path, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);

            while (DateTime.UtcNow < end)
            {
                try
                {
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    return true;
                }
                catch (IOException)
                {
                    // still locked
                    System.Threading.Thread.Sleep(100);
                }
            }

            return false;
        }

        public static string ShadowCopy(string assemblyPath)
        {
            // Every call makes a new GUID-named folder under %TEMP%/RigHotReload, so copies never
            // collide; these folders are not removed here.
            var tempDir = Path.Combine(Path.GetTempPath(), "RigHotReload", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);

            var dllName = Path.GetFileName(assemblyPath);
            // The .pdb is copied next to the DLL, when present, so the runtime can find symbols
            // for the copy.
            var pdbPath = Path.ChangeExtension(assemblyPath, ".pdb");
            var tempDll = Path.Combine(tempDir, dllName);

            File.Copy(assemblyPath, tempDll, overwrite: true);

            if (File.Exists(pdbPath))
            {
                var tempPdb = Path.Combine(tempDir, Path.GetFileName(pdbPath));
                File.Copy(pdbPath, tempPdb, overwrite: true);
            }

            return tempDll;
        }


        /// <summary>
        /// Reads the .csproj to extract the target framework (e.g., net8.0).
        /// </summary>
        public static string GetTargetFramework(string projectDirectory, string projectName = null)
        {
            return GetTargetFrameworkFromProject(projectDirectory, projectName);
        }

        private static string GetTargetFrameworkFromProject(string projectDirectory, string projectName)
        {
            // Searches the top folder only. With a null projectName the pattern is "*.csproj", and
            // the first match is used.
            var csprojFiles = Directory.GetFiles(projectDirectory, (projectName ?? "*") + ".csproj", SearchOption.TopDirectoryOnly);
            if (csprojFiles.Length == 0) return null;

            try
            {
                var doc = XDocument.Load(csprojFiles[0]);

                // Single target framework
                var tfElement = doc.Descendants("TargetFramework").FirstOrDefault();
                // Descendants matches only elements without an XML namespace, as in SDK-style
                // project files; the single TargetFramework element wins over TargetFrameworks.
                var tf = tfElement?.Value?.Trim();
                if (!string.IsNullOrEmpty(tf))
                    return tf;

                // Multi-target framework — grab the first one
                var tfsElement = doc.Descendants("TargetFrameworks").FirstOrDefault();
                var tfs = tfsElement?.Value?.Trim();
                if (!string.IsNullOrEmpty(tfs))
                {
                    // "net48; net8.0-windows;" splits into net48 and net8.0-windows, and
                    // net8.0-windows is chosen. The check goes in list order, so "net6.0;net8.0"
                    // gives net6.0.
                    var frameworks = tfs.Split(';')
                        .Select(f => f.Trim())
                        .Where(f => !string.IsNullOrWhiteSpace(f))
                        .ToArray();

                    // Prefer net8.0 if available, otherwise take first
                    var preferred = frameworks.FirstOrDefault(f => f.StartsWith("net8")
                                                                   || f.StartsWith("net7")
                                                                   || f.StartsWith("net6"));
                    if (preferred == null)
                        preferred = frameworks.FirstOrDefault();

                    if (!string.IsNullOrEmpty(preferred))
                        return preferred;
                }
            }
            catch (Exception ex)
            {
                // Parse errors are logged and the method falls through to return null.
                Log.LogError("Warning: Failed to parse .csproj for TargetFramework: {Message}", ex.Message);
            }

            return null;
        }

        #region private classes

        /// <summary>
        /// Collectible so that Unload can release the user assembly and its dependencies.
        /// </summary>
        private sealed class SharedDepsLoadContext : AssemblyLoadContext
        {
            private readonly string _basePath;

            public SharedDepsLoadContext(string basePath, string name)
                : base(name, isCollectible: true)
            {
                _basePath = basePath;
            }

            /// <summary>
            /// Every dependency is first requested from the default context, so shared assemblies
            /// the plugin already has are reused instead of being loaded a second time here.
            /// </summary>
            protected override Assembly Load(AssemblyName assemblyName)
            {
                try
                {
                    // Load Rig and other shared framework assemblies from the default ALC so that they inherit the Rig plugin's visibility
                    return Default.LoadFromAssemblyName(assemblyName);
                }
                catch (Exception ex)
                {
                    Log.LogDebug("[ProjectLoader] {AssemblyName} not in default context, loading from output folder: {Message}", assemblyName.Name, ex.Message);
                    // Falls back to <basePath>/<Name>.dll, also shadow-copied. Returning null when
                    // that file is missing leaves resolution to the runtime's default behavior.
                    var candidate = Path.Combine(_basePath, assemblyName.Name + ".dll");
                    if (File.Exists(candidate))
                        return LoadFromAssemblyPath(ShadowCopy(candidate));
                    return null;
                }
            }
        }

        #endregion
    }
}
