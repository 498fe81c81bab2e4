namespace RTEditor.Core
{
    /// <summary>
    /// Entrada de catálogo de objetos/portas/sinais.
    /// </summary>
    public sealed record ObjectCatalogEntry(
        string Name,
        string Category,
        byte Type,
        byte DefaultSubtype,
        byte DefaultFloorPlane,
        bool AlsoPlaceSign,
        byte SignType,
        string Description);
}
