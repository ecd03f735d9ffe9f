using System;
using System.ComponentModel;
using System.IO;
using DraraTo.Core.Disk;

namespace DraraTo.App.Views;

/// <summary>
/// Card VM for a scan target. Every visual is a bound property on the card template instead of
/// arranging a horizontal StackPanel in code.
/// </summary>
public sealed class DriveCardViewModel : INotifyPropertyChanged
{
	/// <summary>
	/// Every property is computed from Target on each read, so only IsSelected raises change
	/// notifications.
	/// </summary>
	public DriveCardViewModel(ScanTarget target) => Target = target;

	public ScanTarget Target { get; }

	/// <summary>
	/// PhysicalDisk takes the text before the first '·'; a name without one is used whole, trimmed.
	/// </summary>
	public string Title =>
		Target.Kind switch
		{
			TargetKind.DiskImage => Path.GetFileName(Target.DevicePath),
			// PhysicalDisk: the model is the first part of the display name.
			TargetKind.PhysicalDisk => Target.DisplayName.Split(new[] { '·' })[0].Trim(),
			TargetKind.Partition => $"Lost Partition - disk {Target.PhysicalDiskNumber}",
			_ => (Target.Label ?? "Local Disk") + " (" + Target.DriveLetter + ")"
		};

	public string Subtitle =>
		Target.Kind switch
		{
			TargetKind.DiskImage => "Disk image · " + Target.FileSystemName,
			TargetKind.PhysicalDisk => "Whole disk · all partitions",
			TargetKind.Partition => "No drive letter · " + Target.FileSystemName,
			_ => Target.FileSystemName + " · " + KindName
		};

	public string KindName => Target.Kind switch
	{
		TargetKind.FixedDisk => "Internal drive",
		TargetKind.RemovableUsb => "USB drive",
		TargetKind.SdCard => "Memory card",
		TargetKind.PhysicalDisk => "Physical disk",
		TargetKind.Partition => "Lost partition",
		_ => "Disk image",
	};

	// TargetKind enum order (TargetKind.cs): FixedDisk, RemovableUsb, SdCard, PhysicalDisk, Partition, DiskImage.
	public Microsoft.UI.Xaml.Media.ImageSource? DriveIcon => Target.Kind switch
	{
		// A drive with a letter gets its own Shell icon; without a letter a stock Shell icon is used
		// instead (7 for removable media, 8 otherwise).
		TargetKind.FixedDisk => Target.DriveLetter != null
			? Services.ShellIcons.ForPath(Target.DriveLetter + "\\", Services.ShellIcons.Size.Large)
			: Services.ShellIcons.Stock(8, Services.ShellIcons.Size.Large),
		TargetKind.RemovableUsb or TargetKind.SdCard => Target.DriveLetter != null
			? Services.ShellIcons.ForPath(Target.DriveLetter + "\\", Services.ShellIcons.Size.Large)
			: Services.ShellIcons.Stock(7, Services.ShellIcons.Size.Large),
		TargetKind.DiskImage => Services.ShellIcons.Stock(11, Services.ShellIcons.Size.Large),
		_ => Services.ShellIcons.Stock(8, Services.ShellIcons.Size.Large),   // PhysicalDisk / Partition
	};

	/// <summary>
	/// The letter glyph shows only when no Shell icon could be produced.
	/// </summary>
	public Microsoft.UI.Xaml.Visibility DriveGlyphVisibility =>
		DriveIcon is not null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

	public string SystemText => App.Services.Strings["card.system"];
	public Microsoft.UI.Xaml.Visibility SystemVisibility => IsSystemDrive ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

	/// <summary>
	/// TRIM is probed on every read of this line; whole disks skip the probe and show total size
	/// instead.
	/// </summary>
	public string InfoLine =>
		Target.Kind == TargetKind.PhysicalDisk
			? Services.AppServices.FormatBytes(Target.Length) + " · whole disk"
			// TRIM on an SSD skews recovery. Only checked for internal and USB drives.
			: Target.Kind is TargetKind.FixedDisk or TargetKind.RemovableUsb
			  && TrimDetector.IsTrimActive(Target.DevicePath)
				? Target.FileSystemName + " · SSD · TRIM on"
				: Target.FileSystemName + " · " + KindName;

	// WholeDisk has no meaningful capacity value, so its row is collapsed rather than shown blank.
	public Microsoft.UI.Xaml.Visibility CapacityRowVisibility =>
		Target.Kind == TargetKind.PhysicalDisk ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

	// The "used"/"free" words come from the localised strings.
	public string UsedText => HasCapacity ? Services.AppServices.FormatBytes(Target.Length - Target.FreeBytes) + " " + App.Services.Strings["card.used"] : CapacityText;
	/// <summary>
	/// Empty when capacity is unknown, since UsedText then carries the whole capacity text.
	/// </summary>
	public string FreeText => HasCapacity ? Services.AppServices.FormatBytes(Target.FreeBytes) + " " + App.Services.Strings["card.free"] : "";

	public string Glyph => Target.Kind switch
	{
		TargetKind.PhysicalDisk => "\uE950",
		TargetKind.RemovableUsb => "\uE88E",       // USB
		TargetKind.SdCard => "\uE7F1",     // SD/memory card
		TargetKind.DiskImage => "\uE8B7",
		TargetKind.Partition => "\uE7BA", // Warning
		_ => "\uEDA2",                           // internal drive
	};

	private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush HddBrush = Brush(0x3B, 0x82, 0xF6);
	private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush UsbBrush = Brush(0x22, 0xC5, 0x5E);
	private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush CardBrush = Brush(0xF5, 0x9E, 0x0B);
	private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush ImageBrush = Brush(0x8B, 0x5C, 0xF6);
	private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush LostBrush = Brush(0xEF, 0x44, 0x44);
	private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush DiskBrush = Brush(0x64, 0x74, 0x8B);

	private static Microsoft.UI.Xaml.Media.SolidColorBrush Brush(byte r, byte g, byte b) =>
		new(Microsoft.UI.ColorHelper.FromArgb(255, r, g, b));

	/// <summary>
	/// Internal drives and any kind not listed fall back to the blue drive brush.
	/// </summary>
	public Microsoft.UI.Xaml.Media.SolidColorBrush IconBrush => Target.Kind switch
	{
		TargetKind.RemovableUsb => UsbBrush,
		TargetKind.SdCard => CardBrush,
		TargetKind.DiskImage => ImageBrush,
		TargetKind.Partition => LostBrush,
		TargetKind.PhysicalDisk => DiskBrush,
		_ => HddBrush,
	};

	// 'DriveLetter' is null for a target without a letter (a lost partition or disk image).
	public bool IsSystemDrive => Target.DriveLetter is not null
		&& string.Equals(Target.DriveLetter, Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Compares against the root of the Windows system directory, e.g. "C:\\" trimmed to "C:",
	/// ignoring case.
	/// </summary>
	public Microsoft.UI.Xaml.Visibility OsBadgeVisibility => IsSystemDrive ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

	/// <summary>
	/// FreeBytes may be zero (a full volume), but a negative value or a zero length means capacity
	/// is unknown.
	/// </summary>
	public bool HasCapacity => Target.Length > 0 && Target.FreeBytes >= 0;

	public Microsoft.UI.Xaml.Visibility CapacityVisibility => HasCapacity ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

	/// <summary>
	/// Clamped so inconsistent counts cannot push the bar outside 0..1; e.g. 900 free of 1000 gives
	/// 0.1.
	/// </summary>
	public double UsedFraction => HasCapacity ? Math.Clamp(1.0 - (double)Target.FreeBytes / Target.Length, 0, 1) : 0;

	/// <summary>
	/// Unknown free space with a known length shows just the total; unknown length shows "Size
	/// unknown".
	/// </summary>
	public string CapacityText => HasCapacity
		? $"{Services.AppServices.FormatBytes(Target.Length - Target.FreeBytes)}/{Services.AppServices.FormatBytes(Target.Length)}"
		: Target.Length > 0 ? Services.AppServices.FormatBytes(Target.Length) : "Size unknown";

	/// <summary>
	/// Disk-like kinds draw the platter art, and all other kinds draw the glyph; the two
	/// visibilities are always opposite.
	/// </summary>
	private bool IsDiskLike => Target.Kind is TargetKind.FixedDisk or TargetKind.PhysicalDisk or TargetKind.Partition;

	public Microsoft.UI.Xaml.Visibility PlatterVisibility =>
		IsDiskLike ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

	public Microsoft.UI.Xaml.Visibility GlyphVisibility =>
		IsDiskLike ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

	// ── Lost-partition / RAW treatment ─────────────────────────────────────────
	private bool IsLost => Target.Kind == TargetKind.Partition
		|| (Target.FileSystem == FileSystemKind.Unknown && Target.Kind != TargetKind.PhysicalDisk);

	private bool IsLocked => Target.FileSystem == FileSystemKind.BitLocker;

	/// <summary>"LOST" badge — only for a RAW/unformatted volume, never a BitLocker one (that's reserved for the lock badge, below).</summary>
	public Microsoft.UI.Xaml.Visibility LostBadgeVisibility =>
		IsLost && !IsLocked ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

	/// <summary>Signals an encrypted volume — otherwise indistinguishable from an ordinary recognized filesystem on every other part of the card.</summary>
	public Microsoft.UI.Xaml.Visibility LockBadgeVisibility =>
		IsLocked && Target.Kind != TargetKind.PhysicalDisk ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

	/// <summary>
	/// A lost target with no capacity shows a full bar so the warning colour stays visible.
	/// </summary>
	public double BarValue => HasCapacity ? UsedFraction : (IsLost ? 1.0 : 0.0);

	/// <summary>
	/// Lost colour wins over the fill level; otherwise 90% used or more turns the bar red.
	/// </summary>
	public Microsoft.UI.Xaml.Media.SolidColorBrush BarBrush =>
		IsLost ? BarLost :
		UsedFraction >= 0.9 ? BarFull : BarNormal;

	private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush BarNormal = Brush(0x1E, 0x90, 0xFF);
	private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush BarLost = Brush(0xF9, 0x73, 0x16);
	private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush BarFull = Brush(0xEF, 0x44, 0x44);

	/// <summary>Title + subtitle, for the card's AutomationProperties.Name.</summary>
	public string Details => Title + "\n" + Subtitle;

	/// <summary>Short corner badge — filesystem name or treatment kind.</summary>
	public string Badge => Target.Kind == TargetKind.PhysicalDisk ? ""
		: Target.FileSystem == FileSystemKind.Unknown ? "RAW"
		: Target.FileSystem is FileSystemKind.Ext or FileSystemKind.Btrfs or FileSystemKind.Xfs ? "Linux"
		: Target.FileSystem is FileSystemKind.HfsPlus ? "Mac"
		: Target.FileSystem == FileSystemKind.ReFS ? "ReFS"
		: Target.Kind == TargetKind.Partition ? "Hidden" : "";

	/// <summary>
	/// Collapsed for empty badges so whole disks and plain volumes show no corner chip.
	/// </summary>
	public Microsoft.UI.Xaml.Visibility BadgeVisibility => Badge.Length > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

	public event PropertyChangedEventHandler? PropertyChanged;

	private bool _isSelected;

	// A per-card scan button.
	public string ScanText => App.Services.Strings["card.scan"];

	public bool IsSelected
	{
		get => _isSelected;
		set
		{
			// Skipping equal values avoids raising a notification that would cause needless
			// re-layout.
			if (_isSelected == value)
			{
				return;
			}

			_isSelected = value;
			// Only SelectedVisibility is bound in the template, so that name is raised instead of
			// IsSelected.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedVisibility)));
		}
	}

	public Microsoft.UI.Xaml.Visibility SelectedVisibility =>
		_isSelected ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

	/// <summary>
	/// Returns the title so lists and accessibility tools that fall back to ToString show a
	/// readable name.
	/// </summary>
	public override string ToString() => Title;
}
