#!/usr/bin/env bash
# Stand-in maker for a GTA V Legacy folder with its script hooks (the game and the hooks can't be
# had here), and for a Script Hook V zip. The PE files are tiny libraries compiled with mcs that
# carry only the file versions the installer reads.
# Usage: make-game.sh GAMEDIR [--enhanced] [--no-shv] [--old-shv] [--no-asi] [--no-shvdn]
#                     [--old-shvdn] [--menyoo] [--chaos] [--zip DIR]
set -eu
game=$1; shift
build=3258 shv=3258 shvdn=3.6.0 enhanced= noshv= noasi= noshvdn= menyoo= chaos= zipdir=
while [ $# -gt 0 ]; do
  case $1 in
    --enhanced) enhanced=1 ;;
    --no-shv) noshv=1 ;;
    --old-shv) shv=3095 ;;
    --no-asi) noasi=1 ;;
    --no-shvdn) noshvdn=1 ;;
    --old-shvdn) shvdn=3.5.1 ;;
    --menyoo) menyoo=1 ;;
    --chaos) chaos=1 ;;
    --zip) zipdir=$2; shift ;;
    *) echo "unknown switch $1" >&2; exit 2 ;;
  esac
  shift
done

cache=${TMPDIR:-/tmp}/evleria-pe-cache
mkdir -p "$cache"
# pe OUT VERSION TITLE: a library whose file version is VERSION, compiled once and then copied.
pe() {
  local f="$cache/$3-$2.dll"
  if [ ! -f "$f" ]; then
    printf '[assembly: System.Reflection.AssemblyFileVersion("%s")]\n[assembly: System.Reflection.AssemblyTitle("%s")]\n' "$2" "$3" > "$f.cs"
    mcs -nologo -target:library -out:"$f.tmp" "$f.cs" && mv "$f.tmp" "$f"
  fi
  cp "$f" "$1"
}

mkdir -p "$game"
if [ -n "$enhanced" ]; then pe "$game/GTA5_Enhanced.exe" "1.0.$build.0" "Grand Theft Auto V Enhanced"
else pe "$game/GTA5.exe" "1.0.$build.0" "Grand Theft Auto V"; fi
printf 'RPF7 common' > "$game/common.rpf"
printf 'RPF7 x64a' > "$game/x64a.rpf"
[ -n "$noshv" ] || pe "$game/ScriptHookV.dll" "1.0.$shv.0" "Script Hook V"
[ -n "$noasi" ] || printf 'ASI loader stand-in' > "$game/dinput8.dll"
if [ -z "$noshvdn" ]; then
  printf 'SHVDN loader stand-in' > "$game/ScriptHookVDotNet.asi"
  pe "$game/ScriptHookVDotNet3.dll" "$shvdn" "ScriptHookVDotNet"
fi
if [ -n "$menyoo" ]; then
  printf 'Menyoo stand-in: vehicle_horn_boost' > "$game/Menyoo.asi"
  mkdir -p "$game/menyooStuff"
  printf '[settings]\r\nvehicle_horn_boost = false\r\nspooner_mode = true\r\n' > "$game/menyooStuff/menyooConfig.ini"
fi
[ -z "$chaos" ] || mkdir -p "$game/chaosmod"

if [ -n "$zipdir" ]; then
  # The real archive nests its files under ScriptHookV_<build>/bin and is well over 50,000 bytes.
  t=$(mktemp -d)
  n=ScriptHookV_1.0.$build.0
  mkdir -p "$t/$n/bin"
  pe "$t/$n/bin/ScriptHookV.dll" "1.0.$build.0" "Script Hook V"
  printf 'ASI loader stand-in' > "$t/$n/bin/dinput8.dll"
  head -c 60000 /dev/urandom > "$t/$n/bin/NativeTrainer.asi"
  mkdir -p "$zipdir"
  (cd "$t" && python3 -m zipfile -c "$n.zip" "$n")
  mv "$t/$n.zip" "$zipdir/"
  rm -rf "$t"
  echo "$zipdir/$n.zip"
fi
