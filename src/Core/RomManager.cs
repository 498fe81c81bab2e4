namespace RTEditor.Core
{
    /// <summary>
    /// Descritor de um ficheiro da ROM original.
    /// </summary>
    public sealed class RomSpec
    {
        public required string FileName { get; init; }
        public required int Size { get; init; }
        /// <summary>
        /// Checksum the file contents are compared against when loading.
        /// </summary>
        public required uint ExpectedCrc32 { get; init; }
        /// <summary>
        /// Whether the editor may write this file when saving.
        /// </summary>
        public required bool IsMutableByEditor { get; init; }
        public required string Description { get; init; }
    }

    /// <summary>
    /// Resultado normalizado da carga de ROM (ficheiros soltos OU ZIP).
    /// </summary>
    public sealed class RomLoadResult
    {
        public bool Success { get; init; }
        /// <summary>
        /// True only for an unmodified rev 3 ROM set.
        /// </summary>
        public bool IsCleanOriginalRev3 { get; init; }
        public bool LoadedFromZip { get; set; }
        public string StatusTitle { get; init; } = string.Empty;
        public string ErrorMessage { get; init; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
        /// <summary>
        /// Keys compare case-insensitively, so file name lookups ignore case.
        /// </summary>
        public Dictionary<string, byte[]> RomFiles { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ZIP entries that are not recognized ROM files, kept apart from RomFiles.
        /// </summary>
        public Dictionary<string, byte[]> ExtraZipEntries { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
