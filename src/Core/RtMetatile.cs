namespace RTEditor.Core
{
    public sealed class RtMetatile
    {
        // Layout fixo: 32 bytes = 16 tiles de 2 bytes [code, attrByte].
        public byte[] RawBytes { get; set; } = new byte[32];

        // Ordem da camada. Definida só na criação.
        public int Layer { get; init; }

        // Índice dentro da camada.
        public int Id { get; set; }

        // Offset original na ROM.
        public ushort OriginalRomOffset { get; set; }

        /// <summary>
        /// RawBytes is copied, so editing the clone's tiles leaves this metatile unchanged.
        /// </summary>
        public RtMetatile Clone()
        {
            return new RtMetatile
            {
                Layer = Layer,
                Id = Id,
                OriginalRomOffset = OriginalRomOffset,
                RawBytes = (byte[])RawBytes.Clone()
            };
        }

        /// <summary>Retorna (code, attr) para a célula (tx,ty) ∈ [0..3]².</summary>
        public (byte TileCode, byte Attr) GetTile(int tx, int ty)
        {
            // Callers keep tx and ty in 0..3; tile (1,2) starts at (2*4+1)*2 = 18, code at byte 18
            // and attr at 19.
            int o = (ty * 4 + tx) * 2;
            return (RawBytes[o], RawBytes[o + 1]);
        }

        public void SetTile(int tx, int ty, byte code, byte attr)
        {
            int o = (ty * 4 + tx) * 2;
            RawBytes[o] = code;
            RawBytes[o + 1] = attr;
        }
    }
}
