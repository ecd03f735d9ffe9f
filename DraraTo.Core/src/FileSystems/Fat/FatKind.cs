/*
 * Lists the FAT variants, exFAT included; values follow declaration order from zero.
 */
using System.Buffers.Binary;

namespace DraraTo.Core.FileSystems.Fat;

public enum FatKind { Fat12, Fat16, Fat32, ExFat }
