/*
 * Holds one chunk's metatile IDs as three layers of 8x8 cells and can produce an independent copy
 * of them.
 */
using System;

namespace RTEditor.Core
{
    public sealed class RtChunkCell
    {
        /// <summary>[layer, 8, 8] de IDs de metatile.</summary>
        public int[,,] MetatileIds { get; private set; } = new int[3, 8, 8];

        public RtChunkCell Clone()
        {
            var c = new RtChunkCell();
            // BlockCopy counts bytes, not elements: 3*8*8 = 192 ints times 4 bytes gives 768 bytes
            // copied.
            Buffer.BlockCopy(MetatileIds, 0, c.MetatileIds, 0, MetatileIds.Length * sizeof(int));
            return c;
        }
    }
}
