namespace DraraTo.Core.FileSystems.Apfs;

/// <summary>
/// APFS on-disk object types that this scanner cares about - the container
/// superblock, its object map, the volume superblock(s), the two B-tree node
/// flavours and the file-system tree.
/// </summary>
internal static class ApfsType
{
    /// <summary>
    /// Compare these only after masking the type field with TypeMask. For example, 0x4000_000B
    /// masked to the low 16 bits gives 0x0B, an object map.
    /// </summary>
    public const uint ContainerSuperblock = 0x01;
    public const uint BTreeRoot = 0x02;
    public const uint BTreeNode = 0x03;
    public const uint ObjectMap = 0x0B;
    public const uint VolumeSuperblock = 0x0D;
    public const uint FsTree = 0x0E;

    /// <summary>
    /// Low 16 bits carry the object *type* proper; the high 16 bits are per-object
    /// storage/feature flags.
    /// </summary>
    public const uint TypeMask = 0xFFFF;

    /// <summary>
    /// Storage flag APFS sets on objects stored physically on the container.
    /// PhysicalFlag lies outside TypeMask, so it never alters the type comparison.
    /// </summary>
    public const uint PhysicalFlag = 0x4000_0000;
}
