#!/usr/bin/env bash
# Makes the short clips and photos the repair tests read, with Debian's ffmpeg (run once; the
# gzipped results are committed). Each clip is 64x64 test pattern at 25 frames a second (h264.mp4
# 2 seconds with sound, the others 1 second), most with B-frames, so their display order differs
# from their decode order; ffmpeg writes the 'moov' index last, and the tests cut it off to get a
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
# Baseline H.264 (no B-frames) with stereo AAC, as cheaper phones record it: the sound comes first
# in the media data, and each frame stands alone between runs of sound.
ffmpeg "${src[@]}" -f lavfi -i "sine=frequency=1000:duration=1,aformat=channel_layouts=stereo" "${same[@]}" \
    -c:v libx264 -pix_fmt yuv420p -profile:v baseline -g 10 -c:a aac "$work/h264-baseline.mp4"
# The H.265 clip again with stereo AAC of a gliding tone, whose sound holds look-alikes of frames
# that only the NAL unit header's layer id (always 0 here) tells apart.
ffmpeg "${src[@]}" -f lavfi -i "aevalsrc=0.4*sin(2*PI*(300+200*sin(t))*t):s=48000:d=1,aformat=channel_layouts=stereo" \
    "${same[@]}" -c:v libx265 -pix_fmt yuv420p -tag:v hvc1 \
    -x265-params bframes=2:keyint=10:min-keyint=10:log-level=error -c:a aac "$work/hevc-stereo.mp4"
# Two frames of the pattern as JPEG, with the same encoder settings.
ffmpeg "${src[@]}" "${same[@]}" -vf 'select=eq(n\,0)' -frames:v 1 -c:v mjpeg -huffman default -q:v 5 "$work/photo.jpg"
ffmpeg "${src[@]}" "${same[@]}" -vf 'select=eq(n\,1)' -frames:v 1 -c:v mjpeg -huffman default -q:v 5 "$work/reference.jpg"

for f in h264.mp4 hevc.mp4 h264-baseline.mp4 hevc-stereo.mp4 photo.jpg reference.jpg; do gzip -9n <"$work/$f" >"$f.gz"; done
