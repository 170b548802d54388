using System.Collections.Generic;

using Microsoft.Extensions.Logging;

using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

using Rig.Logging;

namespace Rig.Rendering;

/// <summary>
/// Manages the synchronisation between Rig <see cref="Part"/> instances
/// and their Rhino document object representations.  Name, display
/// colour, and user-strings are carried on the Rhino object via
/// <see cref="ObjectAttributes"/>.
/// </summary>
internal class DocumentManager
{
	/// <summary>
	/// Every added object carries this user string, so RemoveAllDocumentObjects also finds managed
	/// objects that _docIds no longer holds.
	/// </summary>
	private const string ManagedObjectKey = "Rig.Managed";
	readonly ILogger _log = Rig.Logging.Log.ForCategory("DocumentManager");

	public void AddToDocument(RhinoDoc doc, Part part, RenderTarget output)
	{
		var id = AddCore(doc, part, output);

		// An empty id means nothing was added, so a part without geometry gets no entry.
		if (id != System.Guid.Empty)
		{
			_docIds[part] = id;
		}
	}

	/// <summary>
	/// Removes any previously managed document object for this component
	/// and re-adds based on the current output policy.
	/// </summary>
	public void Replace(RhinoDoc doc, Part part, RenderTarget output)
	{
		// The old object is removed before re-adding. If the part now has no geometry, it ends up
		// with no object at all.
		if (_docIds.TryGetValue(part, out var oldId) && oldId != System.Guid.Empty)
		{
			DeleteManaged(doc, oldId);
			_docIds.Remove(part);
		}

		AddToDocument(doc, part, output);
	}

	private System.Guid AddCore(RhinoDoc doc, Part part, RenderTarget output)
	{
		GeometryBase geometry = null;

		// A throwing Geometry getter is logged and treated like missing geometry.
		try
		{
			geometry = part.Geometry?.Value;
		}
		catch (System.Exception ex)
		{
			_log.LogError(ex, "Failed to get Geometry on {TypeName}", part.GetType().Name);
		}

		if (geometry == null)
		{
			return System.Guid.Empty;
		}

		var attrs = ResolveAttributes(part);

		// Apply component transform if present
		var transform = part.Transform?.Value;
		GeometryBase docGeometry;
		// Transform modifies geometry in place, so a copy is transformed and the part's own
		// geometry stays untouched.
		if (transform.HasValue && transform.Value.IsValid && transform.Value != Transform.Identity)
		{
			docGeometry = geometry.Duplicate();
			docGeometry.Transform(transform.Value);
		}
		else
		{
			docGeometry = geometry;
		}

		// Reference objects are not saved with the document file.
		bool reference = output == RenderTarget.Reference;

		var id = doc.Objects.Add(docGeometry, attrs, null, reference);

		_log.LogDebug("[DocumentManager] Added '{Name}' to document (reference={IsReference}, id={Id})",
			attrs.Name, reference, id);

		return id;
	}

	/// <summary>
	/// Builds <see cref="ObjectAttributes"/> from the component's attributes,
	/// defaulting the name and tagging the object as managed.
	/// </summary>
	private static ObjectAttributes ResolveAttributes(Part part)
	{
		// Duplicated so that setting the name and the tag never alters the part's own attributes.
		ObjectAttributes attrs = part.Attributes?.Value?.Duplicate() ?? new ObjectAttributes();

		// Override name from the component if we have one and the attributes don't specify one.

		if (string.IsNullOrEmpty(attrs.Name))
		{
			attrs.Name = part.GetType().Name;
		}

		// Tag the object
		attrs.SetUserString(ManagedObjectKey, "1");

		return attrs;
	}

	/// <summary>
	/// Removes the managed document object for this component.
	/// </summary>
	public void Delete(RhinoDoc doc, Part part)
	{
		if (!_docIds.TryGetValue(part, out var id) || id == System.Guid.Empty)
		{
			return;
		}

		DeleteManaged(doc, id);
		_docIds.Remove(part);
	}

	/// <summary>
	/// Updates display attributes (name and colour) on the existing managed
	/// document object without changing its underlying geometry.
	/// </summary>
	public void ModifyAttributes(RhinoDoc doc, Part part)
	{
		if (!_docIds.TryGetValue(part, out var id) || id == System.Guid.Empty)
		{
			return;
		}

		var attrs = ResolveAttributes(part);

		// Parts without a tracked object are skipped. The final argument makes the change quietly.
		doc.Objects.ModifyAttributes(id, attrs, true);
	}

	/// <summary>
	/// Removes all Rig-managed objects from the Rhino document, both
	/// those tracked by <see cref="_docIds"/> and any that were left
	/// behind (e.g. after a session was reopened).
	/// </summary>
	public void RemoveAllDocumentObjects(RhinoDoc doc)
	{
		// Hidden, locked and reference objects are included, so every managed object is found.
		var settings = new ObjectEnumeratorSettings
		{
			HiddenObjects = true,
			LockedObjects = true,
			NormalObjects = true,
			ReferenceObjects = true
		};

		// Materialised before deleting, so the object table is not modified while being
		// enumerated.
		var toRemove = doc.Objects.GetObjectList(settings)
			.Where(o => o.Attributes.GetUserString(ManagedObjectKey) != null)
			.ToList();

		foreach (var obj in toRemove)
		{
			DeleteManaged(doc, obj);
		}

		_docIds.Clear();
	}

	private void DeleteManaged(RhinoDoc doc, System.Guid id)
	{
		if (id == System.Guid.Empty)
		{
			return;
		}

		DeleteManaged(doc, doc.Objects.FindId(id));
	}

	private void DeleteManaged(RhinoDoc doc, RhinoObject obj)
	{
		if (obj is null)
		{
			return;
		}

		// Failures are only logged at debug level and never thrown to the caller.
		try
		{
			if (doc.Objects.Delete(obj, true))
			{
				// Deleted normally.

				return;
			}

			// Hard-purge as fallback if normal delete returns false

			if (!doc.Objects.Purge(obj))
			{
				_log.LogDebug("[DocumentManager] Could not remove object {Id}", obj.Id);
			}
		}
		catch (System.Exception ex)
		{
			_log.LogDebug(ex, "[DocumentManager] Error removing object {Id}", obj.Id);
		}
	}

	/// <summary>
	/// Keyed by instance, so two parts that compare equal still keep separate objects.
	/// </summary>
	private readonly Dictionary<Part, System.Guid> _docIds = new(ReferenceComparer<Part>.Instance);
}
