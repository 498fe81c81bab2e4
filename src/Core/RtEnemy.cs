/*
 * Holds one enemy placement as raw type, state and parameter bytes plus a world pixel position,
 * with properties that read and write single bit fields inside those bytes and a method that
 * copies it.
 */
namespace RTEditor.Core
{
    public sealed class RtEnemy
    {
        public System.Guid EditorId { get; init; } = System.Guid.NewGuid();

        /// <summary>ObjectType.</summary>
        public byte Type { get; set; } = 4;

        /// <summary>bit1=facing_left</summary>
        public byte InitState { get; set; } = 6;

        public byte Param2 { get; set; }
        public byte Param3 { get; set; } = 21;

        /// <summary>Default 128.</summary>
        public byte FloorPlane { get; set; } = 128;

        /// <summary>Facing left (bit1 do init_state). Clone() carrega.</summary>
        public bool FacingLeft
        {
            get => (InitState & 0x02) != 0;
            // Only bit 1 changes: setting true on the default 6 leaves 6, setting false turns 6
            // into 4.
            set => InitState = value ? (byte)(InitState | 0x02) : (byte)(InitState & ~0x02);
        }

        /// <summary>Color variant = Param2 & 3 (0..3).</summary>
        public int ColorVariant
        {
            get => Param2 & 0x03;
            // Only the low two bits change and the value is masked first, so setting 5 stores 1
            // and turns Param2 0xFC into 0xFD.
            set => Param2 = (byte)((Param2 & ~0x03) | (value & 0x03));
        }

        /// <summary>Posição em pixels mundo.</summary>
        public int WorldX { get; set; }
        public int WorldY { get; set; }

        /// <summary>
        /// EditorId is not copied, so the copy gets a fresh one from its initializer.
        /// </summary>
        public RtEnemy Clone() => new RtEnemy
        {
            Type = Type,
            InitState = InitState,
            Param2 = Param2,
            Param3 = Param3,
            FloorPlane = FloorPlane,
            WorldX = WorldX,
            WorldY = WorldY
        };
    }
}
