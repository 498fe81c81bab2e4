/*
 * Records how many bytes are used in an enemy bank, an object pool and a descriptor pool, each
 * against a fixed capacity, plus free-slot counts for three layer chunks.
 */
namespace RTEditor.Core;

public sealed class RomSpaceStats
{
    public int EnemyBankUsedBytes { get; init; }
    public int EnemyBankTotalBytes => 8192;
    /// <summary>
    /// Nothing clamps this value, so it goes negative when more than 8192 bytes are reported as
    /// used.
    /// </summary>
    public int EnemyBankFreeBytes => EnemyBankTotalBytes - EnemyBankUsedBytes;

    public int ObjectPoolUsedBytes { get; init; }
    public int ObjectPoolTotalBytes => 5490;
    public int ObjectPoolFreeBytes => ObjectPoolTotalBytes - ObjectPoolUsedBytes;

    public int DescriptorPoolUsedBytes { get; init; }
    public int DescriptorPoolTotalBytes => 7228;

    public int[] LayerChunkFreeSlots { get; init; } = new int[3];
}
