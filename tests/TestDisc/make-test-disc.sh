#!/usr/bin/env bash
# Authors the small unencrypted test DVD the tests share: a VMGM title menu with three buttons
# ("Episode One", "Episode Two", "Episode Three"), each jumping to its title; one titleset with three
# titles that have chapters and return to the menu; the same disc as an ISO.
# Usage: make-test-disc.sh OUT_DIR   ->  OUT_DIR/Test Show S1 D1/VIDEO_TS, OUT_DIR/Test Show S1 D1.iso
set -euo pipefail
out=$1
font=/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf
work=$out/work
disc="$out/Test Show S1 D1"
mkdir -p "$work" "$disc"
cd "$work"
export VIDEO_FORMAT=NTSC

ff() { ffmpeg -hide_banner -loglevel error -y "$@"; }

# Titles: a coloured background with its name, a tone, NTSC DVD MPEG-2 with AC-3 audio.
title() { # n seconds colour
    ff -f lavfi -i "color=c=$3:s=720x480:r=30000/1001:d=$2" -f lavfi -i "sine=frequency=$((330 + 110 * $1)):duration=$2" \
       -vf "drawtext=fontfile=$font:text='Title $1':fontsize=64:fontcolor=white:x=(w-tw)/2:y=(h-th)/2" \
       -target ntsc-dvd -aspect 4:3 -metadata:s:a:0 language=eng "title$1.mpg"
}
title 1 12 navy
title 2 8 darkgreen
title 3 10 maroon

# Menu background: heading and three labels.
label() { echo "drawtext=fontfile=$font:text='$1':fontsize=40:fontcolor=white:x=200:y=$2"; }
ff -f lavfi -i "color=c=0x202838:s=720x480:r=30000/1001:d=2" -f lavfi -i "anullsrc=r=48000:cl=stereo" -t 2 \
   -vf "drawtext=fontfile=$font:text='Test Show':fontsize=56:fontcolor=yellow:x=(w-tw)/2:y=60,$(label 'Episode One' 170),$(label 'Episode Two' 250),$(label 'Episode Three' 330)" \
   -target ntsc-dvd -aspect 4:3 menu_bg.mpg

# Highlight and select overlays: one colour on transparency, a bar left of each label.
bars() { convert -size 720x480 xc:none -fill "$1" \
    -draw "rectangle 160,170 185,210" -draw "rectangle 160,250 185,290" -draw "rectangle 160,330 185,370" \
    -type PaletteAlpha "$2"; }
bars '#ff0000' highlight.png
bars '#00ff00' select.png
cat > menu.xml <<XML
<subpictures><stream><spu force="yes" start="00:00:00.00" highlight="highlight.png" select="select.png">
  <button name="b1" x0="150" y0="160" x1="560" y1="220" down="b2" up="b3"/>
  <button name="b2" x0="150" y0="240" x1="560" y1="300" up="b1" down="b3"/>
  <button name="b3" x0="150" y0="320" x1="560" y1="380" up="b2" down="b1"/>
</spu></stream></subpictures>
XML
spumux -m dvd menu.xml < menu_bg.mpg > menu.mpg 2>/dev/null

cat > dvd.xml <<XML
<dvdauthor dest="$disc">
  <vmgm>
    <menus>
      <video format="ntsc" aspect="4:3"/>
      <pgc entry="title">
        <button name="b1">jump title 1;</button>
        <button name="b2">jump title 2;</button>
        <button name="b3">jump title 3;</button>
        <vob file="menu.mpg" pause="inf"/>
      </pgc>
    </menus>
  </vmgm>
  <titleset>
    <menus>
      <video format="ntsc" aspect="4:3"/>
      <pgc entry="root">
        <pre>jump vmgm menu 1;</pre>
        <vob file="menu_bg.mpg" pause="0"/>
      </pgc>
    </menus>
    <titles>
      <video format="ntsc" aspect="4:3"/>
      <audio lang="en"/>
      <pgc><vob file="title1.mpg" chapters="0,0:04,0:08"/><post>call vmgm menu 1;</post></pgc>
      <pgc><vob file="title2.mpg" chapters="0,0:04"/><post>call vmgm menu 1;</post></pgc>
      <pgc><vob file="title3.mpg" chapters="0,0:05"/><post>call vmgm menu 1;</post></pgc>
    </titles>
  </titleset>
</dvdauthor>
XML
dvdauthor -x dvd.xml >/dev/null 2>&1
genisoimage -quiet -dvd-video -V TEST_SHOW_S1_D1 -o "$out/Test Show S1 D1.iso" "$disc"
rm -rf "$work"
