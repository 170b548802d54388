/*
 * Sends a list of parts either to a viewport preview conduit or into the document as objects,
 * depending on DefaultOutputMode. In preview mode it feeds the parts to a single lazily created
 * conduit and skips the update when nothing changed. In other modes it removes the preview and
 * adds, replaces or deletes document objects through a DocumentManager; a null mode only removes
 * the preview.
 */
using System.Diagnostics;
using Rhino;
using Rhino.DocObjects;
using Microsoft.Extensions.Logging;
using Rig.Logging;

namespace Rig.Rendering;

internal class Renderer
{
    private PreviewConduit _previewConduit;
    private readonly DocumentManager _documentManager = new();
    private readonly ILogger _log = Log.ForCategory("Renderer");

    public RenderTarget? DefaultOutputMode { get; set; } = RenderTarget.Preview;

    /// <summary>
    /// A null dirty set means a full pass. A non-null set makes the pass incremental, with removed
    /// listing parts that no longer exist.
    /// </summary>
    public void Render(RhinoDoc doc, IReadOnlyList<Part> parts, HashSet<Part> dirty = null, Part[] removed = null)
    {
        var sw = Stopwatch.StartNew();
        bool incremental = dirty != null;
        int docPlaced = 0;

        if (DefaultOutputMode == RenderTarget.Preview)
        {
            // The Any call runs only when dirty is non-null, because of short-circuiting. With
            // nothing dirty and nothing removed, the conduit keeps its previous items. Removed
            // parts need no separate handling here because SetItems rebuilds only from parts.
            bool needsPreviewUpdate = dirty == null
                || (removed != null && removed.Length > 0)
                || parts.Any(dirty.Contains);

            if (needsPreviewUpdate)
            {
                // An empty part list removes the conduit instead of leaving old geometry on
                // screen.
                if (parts.Count > 0)
                {
                    var conduit = GetOrCreatePreviewConduit();
                    conduit.SetItems(doc, parts, dirty);
                    conduit.Enabled = true;
                }
                else
                {
                    RemovePreviewConduit();
                }
            }
        }
        else if (DefaultOutputMode.HasValue)
        {
            // Switching away from preview first clears the conduit so parts are not shown twice.
            RemovePreviewConduit();
            var target = DefaultOutputMode.Value;

            if (removed != null)
            {
                foreach (var p in removed)
                {
                    _documentManager.Delete(doc, p);
                }
            }

            // A full pass adds every part. An incremental pass replaces only dirty parts and
            // leaves clean ones untouched.
            foreach (var part in parts)
            {
                if (!incremental)
                {
                    _documentManager.AddToDocument(doc, part, target);
                    docPlaced++;
                }
                else if (dirty.Contains(part))
                {
                    _documentManager.Replace(doc, part, target);
                    docPlaced++;
                }
            }
        }
        else
        {
            RemovePreviewConduit();
        }

        _log.LogDebug("[Renderer] incremental={Incremental} dirty={DirtyCount} removed={RemovedCount} doc={DocCount} {ElapsedMs}ms",
            incremental, dirty?.Count ?? 0, removed?.Length ?? 0, docPlaced, sw.ElapsedMilliseconds);
    }

    public void ModifyAttributes(RhinoDoc doc, Part part)
    {
        _documentManager.ModifyAttributes(doc, part);
    }

    public void RemoveDocumentObjects(RhinoDoc doc)
    {
        _documentManager.RemoveAllDocumentObjects(doc);
    }

    /// <summary>
    /// Redraws at once so the preview disappears; Render itself never redraws.
    /// </summary>
    public void DisablePreview(RhinoDoc doc)
    {
        RemovePreviewConduit();
        doc.Views?.Redraw();
    }

    private PreviewConduit GetOrCreatePreviewConduit()
    {
        return _previewConduit ??= new PreviewConduit() { Enabled = true };
    }

    private void RemovePreviewConduit()
    {
        if (_previewConduit == null)
        {
            return;
        }

        // Disabled before the reference is dropped so it stops drawing. A later
        // GetOrCreatePreviewConduit builds a fresh conduit with an empty cache.
        _previewConduit.Enabled = false;
        _previewConduit = null;
    }
}
