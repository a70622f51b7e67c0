#!/usr/bin/env bash
# Builds the test disk images in DIR (default ./images), without mounting anything, from files
# it writes into DIR/files first. Tools: mkntfs, ntfscp, mkfs.fat, mtools, sfdisk, sgdisk, qemu-img.
set -euo pipefail
out=${1:-images}
mkdir -p "$out/files/sub" "$out/files/root16" "$out/work"
cd "$out"
export PATH=$PATH:/usr/sbin:/sbin TZ=UTC MTOOLS_SKIP_CHECK=1
stamp=202103041020.30
export SOURCE_DATE_EPOCH=1614853230

# Non-repeating content of a known size, dated 2021-03-04 10:20:30.
content() { head -c "$2" /dev/urandom > "files/$1"; touch -t $stamp "files/$1"; }

# Partition images.
ntfs() { # image label size-MiB [file...]
    truncate -s "$3M" "work/$1"
    mkntfs -F -q -Q -s 512 -L "$2" -c 4096 -p 2048 -H 16 -S 63 "work/$1" >/dev/null 2>&1
    local img=$1; shift 3
    for f in "$@"; do ntfscp -q "work/$img" "files/$f" "$f"; done
}
fat() { # image fat-bits label size-MiB [mkfs.fat options...]
    truncate -s "$4M" "work/$1"
    mkfs.fat -F "$2" -n "$3" "${@:5}" "work/$1" >/dev/null 2>&1
}
put() { mcopy -m -i "work/$1" "files/$2" "::/$2"; }

content tiny.txt 100
content record.bin 600
content big.bin 3000000
content after.bin 70000
ntfs ntfs.img NTFSVOL 16 tiny.txt record.bin big.bin after.bin
ntfs logical.img LOGICAL 8

content "A long file name.txt" 5000
content sub/inner.bin 1500
content gone.txt 700
fat fat32.img 32 FATVOL 36 -s 1
put fat32.img "A long file name.txt"
mmd -i work/fat32.img ::/sub
put fat32.img sub/inner.bin
put fat32.img gone.txt
mdel -i work/fat32.img ::/gone.txt

content multi.bin 3000000
content "sub/Deep file.txt" 3000
fat fat16.img 16 FAT16VOL 16
put fat16.img multi.bin
mmd -i work/fat16.img ::/sub
put fat16.img "sub/Deep file.txt"
for i in $(seq -w 1 100); do content "root16/Root file $i.txt" $((100 + 10#$i)); done
mcopy -m -i work/fat16.img files/root16/* ::/

# Places a partition image at its start sector in a disk image, leaving its zeros as holes.
place() { dd if="work/$1" of="work/$2" bs=512 seek="$3" conv=notrunc,sparse status=none; }
start() { sfdisk -d "work/$1" | awk -v p="$2" '$1 ~ p"$" {gsub(",", ""); print $4}'; }

# MBR disk: NTFS, FAT32 and FAT16 primaries, and an NTFS logical partition in an extended one.
truncate -s 100M work/mbr.raw
sfdisk -q work/mbr.raw <<'PT'
label: dos
size=16MiB, type=7
size=36MiB, type=c
size=16MiB, type=6
type=5
size=8MiB, type=7
PT
place ntfs.img mbr.raw "$(start mbr.raw raw1)"
place fat32.img mbr.raw "$(start mbr.raw raw2)"
place fat16.img mbr.raw "$(start mbr.raw raw3)"
place logical.img mbr.raw "$(start mbr.raw raw5)"

# GPT disk: NTFS in sectors 2048-51199, then FAT32.
truncate -s 64M work/gpt.raw
sgdisk -n 1:2048:51199 -t 1:0700 -c 1:Data -n 2:51200:0 -t 2:0700 -c 2:Fat work/gpt.raw >/dev/null
ntfs gptntfs.img GPTNTFS 24
place gptntfs.img gpt.raw 2048
fat gptfat.img 32 GPTFAT 38 -s 1
place gptfat.img gpt.raw 51200

# Zeros disk: FAT32 with a FAT of more than two VHD blocks, FAT16 and NTFS; each has zeros.bin,
# whose 5 MiB of zeros the dynamic VHD leaves unallocated, and after.bin behind it.
{ head -c 1M /dev/urandom; head -c 5M /dev/zero; head -c 1M /dev/urandom; } > files/zeros.bin
fat zerofat32.img 32 ZEROFAT32 600 -s 1
fat zerofat16.img 16 ZEROFAT16 16
for img in zerofat32.img zerofat16.img; do put $img zeros.bin; put $img after.bin; done
ntfs zerontfs.img ZERONTFS 16 zeros.bin after.bin
truncate -s 640M work/zeros.raw
sfdisk -q work/zeros.raw <<'PT'
label: dos
size=600MiB, type=c
size=16MiB, type=6
size=16MiB, type=7
PT
place zerofat32.img zeros.raw "$(start zeros.raw raw1)"
place zerofat16.img zeros.raw "$(start zeros.raw raw2)"
place zerontfs.img zeros.raw "$(start zeros.raw raw3)"

qemu-img convert -f raw -O vpc -o subformat=dynamic work/zeros.raw zeros-dynamic.vhd
qemu-img convert -f raw -O vpc -o subformat=fixed work/mbr.raw mbr-fixed.vhd
qemu-img convert -f raw -O vpc -o subformat=dynamic work/mbr.raw mbr-dynamic.vhd
qemu-img convert -f raw -O vpc -o subformat=dynamic work/gpt.raw gpt-dynamic.vhd
rm -rf work
