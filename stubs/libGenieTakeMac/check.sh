#!/bin/sh
# check.sh LIBRARY [NATIVE_CS] - checks that the built stand-in exports every entry point Native.cs
# declares (EntryPoint = "...", else the method's own name), plus the entry points the C# code calls
# that Native.cs does not declare yet (listed below). Prints what is missing; exit 1 if anything is.
set -eu
lib=${1:?usage: check.sh LIBRARY [NATIVE_CS]}
here=$(cd "$(dirname "$0")" && pwd)
cs=${2:-$here/../../002_GenieTake/src/Mac/Native.cs}
extra="gt_input_clipboard_write gt_edit_player_new gt_edit_player_load gt_edit_probe gt_edit_thumbnail
gt_edit_project_make gt_edit_footage_blur gt_keychain_save gt_keychain_load gt_keychain_delete gt_screen_copy_text
gt_screen_grab gt_screen_thumbnail gt_screen_mic_watch gt_screen_record_start gt_screen_pictures_start
gt_windowing_menu gt_windowing_start gt_system_menubar_show gt_system_quit_hook gt_input_hotkey_register
gt_capture_attach gt_capture_start gt_camera_request_access gt_decode_open gt_encode_open"
# The name each [LibraryImport]/[DllImport] binds: its EntryPoint, else the next method's name.
declared=$(awk '
  function entrypoint(line) { if (match(line, /EntryPoint *= *"[^"]+"/)) { e = substr(line, RSTART, RLENGTH); sub(/^[^"]*"/, "", e); sub(/"$/, "", e); entry = e } }
  /\[(LibraryImport|DllImport)\(/ { pending = 1; entry = ""; entrypoint($0); next }
  pending { entrypoint($0)
      if ($0 ~ /(partial|extern)[^(]*\(/) { if (entry == "") { line = $0; sub(/\(.*/, "", line); n = split(line, w, " "); entry = w[n] }
          print entry; pending = 0 } }' "$cs")
exported=$(nm -D --defined-only "$lib" | awk '{ print $NF }')
missing=0; count=0
for name in $declared $extra; do
  count=$((count + 1))
  if ! printf '%s\n' "$exported" | grep -qx "$name"; then echo "missing: $name"; missing=$((missing + 1)); fi
done
echo "$(printf '%s\n' $declared | wc -l) declared in $(basename "$cs"), $(printf '%s\n' $extra | wc -l) more the C# calls; $((count - missing)) of $count exported"
[ "$missing" -eq 0 ]
