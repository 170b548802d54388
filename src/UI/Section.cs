using Eto.Drawing;
using Eto.Forms;

namespace Rig.UI;

/// <summary>
/// A reusable control that displays a title with bold text and a collapsible area listing a number of sub-controls.
/// </summary>
public class Section : DynamicLayout
{
	/// <summary>
	/// The label is top-aligned so it stays level with the first line of a taller control.
	/// </summary>
	public static TableRow Row(string label, Control control)
	{
		return new TableRow
		(
			new TableCell(new Label() { Text = label, VerticalAlignment = VerticalAlignment.Top }, expand: true),
			new TableCell(control, expand: true)
		);
	}

	/// <summary>
	/// Initializes a new <see cref="Section"/> instance with a title and a collapsible area listing the given row controls.
	/// </summary>
	/// <param name="title">The title text for the section.</param>
	/// <param name="expanded">If <c>true</c>, the sub-area is initially expanded; otherwise, it is collapsed.</param>
	/// <param name="rows">The <see cref="TableRow"/>s to display in the sub-area.</param>
	public Section(string title, bool expanded, params TableRow[] rows)
	{
		DefaultSpacing = new Size(0, 2);

		var tableLayout = new TableLayout
		{
			Spacing = new Size(0, 4),
			Padding = new Padding(4)
		};

		foreach (var row in rows)
		{
			// Each row gets its own TableLayout, so column widths are sized per row rather than
			// aligned across all rows.
			var layout = new TableLayout
			{
				Spacing = new Size(4, 0)
			};

			layout.Rows.Add(row);

			tableLayout.Rows.Add(new TableRow(new TableCell(layout, expand: true)));
		}

		var contentPanel = new Panel
		{
			Content = tableLayout,
			Visible = expanded
		};

		// Header
		var systemControl = SystemColors.Control;

		// Darkens every channel of the system control colour by ten percent, so a channel of 1.0
		// becomes 0.9.
		var darkerBackground = new Color(
			systemControl.R * 0.9f,
			systemControl.G * 0.9f,
			systemControl.B * 0.9f);

		var systemFont = SystemFonts.Bold();

		var font = new Font(SystemFont.Bold, systemFont.Size + 2);

		var headerLabel = new Label
		{
			Text = (expanded ? "▼" : "▶") + " " + title,
			Font = font,
			TextColor = SystemColors.ControlText
		};

		headerLabel.MouseDown += (s, e) =>
		{
			// Toggle expanded state
			contentPanel.Visible = !contentPanel.Visible;
			// The arrow is rebuilt from the new visibility, so it always matches the panel's state
			// after each click.
			headerLabel.Text = (contentPanel.Visible ? "▼" : "▶") + " " + title;
		};

		// Wrap header in a panel with background color
		var headerPanel = new Panel
		{
			Content = headerLabel,
			BackgroundColor = darkerBackground,
			Padding = new Padding(4, 2)
		};

		// Add header and content to the layout
		AddRow(headerPanel);
		AddRow(contentPanel);
	}
}
