#!/usr/bin/env bash
# Makes the small disk images the tests read, with Debian's own tools (run as root, once; the
# gzipped results are committed). Each image holds a few files, some of them deleted afterwards.
# Needs: dosfstools mtools
set -euo pipefail
cd "$(dirname "$0")"
work=$(mktemp -d); trap 'rm -rf "$work"' EXIT

# FAT16, 16 MiB: two files, one of them deleted.
img=$work/fat16.img
truncate -s 16M "$img"
mkfs.fat -F 16 -n DRARATO "$img" >/dev/null
printf 'Kept on the volume.\n' >"$work/keep.txt"
seq 1 2000 >"$work/numbers.txt"
mcopy -i "$img" "$work/keep.txt" ::KEEP.TXT
mcopy -i "$img" "$work/numbers.txt" ::NUMBERS.TXT
mdel -i "$img" ::NUMBERS.TXT
gzip -9n <"$img" >fat16.img.gz
