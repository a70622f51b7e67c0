#!/usr/bin/env bash
# Builds the test disk images in DIR (default ./images), without mounting anything, from files
# it writes into DIR/files first. Tools: mkntfs, ntfscp, mkfs.fat, mtools, sfdisk, sgdisk, qemu-img, perl.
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
# Zeroes the creation and access dates of a FAT entry by its 8.3 name, as writers that keep no such dates leave them.
undate() { perl -e 'open(F, "+<", $ARGV[0]) or die; binmode F; local $/; $i = index(<F>, $ARGV[1]); die if $i < 0; seek(F, $i + 13, 0); print F "\0" x 7' "work/$1" "$2"; }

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
mattrib -a -i work/fat32.img "::/A long file name.txt"
mmd -i work/fat32.img ::/sub
put fat32.img sub/inner.bin
content nodate.txt 10
put fat32.img nodate.txt
undate fat32.img "NODATE  TXT"
put fat32.img gone.txt
mdel -i work/fat32.img ::/gone.txt

content multi.bin 3000000
content "sub/Deep file.txt" 3000
# Its root region of 320 entries is full, and multi.bin, with no attribute bits, starts at cluster 2.
fat fat16.img 16 FAT16VOL 16 -r 320
put fat16.img multi.bin
mattrib -a -i work/fat16.img ::/multi.bin
mmd -i work/fat16.img ::/sub
put fat16.img "sub/Deep file.txt"
for i in $(seq -w 1 105); do content "root16/Root file $i.txt" $((100 + 10#$i)); done
mcopy -m -i work/fat16.img files/root16/* ::/
put fat16.img nodate.txt
undate fat16.img "NODATE  TXT"
mmd -i work/fat16.img ::/nodated
undate fat16.img "NODATED    "

# Places a partition image at its start sector in a disk image, leaving its zeros as holes.
place() { dd if="work/$1" of="work/$2" bs=1M seek=$(($3 * 512)) oflag=seek_bytes conv=notrunc,sparse status=none; }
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

# GPT disk: NTFS in sectors 2048-51199, then FAT32. The NTFS holds records as reused ones may be:
# damaged.txt's header calls it a folder while its name is a file's, and the deleted folders loop-a
# and loop-b are each other's parent.
truncate -s 64M work/gpt.raw
sgdisk -n 1:2048:51199 -t 1:0700 -c 1:Data -n 2:51200:0 -t 2:0700 -c 2:Fat work/gpt.raw >/dev/null
for f in damaged.txt loop-a loop-b; do content $f 20; done
ntfs gptntfs.img GPTNTFS 24 damaged.txt loop-a loop-b
# Each NAME:FLAGS[:PARENT] sets the header flags of NAME's record; with PARENT, its name attribute
# becomes a folder's with PARENT's record as the parent.
perl - work/gptntfs.img damaged.txt:3 loop-a:2:loop-b loop-b:2:loop-a <<'PL'
($image, @edits) = @ARGV;
open(F, '+<', $image) or die; binmode F;
read(F, $boot, 512);
$mft = unpack('Q<', substr($boot, 48, 8)) * unpack('v', substr($boot, 11, 2)) * ord(substr($boot, 13, 1));
for $n (0 .. 127) {
    seek(F, $mft + $n * 1024, 0); read(F, $r, 1024);
    next unless substr($r, 0, 4) eq 'FILE';
    for ($a = unpack('v', substr($r, 20, 2)); ($type, $length) = unpack('VV', substr($r, $a, 8)), $type != 0xFFFFFFFF && $length; $a += $length) {
        next unless $type == 0x30;
        $c = $a + unpack('v', substr($r, $a + 20, 2));
        ($name = substr($r, $c + 66, 2 * ord(substr($r, $c + 64, 1)))) =~ s/\0//g;
        $record{$name} = [$mft + $n * 1024, $n, $c, unpack('V', substr($r, $c + 56, 4))];
    }
}
for (@edits) {
    ($name, $flags, $parent) = split /:/;
    ($offset, $n, $c, $dos) = @{$record{$name} or die "no record named $name"};
    seek(F, $offset + 22, 0); print F pack('v', $flags);
    next unless $parent;
    seek(F, $offset + $c, 0); print F pack('V', $record{$parent}[1]), "\0\0";
    seek(F, $offset + $c + 56, 0); print F pack('V', $dos | 0x10000000);
}
PL
place gptntfs.img gpt.raw 2048
fat gptfat.img 32 GPTFAT 38 -s 1
place gptfat.img gpt.raw 51200

# Zeros disk: FAT32 with a FAT of more than two VHD blocks, FAT16 and NTFS; each has zeros.bin,
# whose 5 MiB of zeros the dynamic VHD leaves unallocated, and after.bin behind it. On the 4500 MiB
# FAT32 both lie more than 4 GiB into the partition: its next free cluster is set to 1050000.
{ head -c 1M /dev/urandom; head -c 5M /dev/zero; head -c 1M /dev/urandom; } > files/zeros.bin
fat zerofat32.img 32 ZEROFAT32 4500 -s 8
perl -e 'open(F, "+<", $ARGV[0]) or die; seek(F, 512 + 0x1EC, 0); print F pack("V", 1050000)' work/zerofat32.img
fat zerofat16.img 16 ZEROFAT16 16
for img in zerofat32.img zerofat16.img; do put $img zeros.bin; put $img after.bin; done
ntfs zerontfs.img ZERONTFS 16 zeros.bin after.bin
truncate -s 4540M work/zeros.raw
sfdisk -q work/zeros.raw <<'PT'
label: dos
size=4500MiB, type=c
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

# The dynamic MBR disk again, each of its blocks moved 4 GiB further into the file, as in an image
# file larger than 4 GiB; the 4 GiB before them are left as a hole.
perl - mbr-dynamic.vhd mbr-far.vhd <<'PL'
open(I, '<', $ARGV[0]) or die; binmode I; local $/; $d = <I>;
open(O, '>', $ARGV[1]) or die; binmode O;
($table, $entries, $blockSize) = unpack('Q>x4NN', substr($d, 512 + 16, 24));
@blocks = unpack('N*', substr($d, $table, $entries * 4));
($first) = sort { $a <=> $b } grep { $_ != 0xFFFFFFFF } @blocks;
$head = substr($d, 0, $first * 512);
substr($head, $table, $entries * 4) = pack('N*', map { $_ == 0xFFFFFFFF ? $_ : $_ + 8388608 } @blocks);
print O $head;
for (grep { $_ != 0xFFFFFFFF } @blocks) { seek(O, ($_ + 8388608) * 512, 0); print O substr($d, $_ * 512, 512 + $blockSize); }
seek(O, 0, 2); print O substr($d, -512);
PL
rm -rf work
