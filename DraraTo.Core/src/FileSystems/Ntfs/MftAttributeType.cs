using System.Buffers.Binary;

namespace DraraTo.Core.FileSystems.Ntfs;

/// <summary>
/// NTFS attribute types (the type field of an attribute header).
/// </summary>
public enum MftAttributeType : uint
{
    StandardInformation = 0x10,
    AttributeList = 0x20,
    FileName = 0x30,
    ObjectId = 0x40,
    SecurityDescriptor = 0x50,
    VolumeName = 0x60,
    VolumeInformation = 0x70,
    Data = 0x80,
    IndexRoot = 0x90,
    IndexAllocation = 0xA0,
    Bitmap = 0xB0,
    ReparsePoint = 0xC0,

    /// <summary>
    /// 0xFFFFFFFF marks the end of the attribute list rather than an attribute type, so walking
    /// stops there.
    /// </summary>
    EndOfAttributes = 0xFFFFFFFF,
}
