/*
 * Builds one fixed, in-memory catalogue of carving signatures, plus two views derived from it.
 * Each signature pairs a category and extension with a header byte pattern, the offset where that
 * pattern sits, a size ceiling and a delegate that measures or checks a candidate. Static field
 * initializers run in the order they are written, so MB and GB get their values first, BuildAll
 * then fills All, and ExtensionsByCategory is grouped from the finished All. MaxHeaderSpan is not
 * stored: it walks All again on every read.
 */
using DraraTo.Core.Carving.Formats;
using DraraTo.Core.Recovery;
using System.Text;

namespace DraraTo.Core.Carving;

/// <summary>
/// The signature catalogue. Adding a format means appending one <see cref="FileSignature"/> here;
/// nothing else changes. Formats that need a real parser attach one through <c>measure</c>.
/// A signature whose extension matches several real formats (e.g. PK.. is ZIP, OOXML and ODF)
/// is fine: the parser names the right one, or keeps the container's name.
/// </summary>
public static class FileSignatureDatabase
{
    /// <summary>
    /// Turns a literal into header bytes, one byte per char, so the array length equals the string
    /// length and escapes such as \0 or \x1A become those byte values. ASCII encoding does no case
    /// folding, so '&lt;html' and '&lt;HTML' give different arrays and are listed as separate
    /// entries below. Characters above 0x7F cannot go through this helper because ASCII encoding
    /// replaces them with '?'; the npy entry builds its array by hand for that reason, starting
    /// with 0x93. A C# \x escape takes up to four hex digits, so a hex-looking letter written right
    /// after \x1A would be absorbed into it.
    /// </summary>
    private static byte[] A(string ascii) => Encoding.ASCII.GetBytes(ascii);
    /// <summary>
    /// Largest end position, offset plus pattern length, across all signatures: the number of
    /// leading bytes a candidate needs for every header in the table to be testable. With the
    /// values passed below, the tar entry ends at 257 + 5 = 262 and the Game Boy entry at 0x104 + 8
    /// = 268, but the CD001 entry is the largest at 0x8001 + 5 = 32774. Because the property is
    /// expression-bodied, it recomputes the maximum over All on each access. All is never empty
    /// here, so Max does not throw.
    /// </summary>
    public static int MaxHeaderSpan => All.Max(s => s.HeaderOffset + s.Header.Length);

    /// <summary>
    /// One mebibyte as a long, 1,048,576 bytes; the L suffix makes every product below 64-bit
    /// arithmetic. This field and GB must stay declared above All, because static initializers run
    /// top to bottom. If All came first, BuildAll would read MB and GB while they still held their
    /// default of 0, and every size limit built from them, such as 96 * MB for JPEG, would be 0.
    /// </summary>
    private static readonly long MB = 1024L * 1024;
    /// <summary>
    /// 1,073,741,824 bytes, derived from MB, so it must be declared after MB: placed above it, it
    /// would compute 0 * 1024 and stay 0. Limits such as 16 * GB (17,179,869,184) and 64 * GB
    /// (68,719,476,736) exceed the Int32 range and depend on this field being a long.
    /// </summary>
    private static readonly long GB = MB * 1024;

    /// <summary>
    /// Filled once, during type initialization, by BuildAll, with entries in exactly the textual
    /// order used there. readonly fixes only the field's reference; the IReadOnlyList type exposes
    /// no methods that add or remove entries. If any FileSignature constructor or format factory
    /// throws while this runs, the exception surfaces as a TypeInitializationException on first use
    /// of the class, and every later access fails the same way.
    /// </summary>
    public static readonly IReadOnlyList<FileSignature> All = BuildAll();

    /// <summary>
    /// Maps each category that has at least one signature to its extensions, with duplicates
    /// removed. GroupBy keeps categories in order of first appearance and Distinct keeps the first
    /// occurrence of each extension. So Photos yields jpg, png, gif, bmp, tif, ico and so on, with
    /// the two tif entries collapsed into one, and Documents begins with indd because that entry
    /// comes before the other documents. A category with no entry gets no key, so the indexer
    /// throws KeyNotFoundException for it while TryGetValue does not. This initializer must stay
    /// below All, or GroupBy would run on null.
    /// </summary>
    public static readonly IReadOnlyDictionary<FileCategory, string[]> ExtensionsByCategory =
        All.GroupBy(s => s.Category).ToDictionary(g => g.Key, g => g.Select(s => s.Extension).Distinct().ToArray());

    /// <summary>
    /// Every factory call in the initializer, such as MoreFormats.Bounded, TextFormats.Block,
    /// CatalogFormats.Boxes or CatalogFormats.Checked, runs once here during type initialization,
    /// and method groups such as ImageFormats.Jpeg become delegates at the same time. Each Bounded
    /// call repeats its own entry's ceiling and extension, for example 128 * MB with "orf" for both
    /// Olympus headers, and both Checked calls do the same, so change the two values together. The
    /// Checked lambdas read four bytes starting at index 4, inside the 8 passed first. gguf accepts
    /// an ExtraFormats.Le32 value of 1 to 3, and qcow2 accepts an ExtraFormats.Be32 value of 2 or
    /// 3.
    /// </summary>
    private static IReadOnlyList<FileSignature> BuildAll()
    {
        // Each entry passes a category, an extension, header bytes, an offset, a size ceiling and
        // a measure delegate, and sets Description through an object initializer. Ceilings are
        // built from MB or GB, or from a literal such as 256 * 1024 or 1 << 16 = 65536. The dashed
        // banners are only loose groupings: ExtensionsByCategory uses the Category argument. That
        // puts indd under Documents, sqlite and mdb under Database, and cpio and vmdk under
        // Archives, whatever the banner above them says. Most headers sit at offset 0; nonzero
        // offsets include 4 for the mp4, mov and mts entries, 60 for mobi, 257 for tar and 0x8001
        // for iso.
        var signatures = new List<FileSignature>
        {
            // ---------------------------------------------------------------- images (photos)
            new FileSignature(FileCategory.Photos, "jpg", new byte[] { 0xFF, 0xD8, 0xFF }, 0, 96 * MB, ImageFormats.Jpeg) { Description = "JPEG image" },
            new FileSignature(FileCategory.Photos, "png", new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 128 * MB, ImageFormats.Png) { Description = "PNG image" },
            new FileSignature(FileCategory.Photos, "gif", A("GIF8"), 0, 64 * MB, ImageFormats.Gif) { Description = "GIF image" },
            new FileSignature(FileCategory.Photos, "bmp", new byte[] { 0x42, 0x4D }, 0, 512 * MB, ImageFormats.Bmp) { Description = "Bitmap image" },
            new FileSignature(FileCategory.Photos, "tif", new byte[] { 0x49, 0x49, 0x2A, 0x00 }, 0, 256 * MB, MoreFormats.TiffRaw) { Description = "TIFF / camera RAW (little-endian)" },
            new FileSignature(FileCategory.Photos, "tif", new byte[] { 0x4D, 0x4D, 0x00, 0x2A }, 0, 256 * MB, MoreFormats.TiffRaw) { Description = "TIFF / camera RAW (big-endian)" },
            new FileSignature(FileCategory.Photos, "ico", new byte[] { 0x00, 0x00, 0x01, 0x00 }, 0, 32 * MB, ExtraFormats.Icon) { Description = "Windows icon" },
            new FileSignature(FileCategory.Photos, "cur", new byte[] { 0x00, 0x00, 0x02, 0x00 }, 0, 32 * MB, ExtraFormats.Icon) { Description = "Windows cursor" },
            new FileSignature(FileCategory.Photos, "icns", A("icns"), 0, 64 * MB, ExtraFormats.Icns) { Description = "Apple icon" },
            new FileSignature(FileCategory.Photos, "orf", new byte[] { 0x49, 0x49, 0x52, 0x4F }, 0, 128 * MB, MoreFormats.Bounded(128 * MB, "orf")) { Description = "Olympus RAW" },
            new FileSignature(FileCategory.Photos, "orf", new byte[] { 0x49, 0x49, 0x52, 0x53 }, 0, 128 * MB, MoreFormats.Bounded(128 * MB, "orf")) { Description = "Olympus RAW" },
            new FileSignature(FileCategory.Photos, "psd", A("8BPS"), 0, GB, ImageFormats.Psd) { Description = "Photoshop document" },
            new FileSignature(FileCategory.Photos, "raf", A("FUJIFILMCCD-RAW"), 0, 128 * MB, MoreFormats.Bounded(128 * MB, "raf")) { Description = "Fujifilm RAW" },
            new FileSignature(FileCategory.Photos, "rw2", new byte[] { 0x49, 0x49, 0x55, 0x00 }, 0, 128 * MB, MoreFormats.Bounded(128 * MB, "rw2")) { Description = "Panasonic RAW" },
            new FileSignature(FileCategory.Photos, "x3f", A("FOVb"), 0, 128 * MB, MoreFormats.Bounded(128 * MB, "x3f")) { Description = "Sigma RAW" },
            new FileSignature(FileCategory.Photos, "crw", new byte[] { 0x49, 0x49, 0x1A, 0x00, 0x00, 0x00, 0x48, 0x45, 0x41, 0x50 }, 0, 128 * MB, MoreFormats.Bounded(128 * MB, "crw")) { Description = "Canon CRW" },
            new FileSignature(FileCategory.Photos, "mrw", new byte[] { 0x00, 0x4D, 0x52, 0x4D }, 0, 128 * MB, MoreFormats.Bounded(128 * MB, "mrw")) { Description = "Minolta RAW" },

            // ---------------------------------------------------------------- design documents
            new FileSignature(FileCategory.Documents, "indd", new byte[] { 0x06, 0x06, 0xED, 0xF5, 0xD8, 0x1D, 0x46, 0xE5, 0xBD, 0x31, 0xEF, 0xE7, 0xFE, 0x74, 0xB7, 0x1D }, 0, GB, PublishingFormats.InDesign) { Description = "InDesign document" },

            // ---------------------------------------------------------------- video / audio
            new FileSignature(FileCategory.Video, "mp4", A("ftyp"), 4, 16 * GB, MediaFormats.IsoBmff) { Description = "MP4 / MOV / M4V / 3GP / HEIC container" },
            new FileSignature(FileCategory.Video, "mkv", new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }, 0, 16 * GB, MediaFormats.Ebml) { Description = "Matroska / WebM" },
            new FileSignature(FileCategory.Video, "avi", A("RIFF"), 0, 16 * GB, MediaFormats.Riff) { Description = "RIFF (AVI / WAV / WEBP)" },
            new FileSignature(FileCategory.Video, "wmv", new byte[] { 0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11, 0xA6, 0xD9, 0x00, 0xAA, 0x00, 0x62, 0xCE, 0x6C }, 0, 8 * GB, MoreFormats.Asf) { Description = "Windows Media (WMV / WMA / ASF)" },
            new FileSignature(FileCategory.Video, "mov", A("moov"), 4, 16 * GB, ExtraFormats.QuickTimeAtoms) { Description = "QuickTime movie (index first)" },
            new FileSignature(FileCategory.Video, "mov", A("mdat"), 4, 16 * GB, ExtraFormats.QuickTimeAtoms) { Description = "QuickTime movie (media first)" },
            new FileSignature(FileCategory.Video, "mov", A("wide"), 4, 16 * GB, ExtraFormats.QuickTimeAtoms) { Description = "QuickTime movie" },
            new FileSignature(FileCategory.Video, "mov", A("free"), 4, 16 * GB, ExtraFormats.QuickTimeAtoms) { Description = "QuickTime movie" },
            new FileSignature(FileCategory.Video, "mov", A("skip"), 4, 16 * GB, ExtraFormats.QuickTimeAtoms) { Description = "QuickTime movie" },
            new FileSignature(FileCategory.Video, "flv", A("FLV"), 0, 8 * GB, MoreFormats.Flv) { Description = "Flash video" },
            new FileSignature(FileCategory.Video, "swf", A("FWS"), 0, 512 * MB, MoreFormats.Swf) { Description = "Flash movie" },
            new FileSignature(FileCategory.Video, "swf", A("CWS"), 0, 512 * MB, MoreFormats.Swf) { Description = "Flash movie (compressed)" },
            new FileSignature(FileCategory.Video, "mpg", new byte[] { 0x00, 0x00, 0x01, 0xBA }, 0, 8 * GB, MoreFormats.MpegPs) { Description = "MPEG program stream" },

            new FileSignature(FileCategory.Video, "mts", new byte[] { 0x47 }, 4, 16 * GB, BroadcastFormats.TransportStream) { Description = "AVCHD camcorder video (MTS / M2TS)" },
            new FileSignature(FileCategory.Video, "ts", new byte[] { 0x47, 0x40, 0x00 }, 0, 16 * GB, BroadcastFormats.TransportStream) { Description = "MPEG transport stream (TS)" },
            new FileSignature(FileCategory.Video, "mxf", new byte[] { 0x06, 0x0E, 0x2B, 0x34, 0x02, 0x05, 0x01, 0x01, 0x0D, 0x01, 0x02, 0x01, 0x01, 0x02 }, 0, 16 * GB, BroadcastFormats.Mxf) { Description = "MXF professional video" },
            new FileSignature(FileCategory.Video, "rm", A(".RMF"), 0, 4 * GB, MoreFormats.RealMedia) { Description = "RealMedia" },
            new FileSignature(FileCategory.Audio, "mp3", A("ID3"), 0, 512 * MB, MediaFormats.Mp3) { Description = "MP3 audio (ID3 tagged)" },
            new FileSignature(FileCategory.Audio, "flac", A("fLaC"), 0, 512 * MB, MediaFormats.Flac) { Description = "FLAC audio" },
            new FileSignature(FileCategory.Audio, "ogg", A("OggS"), 0, 4 * GB, MediaFormats.Ogg) { Description = "Ogg Vorbis / Opus" },
            new FileSignature(FileCategory.Audio, "aiff", A("FORM"), 0, 4 * GB, MoreFormats.Aiff) { Description = "AIFF audio" },
            new FileSignature(FileCategory.Audio, "au", A(".snd"), 0, 4 * GB, MoreFormats.Au) { Description = "Sun / NeXT audio" },
            new FileSignature(FileCategory.Audio, "mp3", new byte[] { 0xFF, 0xFB }, 0, 512 * MB, ExtraFormats.Mp3Frames) { Description = "MP3 audio without a tag" },
            new FileSignature(FileCategory.Audio, "mp3", new byte[] { 0xFF, 0xFA }, 0, 512 * MB, ExtraFormats.Mp3Frames) { Description = "MP3 audio without a tag" },
            new FileSignature(FileCategory.Audio, "mp3", new byte[] { 0xFF, 0xF3 }, 0, 512 * MB, ExtraFormats.Mp3Frames) { Description = "MP3 audio without a tag (MPEG-2)" },
            new FileSignature(FileCategory.Audio, "mp3", new byte[] { 0xFF, 0xF2 }, 0, 512 * MB, ExtraFormats.Mp3Frames) { Description = "MP3 audio without a tag (MPEG-2)" },
            new FileSignature(FileCategory.Audio, "mp3", new byte[] { 0xFF, 0xE3 }, 0, 512 * MB, ExtraFormats.Mp3Frames) { Description = "MP3 audio without a tag (MPEG-2.5)" },
            new FileSignature(FileCategory.Audio, "aac", new byte[] { 0xFF, 0xF1 }, 0, 512 * MB, ExtraFormats.AacAdts) { Description = "AAC audio (ADTS)" },
            new FileSignature(FileCategory.Audio, "aac", new byte[] { 0xFF, 0xF9 }, 0, 512 * MB, ExtraFormats.AacAdts) { Description = "AAC audio (ADTS)" },
            new FileSignature(FileCategory.Audio, "amr", A("#!AMR"), 0, 512 * MB, MoreFormats.Amr) { Description = "AMR voice recording (phones, call recorders)" },
            new FileSignature(FileCategory.Audio, "mid", A("MThd"), 0, 64 * MB, MoreFormats.Midi) { Description = "MIDI" },
            new FileSignature(FileCategory.Audio, "ape", A("MAC "), 0, GB, MoreFormats.Bounded(GB, "ape")) { Description = "Monkey's Audio" },

            // ---------------------------------------------------------------- documents
            new FileSignature(FileCategory.Documents, "pdf", A("%PDF-"), 0, 512 * MB, DocumentFormats.Pdf) { Description = "PDF document" },
            new FileSignature(FileCategory.Documents, "doc", new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }, 0, 2 * GB, Ole2Format.Measure)
            { Description = "Office 97-2003 (DOC / XLS / PPT / VSD / PUB / MPP / MSG), Hangul HWP, Works WPS" },
            new FileSignature(FileCategory.Documents, "xls", new byte[] { 0x09, 0x00, 0x04, 0x00 }, 0, 64 * MB, LegacyOfficeFormats.Biff) { Description = "Excel 2.x worksheet (BIFF2)" },
            new FileSignature(FileCategory.Documents, "xls", new byte[] { 0x09, 0x02, 0x06, 0x00 }, 0, 64 * MB, LegacyOfficeFormats.Biff) { Description = "Excel 3.0 worksheet (BIFF3)" },
            new FileSignature(FileCategory.Documents, "xls", new byte[] { 0x09, 0x04, 0x06, 0x00 }, 0, 64 * MB, LegacyOfficeFormats.Biff) { Description = "Excel 4.0 worksheet / workbook (BIFF4)" },
            new FileSignature(FileCategory.Documents, "doc", new byte[] { 0x9B, 0xA5, 0x21, 0x00 }, 0, 16 * MB, LegacyOfficeFormats.WinWord) { Description = "Word for Windows 1.x document" },
            new FileSignature(FileCategory.Documents, "doc", new byte[] { 0xDB, 0xA5, 0x2D, 0x00 }, 0, 16 * MB, LegacyOfficeFormats.WinWord) { Description = "Word for Windows 2.0 document" },
            new FileSignature(FileCategory.Documents, "rtf", A("{\\rtf1"), 0, 64 * MB, DocumentFormats.Rtf) { Description = "Rich Text document" },
            new FileSignature(FileCategory.Database, "sqlite", A("SQLite format 3\0"), 0, 4 * GB, DocumentFormats.Sqlite) { Description = "SQLite database" },
            new FileSignature(FileCategory.Database, "kdbx", new byte[] { 0x03, 0xD9, 0xA2, 0x9A, 0x67, 0xFB, 0x4B, 0xB5 }, 0, 32 * MB, MoreFormats.Bounded(32 * MB, "kdbx")) { Description = "KeePass password database" },
            new FileSignature(FileCategory.Database, "mdb", new byte[] { 0x00, 0x01, 0x00, 0x00, 0x53, 0x74, 0x61, 0x6E, 0x64, 0x61, 0x72, 0x64, 0x20 }, 0, 2 * GB, DocumentFormats.Access) { Description = "Access database (MDB / ACCDB)" },
            new FileSignature(FileCategory.Documents, "eps", A("%!PS-Adobe"), 0, 256 * MB, PublishingFormats.PostScript) { Description = "PostScript / EPS / Illustrator" },
            new FileSignature(FileCategory.Documents, "eps", new byte[] { 0xC5, 0xD0, 0xD3, 0xC6 }, 0, GB, PublishingFormats.EpsBinary) { Description = "EPS with preview (binary header)" },
            new FileSignature(FileCategory.Documents, "cwk", A("BOBO"), 4, 64 * MB, PublishingFormats.ClarisWorks) { Description = "ClarisWorks / AppleWorks document" },
            new FileSignature(FileCategory.WebFiles, "html", A("<!DOCTYPE html"), 0, 32 * MB, TextFormats.Html) { Description = "HTML document" },
            new FileSignature(FileCategory.WebFiles, "html", A("<!doctype html"), 0, 32 * MB, TextFormats.Html) { Description = "HTML document" },
            new FileSignature(FileCategory.WebFiles, "html", A("<!DOCTYPE HTML"), 0, 32 * MB, TextFormats.Html) { Description = "HTML document" },
            new FileSignature(FileCategory.WebFiles, "html", A("<html"), 0, 32 * MB, TextFormats.Html) { Description = "HTML document" },
            new FileSignature(FileCategory.WebFiles, "html", A("<HTML"), 0, 32 * MB, TextFormats.Html) { Description = "HTML document" },
            new FileSignature(FileCategory.Documents, "xml", A("<?xml"), 0, 32 * MB, TextFormats.Xml) { Description = "XML (also FB2, flat OpenDocument, SVG, KML, GPX, plist)" },
            new FileSignature(FileCategory.Documents, "json", new byte[] { 0x7B, 0x22 }, 0, 32 * MB, TextFormats.Json) { Description = "JSON document" },
            new FileSignature(FileCategory.Documents, "json", new byte[] { 0x5B, 0x7B, 0x22 }, 0, 32 * MB, TextFormats.Json) { Description = "JSON document (array)" },
            new FileSignature(FileCategory.Documents, "txt", new byte[] { 0xEF, 0xBB, 0xBF }, 0, 32 * MB, TextFormats.Utf8Bom) { Description = "UTF-8 text (TXT / CSV / JSON / XML)" },
            new FileSignature(FileCategory.Documents, "txt", new byte[] { 0xFF, 0xFE }, 0, 32 * MB, TextFormats.Utf16Bom) { Description = "Unicode text (TXT / CSV / REG)" },
            new FileSignature(FileCategory.WebFiles, "php", A("<?php"), 0, 32 * MB, TextFormats.Php) { Description = "PHP source" },
            new FileSignature(FileCategory.Documents, "vcf", A("BEGIN:VCARD"), 0, 8 * MB, TextFormats.Block("END:VCARD", "vcf")) { Description = "vCard contacts" },
            new FileSignature(FileCategory.Documents, "ics", A("BEGIN:VCALENDAR"), 0, 8 * MB, TextFormats.Block("END:VCALENDAR", "ics")) { Description = "iCalendar" },
            new FileSignature(FileCategory.Documents, "djvu", A("AT&TFORM"), 0, 512 * MB, DocumentFormats.DjVu) { Description = "DjVu document" },
            new FileSignature(FileCategory.Documents, "chm", A("ITSF"), 0, GB, DocumentFormats.Chm) { Description = "Compiled HTML Help" },
            new FileSignature(FileCategory.Documents, "lit", A("ITOLITLS"), 0, 64 * MB, MoreFormats.Bounded(64 * MB, "lit")) { Description = "Microsoft Reader e-book" },
            new FileSignature(FileCategory.Documents, "mobi", A("BOOKMOBI"), 60, 256 * MB, DocumentFormats.Mobi) { Description = "Mobipocket / Kindle e-book" },
            new FileSignature(FileCategory.Documents, "one", new byte[] { 0xE4, 0x52, 0x5C, 0x7B, 0x8C, 0xD8, 0xA7, 0x4D, 0xAE, 0xB1, 0x53, 0x78, 0xD0, 0x29, 0x96, 0xD3 }, 0, 2 * GB, DocumentFormats.OneNote) { Description = "OneNote section" },
            new FileSignature(FileCategory.Documents, "wpd", new byte[] { 0xFF, 0x57, 0x50, 0x43 }, 0, 512 * MB, DocumentFormats.WordPerfect) { Description = "WordPerfect document" },
            new FileSignature(FileCategory.Documents, "wri", new byte[] { 0x31, 0xBE, 0x00, 0x00 }, 0, 16 * MB, DocumentFormats.Write) { Description = "Windows Write document" },
            new FileSignature(FileCategory.Documents, "wri", new byte[] { 0x32, 0xBE, 0x00, 0x00 }, 0, 16 * MB, DocumentFormats.Write) { Description = "Windows Write document (with objects)" },
            new FileSignature(FileCategory.Documents, "hwp", A("HWP Document File"), 0, 64 * MB, MoreFormats.Bounded(64 * MB, "hwp")) { Description = "Hangul 3.x document" },
            new FileSignature(FileCategory.Documents, "wk1", new byte[] { 0x00, 0x00, 0x02, 0x00, 0x06, 0x04, 0x06, 0x00 }, 0, 16 * MB, MoreFormats.Bounded(16 * MB, "wk1")) { Description = "Lotus 1-2-3 worksheet" },
            new FileSignature(FileCategory.Documents, "wk3", new byte[] { 0x00, 0x00, 0x1A, 0x00, 0x00, 0x10, 0x04, 0x00 }, 0, 16 * MB, MoreFormats.Bounded(16 * MB, "wk3")) { Description = "Lotus 1-2-3 worksheet (v3+)" },
            new FileSignature(FileCategory.Documents, "dwg", A("AC10"), 0, 256 * MB, DocumentFormats.Dwg) { Description = "AutoCAD drawing" },
            new FileSignature(FileCategory.Email, "eml", A("Return-Path:"), 0, 64 * MB, TextFormats.Mime) { Description = "E-mail message / web archive (EML / MHT)" },
            new FileSignature(FileCategory.Email, "eml", A("Received: "), 0, 64 * MB, TextFormats.Mime) { Description = "E-mail message" },
            new FileSignature(FileCategory.Email, "eml", A("Delivered-To:"), 0, 64 * MB, TextFormats.Mime) { Description = "E-mail message" },
            new FileSignature(FileCategory.Email, "eml", A("MIME-Version:"), 0, 64 * MB, TextFormats.Mime) { Description = "E-mail message / web archive (EML / MHT)" },
            new FileSignature(FileCategory.Email, "mbox", A("From "), 0, 4 * GB, TextFormats.Mbox) { Description = "mbox mailbox (Thunderbird, Apple Mail, Gmail Takeout)" },
            new FileSignature(FileCategory.Email, "pst", A("!BDN"), 0, 64 * GB, DocumentFormats.Pst) { Description = "Outlook data file" },
            new FileSignature(FileCategory.Email, "dbx", new byte[] { 0xCF, 0xAD, 0x12, 0xFE }, 0, 2 * GB, MoreFormats.Bounded(2 * GB, "dbx")) { Description = "Outlook Express folder" },

            // ---------------------------------------------------------------- archives
            new FileSignature(FileCategory.Archives, "zip", new byte[] { 0x50, 0x4B, 0x03, 0x04 }, 0, 4 * GB, ArchiveFormats.Zip)
            { Description = "ZIP and ZIP-based documents (DOCX / XLSX / PPTX / ODT / ODS / ODP / EPUB / XPS / Pages / Numbers / Keynote)" },
            new FileSignature(FileCategory.Archives, "rar", A("Rar!\x1A\x07"), 0, 32 * GB, ArchiveFormats.Rar) { Description = "RAR archive" },
            new FileSignature(FileCategory.Archives, "7z", new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }, 0, 64 * GB, ArchiveFormats.SevenZip) { Description = "7-Zip archive" },
            new FileSignature(FileCategory.Archives, "gz", new byte[] { 0x1F, 0x8B, 0x08 }, 0, 4 * GB, ArchiveFormats.Gzip) { Description = "gzip archive" },
            new FileSignature(FileCategory.Archives, "bz2", A("BZh"), 0, 4 * GB, MoreFormats.Bounded(4 * GB, "bz2")) { Description = "bzip2 archive" },
            new FileSignature(FileCategory.Archives, "xz", new byte[] { 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00 }, 0, 4 * GB, MoreFormats.Bounded(4 * GB, "xz")) { Description = "xz archive" },
            new FileSignature(FileCategory.Archives, "cab", A("MSCF"), 0, 2 * GB, MoreFormats.Cab) { Description = "Windows cabinet" },
            new FileSignature(FileCategory.Archives, "tar", A("ustar"), 257, 64 * GB, MoreFormats.Tar) { Description = "tar archive" },
            new FileSignature(FileCategory.Archives, "iso", A("CD001"), 0x8001, 64 * GB, MoreFormats.Iso) { Description = "ISO 9660 disc image" },

            // ---------------------------------------------------------------- more archives, programs, system files, fonts
            new FileSignature(FileCategory.Archives, "lz4", new byte[] { 0x04, 0x22, 0x4D, 0x18 }, 0, 64 * GB, ExtraFormats.Lz4) { Description = "LZ4 archive" },
            new FileSignature(FileCategory.Archives, "zst", new byte[] { 0x28, 0xB5, 0x2F, 0xFD }, 0, 64 * GB, ExtraFormats.Zstd) { Description = "Zstandard archive" },
            new FileSignature(FileCategory.Archives, "deb", A("!<arch>\n"), 0, 8 * GB, ExtraFormats.Ar) { Description = "Debian package / ar archive" },
            new FileSignature(FileCategory.Archives, "sit", A("StuffIt"), 0, 4 * GB, MoreFormats.Bounded(4 * GB, "sit")) { Description = "StuffIt archive" },
            new FileSignature(FileCategory.Other, "exe", new byte[] { 0x4D, 0x5A }, 0, 4 * GB, MoreFormats.Pe) { Description = "Windows program / library" },
            new FileSignature(FileCategory.Other, "elf", new byte[] { 0x7F, 0x45, 0x4C, 0x46 }, 0, 2 * GB, ExtraFormats.Elf) { Description = "Linux / Android program or library (ELF)" },
            new FileSignature(FileCategory.Other, "macho", new byte[] { 0xCF, 0xFA, 0xED, 0xFE }, 0, 4 * GB, ExtraFormats.MachO) { Description = "Mac program or library (64-bit)" },
            new FileSignature(FileCategory.Other, "macho", new byte[] { 0xCE, 0xFA, 0xED, 0xFE }, 0, 4 * GB, ExtraFormats.MachO) { Description = "Mac program or library (32-bit)" },
            new FileSignature(FileCategory.Other, "dex", A("dex\n"), 0, 256 * MB, ExtraFormats.Dex) { Description = "Android Dalvik executable" },
            new FileSignature(FileCategory.Other, "lnk", new byte[] { 0x4C, 0x00, 0x00, 0x00, 0x01, 0x14, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 }, 0, 256 * 1024, ExtraFormats.Lnk) { Description = "Windows shortcut" },
            new FileSignature(FileCategory.Other, "evtx", A("ElfFile\0"), 0, 4 * GB, ExtraFormats.Evtx) { Description = "Windows event log" },
            new FileSignature(FileCategory.Other, "hiv", A("regf"), 0, 2 * GB, ExtraFormats.RegistryHive) { Description = "Windows registry hive" },
            new FileSignature(FileCategory.Other, "pcap", new byte[] { 0xD4, 0xC3, 0xB2, 0xA1 }, 0, 4 * GB, ExtraFormats.Pcap) { Description = "Network capture (Wireshark)" },
            new FileSignature(FileCategory.Other, "pcap", new byte[] { 0xA1, 0xB2, 0xC3, 0xD4 }, 0, 4 * GB, ExtraFormats.Pcap) { Description = "Network capture (Wireshark, big-endian)" },
            new FileSignature(FileCategory.Other, "pem", A("-----BEGIN "), 0, MB, ExtraFormats.Pem) { Description = "Certificate or key (PEM)" },
            new FileSignature(FileCategory.Other, "ttf", new byte[] { 0x00, 0x01, 0x00, 0x00 }, 0, 256 * MB, ExtraFormats.Sfnt) { Description = "TrueType font" },
            new FileSignature(FileCategory.Other, "otf", A("OTTO"), 0, 256 * MB, ExtraFormats.Sfnt) { Description = "OpenType font" },
            new FileSignature(FileCategory.Other, "ttc", A("ttcf"), 0, 512 * MB, ExtraFormats.Sfnt) { Description = "TrueType font collection" },
            new FileSignature(FileCategory.Other, "woff", A("wOFF"), 0, 64 * MB, ExtraFormats.Woff) { Description = "Web font (WOFF)" },
            new FileSignature(FileCategory.Other, "woff2", A("wOF2"), 0, 64 * MB, ExtraFormats.Woff) { Description = "Web font (WOFF2)" },

            // ---------------------------------------------------------------- 3D, GIS, scientific and other specialist formats
            new FileSignature(FileCategory.Other, "glb", A("glTF"), 0, 2 * GB, CatalogFormats.Glb) { Description = "glTF 3D model (binary)" },
            new FileSignature(FileCategory.Other, "3ds", new byte[] { 0x4D, 0x4D }, 0, GB, CatalogFormats.Studio3ds) { Description = "3D Studio model" },
            new FileSignature(FileCategory.Other, "shp", new byte[] { 0x00, 0x00, 0x27, 0x0A }, 0, 4 * GB, CatalogFormats.Shapefile) { Description = "GIS shapefile" },
            new FileSignature(FileCategory.Other, "las", A("LASF"), 0, 64 * GB, CatalogFormats.Las) { Description = "LAS / LAZ point cloud" },
            new FileSignature(FileCategory.Other, "e57", A("ASTM-E57"), 0, 64 * GB, CatalogFormats.E57) { Description = "E57 point cloud" },
            new FileSignature(FileCategory.Other, "step", A("ISO-10303-21;"), 0, 256 * MB, CatalogFormats.Step) { Description = "STEP CAD / IFC building model" },
            new FileSignature(FileCategory.Other, "pcapng", new byte[] { 0x0A, 0x0D, 0x0D, 0x0A }, 0, 8 * GB, CatalogFormats.PcapNg) { Description = "Network capture (pcapng)" },
            new FileSignature(FileCategory.Other, "dmp", A("MDMP"), 0, 64 * GB, CatalogFormats.MiniDump) { Description = "Windows memory dump" },
            new FileSignature(FileCategory.Database, "db-wal", new byte[] { 0x37, 0x7F, 0x06, 0x82 }, 0, 16 * GB, CatalogFormats.SqliteWal) { Description = "SQLite write-ahead log" },
            new FileSignature(FileCategory.Database, "db-wal", new byte[] { 0x37, 0x7F, 0x06, 0x83 }, 0, 16 * GB, CatalogFormats.SqliteWal) { Description = "SQLite write-ahead log" },
            new FileSignature(FileCategory.Audio, "dsf", A("DSD "), 0, 64 * GB, CatalogFormats.Dsf) { Description = "DSD audio (DSF)" },
            new FileSignature(FileCategory.Audio, "dff", A("FRM8"), 0, 64 * GB, CatalogFormats.Dff) { Description = "DSD audio (DSDIFF)" },
            new FileSignature(FileCategory.Audio, "wv", A("wvpk"), 0, 4 * GB, CatalogFormats.WavPack) { Description = "WavPack audio" },
            new FileSignature(FileCategory.Audio, "voc", A("Creative Voice File\x1A"), 0, 512 * MB, CatalogFormats.Voc) { Description = "Creative Voice audio" },
            new FileSignature(FileCategory.Audio, "it", A("IMPM"), 0, 64 * MB, MoreFormats.Bounded(64 * MB, "it")) { Description = "Impulse Tracker module" },
            new FileSignature(FileCategory.Audio, "xm", A("Extended Module: "), 0, 64 * MB, MoreFormats.Bounded(64 * MB, "xm")) { Description = "FastTracker module" },
            new FileSignature(FileCategory.Audio, "s3m", A("SCRM"), 44, 64 * MB, MoreFormats.Bounded(64 * MB, "s3m")) { Description = "ScreamTracker module" },
            new FileSignature(FileCategory.Video, "ivf", A("DKIF"), 0, 16 * GB, CatalogFormats.Ivf) { Description = "IVF video (VP8 / VP9 / AV1)" },
            new FileSignature(FileCategory.Video, "dpx", A("SDPX"), 0, 4 * GB, CatalogFormats.FilmFrame) { Description = "DPX film frame" },
            new FileSignature(FileCategory.Video, "dpx", A("XPDS"), 0, 4 * GB, CatalogFormats.FilmFrame) { Description = "DPX film frame" },
            new FileSignature(FileCategory.Video, "cin", new byte[] { 0x80, 0x2A, 0x5F, 0xD7 }, 0, 4 * GB, CatalogFormats.FilmFrame) { Description = "Cineon film frame" },
            new FileSignature(FileCategory.Video, "h264", new byte[] { 0x00, 0x00, 0x00, 0x01, 0x67 }, 0, 4 * GB, MoreFormats.Bounded(4 * GB, "h264")) { Description = "H.264 video stream" },
            new FileSignature(FileCategory.Video, "hevc", new byte[] { 0x00, 0x00, 0x00, 0x01, 0x40, 0x01 }, 0, 4 * GB, MoreFormats.Bounded(4 * GB, "hevc")) { Description = "H.265 / HEVC video stream" },
            new FileSignature(FileCategory.Photos, "jp2", new byte[] { 0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50, 0x20, 0x20, 0x0D, 0x0A, 0x87, 0x0A }, 0, GB, CatalogFormats.Boxes("jp2", "jp2c")) { Description = "JPEG 2000" },
            new FileSignature(FileCategory.Photos, "jxl", new byte[] { 0x00, 0x00, 0x00, 0x0C, 0x4A, 0x58, 0x4C, 0x20, 0x0D, 0x0A, 0x87, 0x0A }, 0, GB, CatalogFormats.Boxes("jxl", "jxlc", "jxlp")) { Description = "JPEG XL" },
            new FileSignature(FileCategory.Photos, "qoi", A("qoif"), 0, 2 * GB, CatalogFormats.Qoi) { Description = "QOI image" },
            new FileSignature(FileCategory.Photos, "exr", new byte[] { 0x76, 0x2F, 0x31, 0x01 }, 0, GB, MoreFormats.Bounded(GB, "exr")) { Description = "OpenEXR image" },
            new FileSignature(FileCategory.Photos, "xcf", A("gimp xcf "), 0, GB, MoreFormats.Bounded(GB, "xcf")) { Description = "GIMP image" },
            new FileSignature(FileCategory.Photos, "xmp", A("<x:xmpmeta"), 0, 8 * MB, TextFormats.Block("</x:xmpmeta>", "xmp")) { Description = "XMP metadata" },
            new FileSignature(FileCategory.Other, "wasm", new byte[] { 0x00, 0x61, 0x73, 0x6D, 0x01, 0x00, 0x00, 0x00 }, 0, GB, CatalogFormats.Wasm) { Description = "WebAssembly module" },
            new FileSignature(FileCategory.Other, "der", new byte[] { 0x30, 0x82 }, 0, MB, CatalogFormats.Der) { Description = "Certificate (DER) or PKCS#12 bundle" },
            new FileSignature(FileCategory.Other, "safetensors", new byte[] { 0x7B }, 8, 64 * GB, CatalogFormats.SafeTensors) { Description = "safetensors AI model" },
            new FileSignature(FileCategory.Other, "gguf", A("GGUF"), 0, 64 * GB, CatalogFormats.Checked(8, h => { var v = ExtraFormats.Le32(h, 4); return v >= 1 && v <= 3; }, 64 * GB, "gguf")) { Description = "GGUF AI model" },
            new FileSignature(FileCategory.Other, "age", A("age-encryption.org/v1"), 0, 4 * GB, MoreFormats.Bounded(4 * GB, "age")) { Description = "age-encrypted file" },
            new FileSignature(FileCategory.Other, "kdb", new byte[] { 0x03, 0xD9, 0xA2, 0x9A, 0x65, 0xFB, 0x4B, 0xB5 }, 0, 32 * MB, MoreFormats.Bounded(32 * MB, "kdb")) { Description = "KeePass 1.x database" },
            new FileSignature(FileCategory.Other, "dcm", A("DICM"), 128, 2 * GB, MoreFormats.Bounded(2 * GB, "dcm")) { Description = "DICOM medical image" },
            new FileSignature(FileCategory.Other, "h5", new byte[] { 0x89, 0x48, 0x44, 0x46, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8 * GB, MoreFormats.Bounded(8 * GB, "h5")) { Description = "HDF5 scientific data / Keras model" },
            new FileSignature(FileCategory.Other, "npy", new byte[] { 0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y' }, 0, 4 * GB, MoreFormats.Bounded(4 * GB, "npy")) { Description = "NumPy array" },
            new FileSignature(FileCategory.Other, "blend", A("BLENDER"), 0, 2 * GB, MoreFormats.Bounded(2 * GB, "blend")) { Description = "Blender scene" },
            new FileSignature(FileCategory.Other, "fbx", A("Kaydara FBX Binary"), 0, GB, MoreFormats.Bounded(GB, "fbx")) { Description = "FBX 3D model" },

            // ---------------------------------------------------------------- ROMs and game data
            new FileSignature(FileCategory.Games, "nes", A("NES\x1A"), 0, 16 * MB, CatalogFormats.Nes) { Description = "NES game ROM" },
            new FileSignature(FileCategory.Games, "gb", new byte[] { 0xCE, 0xED, 0x66, 0x66, 0xCC, 0x0D, 0x00, 0x0B }, 0x104, 8 * MB, CatalogFormats.GameBoy) { Description = "Game Boy / Color game ROM" },
            new FileSignature(FileCategory.Games, "gba", new byte[] { 0x24, 0xFF, 0xAE, 0x51, 0x69, 0x9A, 0xA2, 0x21 }, 4, 32 * MB, MoreFormats.Bounded(32 * MB, "gba")) { Description = "Game Boy Advance game ROM" },
            new FileSignature(FileCategory.Games, "wad", A("IWAD"), 0, 512 * MB, CatalogFormats.Wad) { Description = "Doom game data" },
            new FileSignature(FileCategory.Games, "wad", A("PWAD"), 0, 512 * MB, CatalogFormats.Wad) { Description = "Doom game data (patch)" },
            new FileSignature(FileCategory.Archives, "cpio", A("070701"), 0, 64 * GB, CatalogFormats.Cpio) { Description = "cpio archive" },
            new FileSignature(FileCategory.Archives, "cpio", A("070702"), 0, 64 * GB, CatalogFormats.Cpio) { Description = "cpio archive (CRC)" },
            new FileSignature(FileCategory.Archives, "vmdk", A("KDMV"), 0, 16 * GB, MoreFormats.Bounded(16 * GB, "vmdk")) { Description = "VMware virtual disk" },
            new FileSignature(FileCategory.Archives, "qcow2", new byte[] { (byte)'Q', (byte)'F', (byte)'I', 0xFB }, 0, 16 * GB, CatalogFormats.Checked(8, h => { var v = ExtraFormats.Be32(h, 4); return v == 2 || v == 3; }, 16 * GB, "qcow2")) { Description = "QEMU virtual disk" },
            new FileSignature(FileCategory.Archives, "vhdx", A("vhdxfile"), 0, 16 * GB, MoreFormats.Bounded(16 * GB, "vhdx")) { Description = "Hyper-V virtual disk (VHDX)" },
            new FileSignature(FileCategory.Archives, "vdi", new byte[] { 0x7F, 0x10, 0xDA, 0xBE }, 64, 16 * GB, MoreFormats.Bounded(16 * GB, "vdi")) { Description = "VirtualBox virtual disk" },
            new FileSignature(FileCategory.Archives, "vhd", A("conectix"), 0, 16 * GB, MoreFormats.Bounded(16 * GB, "vhd")) { Description = "Virtual hard disk (VHD)" },
            new FileSignature(FileCategory.Documents, "vtt", A("WEBVTT"), 0, 8 * MB, TextFormats.Plain("vtt")) { Description = "WebVTT subtitles" },
            new FileSignature(FileCategory.Documents, "ass", A("[Script Info]"), 0, 8 * MB, TextFormats.Plain("ass")) { Description = "Advanced SubStation subtitles" },
            new FileSignature(FileCategory.Documents, "tex", A("\\documentclass"), 0, 8 * MB, TextFormats.Block("\\end{document}", "tex")) { Description = "LaTeX document" },
            new FileSignature(FileCategory.Bookmarks, "url", A("[InternetShortcut]"), 0, 1 << 16, TextFormats.Plain("url")) { Description = "Internet shortcut" },
            new FileSignature(FileCategory.Other, "desktop", A("[Desktop Entry]"), 0, 1 << 16, TextFormats.Plain("desktop")) { Description = "Linux launcher" },
            new FileSignature(FileCategory.Documents, "reg", A("Windows Registry Editor"), 0, 32 * MB, TextFormats.Plain("reg")) { Description = "Registry export" },
            new FileSignature(FileCategory.Documents, "reg", A("REGEDIT4"), 0, 32 * MB, TextFormats.Plain("reg")) { Description = "Registry export (old)" },
            new FileSignature(FileCategory.Documents, "sh", A("#!/bin/sh"), 0, 8 * MB, TextFormats.Plain("sh")) { Description = "Shell script" },
            new FileSignature(FileCategory.Documents, "sh", A("#!/bin/bash"), 0, 8 * MB, TextFormats.Plain("sh")) { Description = "Shell script" },
            new FileSignature(FileCategory.Documents, "sh", A("#!/usr/bin/env bash"), 0, 8 * MB, TextFormats.Plain("sh")) { Description = "Shell script" },
            new FileSignature(FileCategory.Documents, "py", A("#!/usr/bin/env python"), 0, 8 * MB, TextFormats.Plain("py")) { Description = "Python script" },
            new FileSignature(FileCategory.Documents, "py", A("#!/usr/bin/python"), 0, 8 * MB, TextFormats.Plain("py")) { Description = "Python script" },
        };
        // Returns the List itself, typed as read-only, in the order written above; that order also
        // sets the order of the arrays in ExtensionsByCategory. Some headers overlap, so one
        // position can match more than one entry. The 3ds bytes 0x4D 0x4D are the start of the
        // big-endian TIFF header. The mts entry tests a single 0x47 at offset 4, while the ts
        // entry starts with the same byte at offset 0. The safetensors entry tests a single 0x7B
        // at offset 8, the byte that also opens the JSON headers. The kdbx and kdb headers differ
        // in only one byte.
        return signatures;
    }
}
