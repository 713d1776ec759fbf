namespace LantaLin;

/// <summary>A page of the main window that can redraw itself from the model.</summary>
internal interface IPage
{
    /// <summary>
    /// Redraws from the current model; it may run often, so repeated calls must be harmless.
    /// </summary>
    void Refresh();
}
