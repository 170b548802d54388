// Stand-in for RhinoCommon's RhinoDoc and RhinoApp, written for Rig's build and the stand-in host
// (stubs/Rhino): documents hold their tables and raise Rhino's document events; RhinoApp is the
// command line, the queue of work for the host's loop, and its Idle event. Not Rhino's SDK.
using System.Collections.Concurrent;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public sealed class RhinoDoc
{
    private static uint s_lastSerialNumber;

    private RhinoDoc(string path)
    {
        Path = path;
        RuntimeSerialNumber = Interlocked.Increment(ref s_lastSerialNumber);
        Objects = new ObjectTable(this);
    }

    public static RhinoDoc ActiveDoc { get; private set; }

    public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
    public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;
    public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
    /// <summary>The stand-in has no undo, so nothing is ever undeleted.</summary>
    public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject { add { } remove { } }
    public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
    public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;

    public string Path { get; }
    public uint RuntimeSerialNumber { get; }
    public double ModelAbsoluteTolerance { get; set; } = 0.001;
    public double ModelAngleToleranceDegrees { get; set; } = 1.0;

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; } = new();
    public MaterialTable Materials { get; } = new();
    public InstanceDefinitionTable InstanceDefinitions { get; } = new();
    public NamedViewTable NamedViews { get; } = new();
    public NamedConstructionPlaneTable NamedConstructionPlanes { get; } = new();
    public GroupTable Groups { get; } = new();
    public DimStyleTable DimStyles { get; } = new();
    public LinetypeTable Linetypes { get; } = new();
    public HatchPatternTable HatchPatterns { get; } = new();
    public StringTable Strings { get; } = new();
    public ViewTable Views { get; } = new();

    /// <summary>A new document that is not made active and raises no event.</summary>
    public static RhinoDoc CreateHeadless(string file3dmTemplatePath) => new RhinoDoc(null);

    /// <summary>Opens the document at that path (the stand-in reads no .3dm: it starts empty), makes it active
    /// and raises EndOpenDocument.</summary>
    public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
    {
        wasAlreadyOpen = ActiveDoc?.Path == filePath;
        if (wasAlreadyOpen) return ActiveDoc;
        var doc = ActiveDoc = new RhinoDoc(filePath);
        EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc, filePath));
        return doc;
    }

    /// <summary>Raises EndSaveDocument (the stand-in writes no .3dm).</summary>
    public bool Save()
    {
        EndSaveDocument?.Invoke(null, new DocumentSaveEventArgs(this));
        return true;
    }

    internal static void OnAddRhinoObject(RhinoDoc doc, RhinoObject obj)
        => AddRhinoObject?.Invoke(doc, new RhinoObjectEventArgs(obj));

    internal static void OnDeleteRhinoObject(RhinoDoc doc, RhinoObject obj)
        => DeleteRhinoObject?.Invoke(doc, new RhinoObjectEventArgs(obj));

    internal static void OnReplaceRhinoObject(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject)
        => ReplaceRhinoObject?.Invoke(doc, new RhinoReplaceObjectEventArgs(oldObject, newObject));

    internal static void OnModifyObjectAttributes(RhinoDoc doc, RhinoObject obj, ObjectAttributes oldAttributes)
        => ModifyObjectAttributes?.Invoke(doc, new RhinoModifyObjectAttributesEventArgs(obj, oldAttributes));
}

public class DocumentOpenEventArgs : EventArgs
{
    internal DocumentOpenEventArgs(RhinoDoc document, string fileName)
    {
        Document = document;
        FileName = fileName;
    }

    public RhinoDoc Document { get; }
    public string FileName { get; }
}

public class DocumentSaveEventArgs : EventArgs
{
    internal DocumentSaveEventArgs(RhinoDoc document) => Document = document;

    public RhinoDoc Document { get; }
}

public static class RhinoApp
{
    // The command line is the process's standard output, whatever Console.Out is set to.
    private static readonly TextWriter s_commandLine =
        TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
    private static readonly ConcurrentQueue<Action> s_uiWork = new();
    private static readonly BlockingCollection<string> s_typedLines = new();
    private static readonly Queue<string> s_scriptTokens = new();
    private static readonly List<string> s_captured = new();

    public static event EventHandler Idle;

    public static bool CommandWindowCaptureEnabled { get; set; }

    public static void WriteLine(string message)
    {
        s_commandLine.WriteLine(message);
        if (!CommandWindowCaptureEnabled) return;
        lock (s_captured) s_captured.Add(message);
    }

    public static string[] CapturedCommandWindowStrings(bool clearBuffer)
    {
        lock (s_captured)
        {
            var lines = s_captured.ToArray();
            if (clearBuffer) s_captured.Clear();
            return lines;
        }
    }

    /// <summary>Runs the work queued for the UI thread, as Rhino's message pump does.</summary>
    public static void Wait()
    {
        while (s_uiWork.TryDequeue(out var action)) action();
    }

    public static void InvokeOnUiThread(Action action) => s_uiWork.Enqueue(action);

    /// <summary>A line typed at the command line.</summary>
    public static void SendKeystrokes(string characters, bool appendReturn) => s_typedLines.Add(characters);

    /// <summary>Runs a command line: the command named by its first word, whose prompts take the words that follow.</summary>
    public static bool RunScript(string script, bool echo)
    {
        var tokens = script.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0 || !Command.Registered.TryGetValue(tokens[0], out var command)) return false;
        if (echo) WriteLine("Command: " + script);
        s_scriptTokens.Clear();
        foreach (var token in tokens.Skip(1)) s_scriptTokens.Enqueue(token);
        try
        {
            return command.RunCommand(RhinoDoc.ActiveDoc, RunMode.Interactive) == Result.Success;
        }
        finally
        {
            s_scriptTokens.Clear();
        }
    }

    /// <summary>The answer to a prompt: the next word of the running command line, else the next typed line.</summary>
    internal static string ReadAnswer()
        => s_scriptTokens.TryDequeue(out var token) ? token : s_typedLines.Take().Trim();

    /// <summary>The host's loop takes typed lines here.</summary>
    internal static bool TryTakeTypedLine(out string line, int millisecondsTimeout)
        => s_typedLines.TryTake(out line, millisecondsTimeout);

    /// <summary>The host's loop raises Idle once a turn.</summary>
    internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
}
