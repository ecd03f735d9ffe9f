#!/usr/bin/env bash
# Makes the quick-scan test images (QuickScanTests): one small volume per file system, each with
# files written and then deleted by that file system's own tools where Debian has them. The
# deleted files hold `seq 1 N` text, so the tests know their bytes. Run as root, once; the
# gzipped results are committed.
# Needs: ntfs-3g mtools dosfstools exfatprogs exfat-fuse e2fsprogs apfsprogs python3, a kernel
# with ext4 and fuse, and loop devices.
set -euo pipefail
cd "$(dirname "$0")"
work=$(mktemp -d); mnt=$work/mnt; mkdir "$mnt"
trap 'umount "$mnt" 2>/dev/null || true; rm -rf "$work"' EXIT
keep() { printf 'Kept on the volume.\n' >"$1"; }
pack() { gzip -9n <"$work/$1" >"$1.gz"; }

# NTFS, 4 MiB: \Docs\report.txt deleted; budget.txt and todo.txt deleted to the Recycle Bin (each
# a $R payload and its $I record, in the Windows 10 and the Windows 7 layout), the bin then emptied.
truncate -s 4M "$work/ntfs.img"
mkntfs -F -f -q -L DRARATO -c 4096 "$work/ntfs.img" 2>/dev/null
ntfs-3g "$work/ntfs.img" "$mnt"
bin="$mnt/\$Recycle.Bin/S-1-5-21-1004336348-1177238915-682003330-1001"
mkdir -p "$mnt/Docs" "$bin"
keep "$mnt/Docs/keep.txt"
seq 1 1500 >"$mnt/Docs/report.txt"
seq 1 1200 >"$bin/\$RQ7W2LX.txt"
seq 1 900 >"$bin/\$R8JD2QA.txt"
python3 - "$bin" <<'PY'
import os, struct, sys
def record(version, name, path):
    size = os.path.getsize(os.path.join(sys.argv[1], '$R' + name))
    path = (path + '\0').encode('utf-16-le')
    # version, original size, deletion time (FILETIME), then the path: version 2 gives its length
    # in characters, version 1 pads it to 260 characters
    head = struct.pack('<qqq', version, size, 133500000000000000)
    body = struct.pack('<i', len(path) // 2) + path if version == 2 else path.ljust(520, b'\0')
    open(os.path.join(sys.argv[1], '$I' + name), 'wb').write(head + body)
record(2, 'Q7W2LX.txt', 'C:\\Users\\Ana\\Documents\\budget.txt')
record(1, '8JD2QA.txt', 'C:\\Users\\Ana\\Desktop\\todo.txt')
PY
sync
rm "$mnt/Docs/report.txt" "$bin"/*
umount "$mnt"
pack ntfs.img

# FAT32, 34 MiB (the smallest FAT32 mkfs.fat makes): long names; a text file and a picture
# deleted, another picture kept for the deep scan to carve.
png() {   # a small, deterministic PNG
    python3 - "$1" "$2" <<'PY'
import struct, sys, zlib
seed = int(sys.argv[2])
rows = b''.join(b'\0' + bytes(((x * 7 + y * 13 + seed) * (x ^ y ^ seed)) & 255 for x in range(192)) for y in range(48))
chunk = lambda t, d: struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d))
open(sys.argv[1], 'wb').write(b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', 64, 48, 8, 2, 0, 0, 0))
                              + chunk(b'IDAT', zlib.compress(rows, 9)) + chunk(b'IEND', b''))
PY
}
truncate -s 34M "$work/fat32.img"
mkfs.fat -F 32 -n DRARATO "$work/fat32.img" >/dev/null
seq 1 3000 >"$work/notes.txt"; png "$work/sunset.png" 3; png "$work/kept.png" 5
mmd -i "$work/fat32.img" ::Photos
mcopy -i "$work/fat32.img" "$work/notes.txt" "::Photos/Holiday notes from the coast.txt"
mcopy -i "$work/fat32.img" "$work/sunset.png" "::Photos/Sunset over the bay.png"
mcopy -i "$work/fat32.img" "$work/kept.png" "::Photos/Kept picture.png"
mdel -i "$work/fat32.img" "::Photos/Holiday notes from the coast.txt" "::Photos/Sunset over the bay.png"
pack fat32.img

# exFAT, 4 MiB, through exfat-fuse (it wants a block device).
truncate -s 4M "$work/exfat.img"
mkfs.exfat -L DRARATO "$work/exfat.img" >/dev/null
loop=$(losetup -f --show "$work/exfat.img")
mount.exfat-fuse "$loop" "$mnt" >/dev/null
mkdir "$mnt/Travel plans"
keep "$mnt/Travel plans/keep.txt"
seq 1 2500 >"$mnt/Travel plans/Itinerary for the summer trip.txt"
sync
rm "$mnt/Travel plans/Itinerary for the summer trip.txt"
umount "$mnt"; losetup -d "$loop"
pack exfat.img

# ext4, 4 MiB, through the kernel: the delete clears the inode's extents, so only the journal's
# copy of the inode table block still maps the file.
truncate -s 4M "$work/ext4.img"
mkfs.ext4 -q -L DRARATO "$work/ext4.img"
mount -o loop "$work/ext4.img" "$mnt"
mkdir "$mnt/letters"
keep "$mnt/letters/keep.txt"
seq 1 4000 >"$mnt/letters/Letter to the council.txt"
sync
rm "$mnt/letters/Letter to the council.txt"
sync
umount "$mnt"
pack ext4.img

# HFS+, 2 MiB. Debian has no HFS+ formatter, so the script writes a journaled volume the way
# macOS leaves it after a delete: the live catalog leaf no longer lists the deleted file, the
# journal still holds that leaf as it was before, and the file's blocks are free but intact.
seq 1 2200 >"$work/draft.txt"
python3 - "$work/hfsplus.img" "$work/draft.txt" <<'PY'
import struct, sys
BS, TOTAL, NODE = 4096, 512, 4096
ALLOC, EXTENTS, CATALOG, NODES, JIB, JOURNAL, JBLOCKS = 1, 2, 3, 4, 7, 8, 16
NOW = 3786000000                                          # seconds since 1904
img = bytearray(BS * TOTAL)
used = set(range(JOURNAL + JBLOCKS)) | {TOTAL - 1}
put = lambda at, data: img.__setitem__(slice(at, at + len(data)), data)

def fork(size, blocks, start):
    return struct.pack('>QII', size, BS, blocks) + struct.pack('>II', start, blocks) + bytes(56)

def key(parent, name):
    u = name.encode('utf-16-be')
    return struct.pack('>HIH', 6 + len(u), parent, len(name)) + u

def folder(cnid, valence):
    return struct.pack('>hHIIIIIII', 1, 0, valence, cnid, NOW, NOW, NOW, NOW, 0) + bytes(56)

def file(cnid, size, start):
    blocks = (size + BS - 1) // BS
    return struct.pack('>hHIIIIIII', 2, 0, 0, cnid, NOW, NOW, NOW, NOW, 0) + bytes(56) + fork(size, blocks, start) + bytes(80)

def thread(kind, parent, name):
    return struct.pack('>hhI', kind, 0, parent) + key(0, name)[6:]

def leaf(records):
    n = bytearray(NODE)
    struct.pack_into('>IIbBHH', n, 0, 0, 0, -1, 1, len(records), 0)
    off = 14
    for i, r in enumerate(records):
        struct.pack_into('>H', n, NODE - 2 * (i + 1), off)
        n[off:off + len(r)] = r
        off += len(r)
    struct.pack_into('>H', n, NODE - 2 * (len(records) + 1), off)
    return n

def header(total, depth, root, leaves, maxkey, used_nodes, kcmp):
    n = bytearray(NODE)
    struct.pack_into('>IIbBHH', n, 0, 0, 0, 1, 0, 3, 0)
    struct.pack_into('>HIIIIHHII', n, 14, depth, root, leaves, root, root, NODE, maxkey, total, total - used_nodes)
    struct.pack_into('>HIBBI', n, 44, 0, BS, 0, kcmp, 6)
    for i in range(used_nodes): n[248 + i // 8] |= 0x80 >> (i % 8)
    for i, off in enumerate((14, 120, 248, NODE - 8)): struct.pack_into('>H', n, NODE - 2 * (i + 1), off)
    return n

kept, lost = b'Kept on the volume.\n', open(sys.argv[2], 'rb').read()
put(40 * BS, kept)
put(48 * BS, lost)
used |= {40}
before = [key(1, 'DRARATO') + folder(2, 1), key(2, '') + thread(3, 1, 'DRARATO'),
          key(2, 'Projects') + folder(16, 2), key(16, '') + thread(3, 2, 'Projects'),
          key(16, 'Draft of the proposal.txt') + file(18, len(lost), 48),
          key(16, 'keep.txt') + file(17, len(kept), 40),
          key(17, '') + thread(4, 16, 'keep.txt'), key(18, '') + thread(4, 16, 'Draft of the proposal.txt')]
after = before[:4] + before[5:7]

put(EXTENTS * BS, header(1, 0, 0, 0, 10, 1, 0))
put(CATALOG * BS, header(NODES, 1, 1, len(after), 516, 2, 0xCF))
put((CATALOG + 1) * BS, leaf(after))

# Journal info block, then the journal: its header (start == end: everything written home) and
# the last transaction, a block list naming catalog node 1 followed by that node's old copy.
put(JIB * BS, struct.pack('>I32xQQ', 1, JOURNAL * BS, JBLOCKS * BS))
jstart = JOURNAL * BS
put(jstart, struct.pack('<IIQQQIII', 0x4A4E4C78, 0x12345678, 2 * BS, 2 * BS, JBLOCKS * BS, BS, 0, 512))
put(jstart + BS, struct.pack('<HHIII', 2, 2, 3 * BS, 0, 0) + struct.pack('<QII', 0, 0, 0)
    + struct.pack('<QII', (CATALOG + 1) * BS // 512, NODE, 0))
put(jstart + 2 * BS, leaf(before))

bitmap = bytearray(BS)
for b in used: bitmap[b // 8] |= 0x80 >> (b % 8)
put(ALLOC * BS, bitmap)

vh = bytearray(512)
struct.pack_into('>2sHIIIIIIIIIIIIIIIIIQ', vh, 0, b'H+', 4, 0x100 | 0x2000, 0x4846534A, JIB, NOW, NOW, 0, NOW,
                 1, 1, BS, TOTAL, TOTAL - len(used), 56, BS, BS, 19, 1, 1)
vh[112:192] = fork(BS, 1, ALLOC)
vh[192:272] = fork(BS, 1, EXTENTS)
vh[272:352] = fork(NODES * NODE, NODES, CATALOG)
put(1024, vh)
put(len(img) - 1024, vh)
open(sys.argv[1], 'wb').write(img)
PY
pack hfsplus.img

# APFS, 128 MiB (the smallest mkapfs makes). Nothing on Linux writes files into APFS, so the
# script adds to mkapfs's empty container what a delete leaves behind: copy-on-write put every
# change to the file-system tree in a new node, so the node that still listed the deleted
# folder and file stays in a free block, and so does the file's data.
truncate -s 128M "$work/apfs.img"
mkapfs -L DRARATO "$work/apfs.img"
seq 1 1800 >"$work/soup.txt"
python3 - "$work/apfs.img" "$work/soup.txt" "Grandma's soup.txt" Kitchen <<'PY'
import struct, sys
NODE_BLOCK, DATA_BLOCK, BS = 26000, 26008, 4096            # free blocks in mkapfs's layout
img = open(sys.argv[1], 'r+b')
data = open(sys.argv[2], 'rb').read()
name, folder = sys.argv[3], sys.argv[4]
XID, NS = 1, 1_700_000_000 * 10**9

def crc32c(b, crc=0xFFFFFFFF):
    for x in b:
        crc ^= x
        for _ in range(8): crc = (crc >> 1) ^ (0x82F63B78 if crc & 1 else 0)
    return crc

def hdr(oid, kind): return struct.pack('<Q', oid | kind << 60)

def inode(oid, parent, mode, label, size=None):
    # xfields: the name, and for a file its data stream (size, allocated size, ...)
    fields = [(4, label.encode() + b'\0')] + ([(8, struct.pack('<QQQQQ', size, (size + BS - 1) // BS * BS, 0, size, 0))] if size else [])
    blob = struct.pack('<HH', len(fields), sum((len(d) + 7) & ~7 for _, d in fields))
    blob += b''.join(struct.pack('<BBH', t, 0x20 if t == 8 else 2, len(d)) for t, d in fields)
    blob += b''.join(d + bytes(-len(d) % 8) for _, d in fields)
    fixed = struct.pack('<QQQQQQQiIIIIIHHQ', parent, oid, NS, NS, NS, NS, 0, 1, 0, 0, 0, 99, 99, mode, 0, 0)
    return hdr(oid, 3), fixed + blob

def drec(parent, label, child, kind):
    n = label.encode() + b'\0'
    h = (~crc32c(label.encode('utf-32-le')) & 0x3FFFFF) << 10 | len(n)
    return hdr(parent, 9) + struct.pack('<I', h) + n, struct.pack('<QQH', child, NS, kind)

records = [inode(2, 1, 0o40755, 'root'), drec(2, folder, 16, 4), inode(16, 2, 0o40755, folder),
           drec(16, name, 17, 8), inode(17, 16, 0o100644, name, len(data)),
           (hdr(17, 8) + struct.pack('<Q', 0), struct.pack('<QQQ', (len(data) + BS - 1) // BS * BS, DATA_BLOCK, 0))]
# key order: object id, then record type, then name or offset
records.sort(key=lambda r: (struct.unpack('<Q', r[0][:8])[0] & (1 << 60) - 1, r[0][7] >> 4, r[0][8:]))

node = bytearray(BS)
toc_len = 8 * len(records)
keys = 56 + toc_len
value_end = BS - 40                                        # btree_info closes a root node
koff = voff = 0
for i, (k, v) in enumerate(records):
    voff += len(v)
    struct.pack_into('<HHHH', node, 56 + 8 * i, koff, len(k), voff, len(v))
    node[keys + koff:keys + koff + len(k)] = k
    node[value_end - voff:value_end - voff + len(v)] = v
    koff += len(k)
struct.pack_into('<QQII', node, 8, 0x403, XID, 2, 0x0E)     # virtual b-tree root of a file-system tree
struct.pack_into('<HHIHHHH', node, 32, 3, 0, len(records), 0, toc_len, koff, value_end - keys - koff - voff)
struct.pack_into('<IIIIIIQQ', node, BS - 40, 0, BS, 0, 0, max(len(k) for k, _ in records), max(len(v) for _, v in records), len(records), 1)
s1 = s2 = 0                                                # Fletcher-64 object checksum
for i in range(8, BS, 4):
    s1 = (s1 + struct.unpack_from('<I', node, i)[0]) % 0xFFFFFFFF
    s2 = (s2 + s1) % 0xFFFFFFFF
c1 = 0xFFFFFFFF - (s1 + s2) % 0xFFFFFFFF
struct.pack_into('<Q', node, 0, (0xFFFFFFFF - (s1 + c1) % 0xFFFFFFFF) << 32 | c1)
img.seek(NODE_BLOCK * BS); img.write(node)
img.seek(DATA_BLOCK * BS); img.write(data)
PY
apfsck "$work/apfs.img"
pack apfs.img
