namespace Rig.UI;

// A model's panel content: the controls shown in the Rig panel, registered with builder.Controls<T>().
public interface IControls
{
    /// <summary>
    /// Called on every panel rebuild. Each returned control becomes one layout row.
    /// </summary>
    IEnumerable<Eto.Forms.Control> Controls();
}
