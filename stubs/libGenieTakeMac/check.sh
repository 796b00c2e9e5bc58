#!/bin/sh
# check.sh LIBRARY [NATIVE_CS] - checks that the built stand-in exports every entry point Native.cs
# declares (EntryPoint = "...", else the method's own name), plus any entry points the C# code calls
# that Native.cs does not declare (listed below; none now). Prints what is missing; exit 1 if anything is.
set -eu
lib=${1:?usage: check.sh LIBRARY [NATIVE_CS]}
here=$(cd "$(dirname "$0")" && pwd)
cs=${2:-$here/../../GenieTake/Mac/Native.cs}
extra=""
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
echo "$(printf '%s\n' $declared | wc -l) declared in $(basename "$cs"), $(printf '%s\n' $extra | grep -c . || true) more the C# calls; $((count - missing)) of $count exported"
[ "$missing" -eq 0 ]
