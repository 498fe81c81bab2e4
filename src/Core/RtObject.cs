/*
 * Holds one placed object such as a door as type and subtype bytes, a floor plane and a world
 * pixel position, with a method that copies it.
 */
using System;

namespace RTEditor.Core
{
    public sealed class RtObject
    {
        public Guid EditorId { get; init; } = Guid.NewGuid();

        /// <summary>ObjectType: portas 64-67.</summary>
        public byte Type { get; set; } = 64;

        public byte Subtype { get; set; }
        public byte FloorPlane { get; set; } = 128;
        public int WorldX { get; set; }
        public int WorldY { get; set; }

        /// <summary>Tipos de porta (64..67).</summary>
        public bool IsDoor => Type >= 64 && Type <= 67;

        /// <summary>
        /// EditorId is not copied, so the copy gets a fresh one from its initializer.
        /// </summary>
        public RtObject Clone() => new RtObject
        {
            Type = Type,
            Subtype = Subtype,
            FloorPlane = FloorPlane,
            WorldX = WorldX,
            WorldY = WorldY
        };
    }
}
