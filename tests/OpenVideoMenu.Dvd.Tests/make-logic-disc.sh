#!/usr/bin/env bash
# Authors a small DVD whose menus keep state in registers: button 1 sets g2 = 1 and button 2 sets
# g2 = 0 before both play title 1; title 1's post-commands test g2 on two lines (play title 2, or
# return to the menu). Usage: make-logic-disc.sh OUT_DIR  ->  OUT_DIR/LOGIC/VIDEO_TS
set -euo pipefail
out=$1
work=$out/work
mkdir -p "$work" "$out/LOGIC"
cd "$work"
export VIDEO_FORMAT=NTSC
ff() { ffmpeg -hide_banner -loglevel error -y "$@"; }
for n in 1 2; do
    ff -f lavfi -i "color=c=navy:s=720x480:r=30000/1001:d=2" -f lavfi -i "sine=frequency=440:duration=2" \
       -target ntsc-dvd -aspect 4:3 "title$n.mpg"
done
ff -f lavfi -i "color=c=black:s=720x480:r=30000/1001:d=1" -f lavfi -i "anullsrc=r=48000:cl=stereo" -t 1 \
   -target ntsc-dvd -aspect 4:3 menu_bg.mpg
convert -size 720x480 xc:none -fill '#ff0000' -draw "rectangle 160,170 185,210" -draw "rectangle 160,250 185,290" \
    -type PaletteAlpha highlight.png
cat > menu.xml <<XML
<subpictures><stream><spu force="yes" start="00:00:00.00" highlight="highlight.png">
  <button name="b1" x0="150" y0="160" x1="560" y1="220" down="b2" up="b2"/>
  <button name="b2" x0="150" y0="240" x1="560" y1="300" up="b1" down="b1"/>
</spu></stream></subpictures>
XML
spumux -m dvd menu.xml < menu_bg.mpg > menu.mpg 2>/dev/null
cat > dvd.xml <<XML
<dvdauthor dest="$out/LOGIC">
  <vmgm>
    <menus>
      <pgc entry="title">
        <button name="b1">g2 = 1; jump title 1;</button>
        <button name="b2">g2 = 0; jump title 1;</button>
        <vob file="menu.mpg" pause="inf"/>
      </pgc>
    </menus>
  </vmgm>
  <titleset>
    <titles>
      <pgc><vob file="title1.mpg"/><post>if (g2 == 1) jump title 2; call vmgm menu 1;</post></pgc>
      <pgc><vob file="title2.mpg"/><post>call vmgm menu 1;</post></pgc>
    </titles>
  </titleset>
</dvdauthor>
XML
dvdauthor -x dvd.xml >/dev/null 2>&1
rm -rf "$work"
