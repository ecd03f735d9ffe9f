/*
 * Sorts a file name into a broad user-facing category. Classify first checks whole-name patterns
 * (Office lock files, Word working copies and AutoRecovery saves, browser bookmark stores) and
 * only then looks up the last extension in a case-insensitive table. Build creates that table
 * once, when the class is first used, and Classify, KnownExtensions and HasExtension all read the
 * same map. Build assigns rather than adds, so an extension listed under several categories ends
 * up in the last one written, and the order of the Add calls decides the result. DisplayName turns
 * a category into its label.
 */
namespace DraraTo.Core.Recovery;

/// <summary>
/// Maps a file to a user-facing category (Photos, Documents, Videos...) rather than to
/// a forensic file type: "show me my photos".
/// </summary>
/// <remarks>
/// The extension table below is the source of truth. A file whose extension is not
/// catalogued falls into <see cref="FileCategory.Other"/>.
/// </remarks>
public static class FileCategories
{
    /// <summary>
    /// The static initializer runs Build before any member reads the map, and nothing in the class
    /// writes to it afterwards.
    /// </summary>
    private static readonly Dictionary<string, FileCategory> ByExtension = Build();

    /// <summary>
    /// Only the file-name segment is tested, ordinally, so "~$Report.docx" counts but
    /// "C:\~$x\a.docx" does not, because its file name is "a.docx".
    /// </summary>
    public static bool IsOfficeLockFile(string fileName) =>
        Path.GetFileName(fileName).StartsWith("~$", StringComparison.Ordinal);

    /// <summary>
    /// The category of <paramref name="fileName"/>, judged by name and extension. Unknown or missing
    /// extensions fall into <see cref="FileCategory.Other"/> rather than being rejected.
    /// </summary>
    public static FileCategory Classify(string fileName)
    {
        var name = Path.GetFileName(fileName);
        // Lock files are caught before the extension lookup, which would otherwise return
        // Documents for "~$Report.docx".
        if (IsOfficeLockFile(name)) return FileCategory.Other;

        // Word's temporary working copies (~WRS..., ~WRD...) and its AutoRecovery saves
        // are abandoned working copies.
        if (name.StartsWith("~WR", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("AutoRecovery save of", StringComparison.OrdinalIgnoreCase))
            return FileCategory.Unsaved;

        // Browser bookmark stores: the Chromium Bookmarks file and its backup, Firefox's
        // places.sqlite, and exported bookmarks.html.
        if (name.Equals("Bookmarks", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Bookmarks.bak", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("places.sqlite", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("bookmarks.html", StringComparison.OrdinalIgnoreCase))
            return FileCategory.Bookmarks;

        // Path.GetExtension keeps only the final suffix, so "backup.tar.gz" is looked up as "gz"
        // and lands in Archives. A name with no dot, or ending in a dot, yields an empty string
        // and falls to Other.
        var extension = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
        return extension.Length > 0 && ByExtension.TryGetValue(extension, out var category)
            ? category
            : FileCategory.Other;
    }

    /// <summary>
    /// Any category without its own arm, Other included, gets the label "Other".
    /// </summary>
    public static string DisplayName(FileCategory category) => category switch
    {
        FileCategory.Photos => "Photos",
        FileCategory.Documents => "Documents",
        FileCategory.Video => "Video",
        FileCategory.Audio => "Audio",
        FileCategory.Email => "Email",
        FileCategory.Archives => "Archives",
        FileCategory.Database => "Database",
        FileCategory.WebFiles => "Webfiles",
        FileCategory.Bookmarks => "Browser Bookmarks",
        FileCategory.Unsaved => "Unsaved files",
        FileCategory.Games => "Game",
        _ => "Other"
    };

    /// <summary>
    /// Every catalogued extension, written dotless; lookups ignore case.
    /// </summary>
    public static IReadOnlyCollection<string> KnownExtensions => ByExtension.Keys;

    /// <summary>
    /// True when an extension catalogued under <paramref name="category"/> equals the
    /// query or begins with it. Queries shorter than two characters match nothing.
    /// </summary>
    public static bool HasExtension(FileCategory category, string query)
    {
        // Keys are stored without a dot, so ".jp" matches nothing, while "jp" matches "jpg" under
        // Photos.
        if (query.Length < 2) return false;
        // This scans every key. Only each extension's final category counts, so
        // HasExtension(Documents, "html") is false: a later Add moved "html" to WebFiles.
        foreach (var (extension, itsCategory) in ByExtension)
            if (itsCategory == category &&
                (extension.Equals(query, StringComparison.OrdinalIgnoreCase) ||
                 extension.StartsWith(query, StringComparison.OrdinalIgnoreCase)))
                return true;
        return false;
    }

    private static Dictionary<string, FileCategory> Build()
    {
        // The ordinal ignore-case comparer makes "JPG" and "jpg" one key, matching the
        // case-insensitive checks in Classify and HasExtension.
        var map = new Dictionary<string, FileCategory>(StringComparer.OrdinalIgnoreCase);
        // Add writes through the indexer, so a repeated extension overwrites the earlier entry
        // instead of throwing. The last call that names an extension wins.
        void Add(FileCategory category, string extensions)
        {
            // RemoveEmptyEntries drops the gaps left by doubled spaces, so each token is exactly
            // one extension.
            foreach (var ext in extensions.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                map[ext] = category;
        }

        Add(FileCategory.Photos,    "jpg jpeg jpe jfif png gif bmp dib tif tiff psd psb webp heic heif avif ico cur icns svg emf wmf cr2 cr3 crw nef nrw arw srf sr2 dng orf rw2 raf pef srw x3f 3fr mef erf dcr kdc mrw raw rwl mos iiq fff cap ai xcf sketch fig cdr tga pcx ppm pgm pbm pnm exr hdr jp2 j2k jxr jxl");
        Add(FileCategory.Video,     "mp4 m4v mov qt avi mkv webm wmv asf flv f4v swf 3gp 3g2 mpg mpeg mpe m2v m1v ts m2ts mts vob ogv rm rmvb divx xvid dv mxf r3d braw mod tod");
        Add(FileCategory.Audio,     "mp3 wav wave flac ogg oga opus m4a m4b m4p aac ac3 dts wma aif aiff aifc mid midi ape wv tta amr awb au ra ram caf mka mpc vqf spx");
        // Several entries here, such as html, css, js, sqlite, db and dbf, are reassigned by later
        // calls and end up elsewhere. For example, "sqlite" finishes as Database and "css" as
        // WebFiles.
        Add(FileCategory.Documents, "doc docx docm dot dotx dotm rtf odt ott odm fodt sxw stw sdw wps wpt wpd wp wp5 wri abw zabw lwp hwp hwpx hwt pages cwk xls xlsx xlsm xlsb xlt xltx xltm xla xlam xlw ods ots fods sxc stc sdc et ett numbers csv tsv wk1 wk3 wk4 wks wq1 qpw 123 ppt pptx pptm pps ppsx ppsm pot potx potm ppam sldx sldm thmx odp otp fodp sxi sti sdd dps dpt key pdf xps oxps ps eps djvu djv epub mobi azw azw3 kfx prc fb2 lit lrf chm hlp vsd vsdx vsdm vss vssx vssm vst vstx vstm vdx odg otg fodg sxd sda pub mpp mpt mpx one onepkg onetoc2 pmd p65 qxd qxp indd dwg dxf dwf dgn sqlite sqlite3 db kdbx kdb accdb accde mdb mde odb odf dbf ofx qfx qif qbw qbb qbo tax txt text log md markdown rst adoc org nfo tex bib ris xml xsl xslt xsd dtd json yaml yml toml ini cfg conf properties reg inf html htm mht mhtml xhtml plist kml gpx rss opml vcf ics srt sub ass vtt c h cpp hpp cc cs vb java kt swift py rb pl php asp aspx jsp js jsx tsx css scss less sql sh bash bat cmd ps1 psm1 vbs lua go rs asm pas ipynb gradle");
        // "nsf" is written here but reassigned to Database by the database call further down.
        Add(FileCategory.Email,     "pst ost pab msg eml emlx mbox dbx nsf edb olm");
        Add(FileCategory.Archives,
            "zip zipx rar 7z gz gzip tgz tar tbz2 bz2 xz lz lzma z cab arj lzh lha ace iso img dmg jar apk war lz4 zst zstd deb rpm sit sitx hqx cpio rpm deb pkg msi wim vhd vhdx vmdk");

        // databases
        Add(FileCategory.Database,  "sqlite sqlite3 db db3 s3db sdb accdb accde mdb mde odb dbf frm ibd myd myi mdf ndf ldf sdf kdbx kdb realm fdb gdb nsf");

        // webfiles: web pages and their source
        Add(FileCategory.WebFiles,  "html htm mht mhtml xhtml shtml css scss sass less js mjs jsx tsx php php3 phtml asp aspx ascx jsp cshtml vue svelte rss atom webmanifest har");

        // Internet shortcuts point at a page without being one - their own category, not Webfiles
        Add(FileCategory.Bookmarks, "url webloc website");

        // unsaved Office autosaves
        Add(FileCategory.Unsaved, "asd wbk xar tmp~ autosave");

        Add(FileCategory.Games, "sav rpgsave es3 pak vpk bsa ba2 esp esm esl unity3d assets bundle uasset upk gba gbc gb nds 3ds cia nes sfc smc n64 z64 v64 gcm wbfs xci nsp xex wad pbp cso chd mca srm");
        // Mapping these to Other gives the same Classify result as leaving them out. It does list
        // them in KnownExtensions, and it lets HasExtension(Other, "ex") find "exe".
        Add(FileCategory.Other, "exe dll sys scr com ocx cpl drv msc");

        // less common extensions, by category
        Add(FileCategory.Documents, "ltx tab shw azw4 pdb cbz cbr cb7 cbt cba pyw pyi pyc cxx hxx csx fs fsx xaml resx class kts scala groovy m mm pm r dart ex exs erl hs zsh fish ahk sln slnx csproj vbproj fsproj vcxproj props targets cmake config env editorconfig idml indt afpub");
        Add(FileCategory.Photos, "pic jpf jpx sgi rgb ras iff lbm qoi pam pfm ani svgz cmx kra ora clip sai sai2 procreate afphoto afdesign xd lrcat lrtemplate xmp pp3 dop");
        Add(FileCategory.Audio, "w64 rf64 bwf pcm alac tak dss ds2 voc sph gsm dsf dff eac3 mp2 mpa snd kar rmi xm it s3m mptm aa aax musicxml mxl mscz mscx sib mus musx m3u m3u8 pls asx xspf wpl cue aup aup3 als flp rpp cpr npr ptx sesx band logicx");
        Add(FileCategory.Video, "mpv m2t vro wtv dvr-ms f4p f4a f4b gxf dif ari crm cine h264 264 h265 265 hevc av1 ivf dpx cin ssa smi sami sbv ttml dfxp scc stl itt sup idx prproj aep aepx drp veg mlt kdenlive otio fcpxml");
        Add(FileCategory.Archives, "lzo br txz ar swm esd z01 z02 r00 r01 udf nrg mds ccd dd e01 ex01 s01 aff aff4 vdi qcow qcow2 hdd vmx vmxf vbox ovf ova vmcx vmsd vmsn vmem vmrs avhd avhdx tib tibx vbk vib vrb mrimg adi bkf sparseimage sparsebundle appimage msp msix msixbundle appx appxbundle aab apks xapk ear ipa");
        Add(FileCategory.Email, "mbx vcard contact wab ical ifb vcs");
        // Backup and data-interchange suffixes such as "bak" and "parquet" are catalogued as
        // Database here. No earlier call names them.
        Add(FileCategory.Database, "dump backup bak jsonl ndjson parquet arrow feather avro orc bson msgpack");

        Add(FileCategory.Games, "save unitypackage umap pck");

        // "tmp" and partial-download suffixes join the Unsaved entries written earlier, alongside
        // "tmp~". A name like "~WRS0001.tmp" is already caught by the name check in Classify.
        Add(FileCategory.Unsaved, "tmp temp swp swo part crdownload download");
        // As the final call, nothing can override the categories it assigns.
        Add(FileCategory.Other, "ko so dylib app dex evtx evt etl dmp mdmp lnk desktop dwfx step stp iges igs sat sab x_t x_b sldprt sldasm slddrw ipt iam idw f3d f3z 3dm fcstd rvt rfa rte ifc ifczip pln pla skp obj fbx dae blend max ma mb c4d lwo lws gltf glb usd usda usdc usdz abc 3mf ply amf gcode mtl dds ktx ktx2 sbsar spp kicad_pcb kicad_sch kicad_pro sch brd pcb gbr ger drl ttf otf ttc otc woff woff2 pfb bdf pcf fon fnt dcm dicom nii nrrd mha mhd h5 hdf5 hdf h4 nc cdf fits fit fts mat npy npz rds rdata zsav por dta sas7bdat xpt shp shx prj geojson gpkg gml kmz asc dem vrt mbtiles tcx las laz e57 pcd fasta fa fna fastq fq sam bam cram bcf crypt12 crypt14 crypt15 ldb sst cer crt der pem pfx p12 p7b p7c p7s jks keystore gpg pgp age opvault agilekeychain hc tc onnx pt pth safetensors gguf tflite pb keras pcap pcapng");
        // The finished map goes to the field initializer and is not modified again.
        return map;
    }
}
