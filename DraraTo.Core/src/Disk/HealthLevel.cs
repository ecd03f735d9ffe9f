/*
 * Four health ratings; Unknown comes first, so it is zero and the default value.
 */
namespace DraraTo.Core.Disk;

public enum HealthLevel { Unknown, Good, Caution, Bad }
