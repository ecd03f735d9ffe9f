#!/usr/bin/env bash
# Makes the short clips and photos the repair tests read, with Debian's ffmpeg (run once; the
# gzipped results are committed). Each clip is 64x64 test pattern at 25 frames a second (the H.264
# one 2 seconds with sound, the H.265 one 1 second) with B-frames, so its display order differs
# from its decode order; ffmpeg writes the 'moov' index last, and the tests cut it off to get a
# recording that was never closed. The two JPEGs share one header (same size, quality and
# standard Huffman tables), so one serves as the other's reference.
# The repaired clips (broken by cutting the 'moov', rebuilt with the intact clip as reference)
# were checked with ffprobe when this data was made: all frames decode, in display order.
# Needs: ffmpeg (with libx264 and libx265)
set -euo pipefail
cd "$(dirname "$0")"
work=$(mktemp -d); trap 'rm -rf "$work"' EXIT
src=(-hide_banner -loglevel error -y -f lavfi -i testsrc=size=64x64:rate=25:duration=1)
same=(-bitexact -fflags +bitexact -map_metadata -1)

# H.264, two B-frames, an IDR every 10 frames, 2 seconds with AAC sound interleaved frame by frame
# as phones record it (at this tone the sound holds look-alikes of frames that span real ones).
ffmpeg -hide_banner -loglevel error -y -f lavfi -i testsrc=size=64x64:rate=25:duration=2 \
    -f lavfi -i sine=frequency=900:duration=2 "${same[@]}" -c:v libx264 -pix_fmt yuv420p -bf 2 -g 10 -c:a aac "$work/h264.mp4"
# H.265 (hvc1), two B-frames, a key frame every 10 frames (x265's open GOP gives CRA pictures).
ffmpeg "${src[@]}" "${same[@]}" -c:v libx265 -pix_fmt yuv420p -tag:v hvc1 \
    -x265-params bframes=2:keyint=10:min-keyint=10:log-level=error "$work/hevc.mp4"
# Two frames of the pattern as JPEG, with the same encoder settings.
ffmpeg "${src[@]}" "${same[@]}" -vf 'select=eq(n\,0)' -frames:v 1 -c:v mjpeg -huffman default -q:v 5 "$work/photo.jpg"
ffmpeg "${src[@]}" "${same[@]}" -vf 'select=eq(n\,1)' -frames:v 1 -c:v mjpeg -huffman default -q:v 5 "$work/reference.jpg"

for f in h264.mp4 hevc.mp4 photo.jpg reference.jpg; do gzip -9n <"$work/$f" >"$f.gz"; done
