namespace BelviNex
{
    /// <summary>
    /// The vanilla crafting station a piece is built at; TableMapper resolves it.
    /// </summary>
    internal enum StationTarget
    {
        Workbench,
        Stonecutter
    }
}
