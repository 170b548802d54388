using System;
using System.Collections.Generic;

using Eto.Drawing;
using Eto.Forms;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Rhino;

using Rig.Plugin;

using Rhino.UI;

using SysPanel = Eto.Forms.Panel;

namespace Rig.UI;

/// <summary>
/// Rhino identifies the panel type by this Guid.
/// </summary>
[System.Runtime.InteropServices.Guid("d3b6b6f2-9f7a-4d4b-9c2b-1f2a6e3f8a4e")]
public class RigPanel : SysPanel
{
	public RigPanel()
	{
		// Register this panel with the plugin for lifecycle events
		RigPlugIn.Instance?.RegisterPanel(this);
	}

	private static readonly ILogger<RigPanel> _logger = Logging.Log.For<RigPanel>();

	/// <summary>
	/// Replaces the whole content. A placeholder is shown unless both a model and a document are
	/// active.
	/// </summary>
	internal void Rebuild(RigSession session)
	{
		var model = session?.ActiveModel;
		var doc = session?.ActiveDoc;

		if (model != null && doc != null)
		{
			BuildUI(session, model, doc);
		}
		else
		{
			Content = new Label { Text = "No model loaded" };
		}
	}

	private void BuildUI(RigSession session, Component model, RhinoDoc doc)
	{
		// Initialize layout pattern
		var layout = new DynamicLayout
		{
			DefaultSpacing = new Size(4, 4),
			Padding = new Padding(4)
		};

		var controls = new List<Control>();

		// Try to find convention-based controls for this model
		var allControls = FindControlsForModel(session);
		if (allControls is not null)
		{
			_logger.LogDebug("[RigPanel] Found convention controls: {Name}", allControls.GetType().Name);
			try
			{
				// A throwing Controls() is logged rather than breaking the panel. With nothing
				// collected, the placeholder appears.
				controls.AddRange(allControls.Controls());
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to build controls from {Name}", allControls.GetType().Name);
			}
		}

		// Handle case when no controls found
		if (controls.Count == 0)
		{
			Content = new Label { Text = "No controls found" };
			return;
		}

		// Add controls to layout
		foreach (var control in controls)
		{
			layout.AddRow(control);
		}

		// Add spacer to push controls to top
		layout.Add(null, yscale: true); // vertical stretch

		// Wrap in scrollable container
		Content = new Scrollable
		{
			ExpandContentWidth = true,
			ExpandContentHeight = false,
			Content = layout
		};
	}

	/// <summary>
	/// Returns null when the type is not an IControls or cannot be created. GetRequiredService
	/// throws for an unregistered type, which is logged here.
	/// </summary>
	static IControls FindControlsForModel(RigSession session)
	{
		if (session?.MainControlsType != null && typeof(IControls).IsAssignableFrom(session.MainControlsType))
		{
			try
			{
				if (session.ServiceProvider != null)
				{
					// Create instance with dependency injection support
					return (IControls)session.ServiceProvider.GetRequiredService(session.MainControlsType);
				}
				else
				{
					// Fallback: create instance without DI
					return (IControls)Activator.CreateInstance(session.MainControlsType);
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to create controls instance {FullName}", session.MainControlsType.FullName);
			}
		}

		return null;
	}
}
