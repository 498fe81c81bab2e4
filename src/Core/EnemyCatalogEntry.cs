namespace RTEditor.Core
{
    /// <summary>
    /// Entrada de catálogo de inimigos com seus valores padrão.
    /// </summary>
    public sealed record EnemyCatalogEntry(
        string Name,
        string Category,
        byte Type,
        byte DefaultInitState,
        byte DefaultParam2,
        byte DefaultParam3,
        int HitPoints,
        string Description);
}
