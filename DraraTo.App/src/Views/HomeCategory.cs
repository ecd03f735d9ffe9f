namespace DraraTo.App.Views;

/// <summary>
/// The list the Home page shows, one per entry of the navigation pane ("hard", "removable",
/// "images", "lost"). The window passes it to the page as the navigation parameter.
/// </summary>
public enum HomeCategory
{
    /// <summary>Internal drives, their volumes and whole physical disks.</summary>
    HardDrives,

    /// <summary>USB drives and memory cards.</summary>
    Removable,

    /// <summary>Disk image files opened as targets.</summary>
    Images,

    /// <summary>Partitions without a drive letter and deleted partitions the search found.</summary>
    LostPartitions,
}
