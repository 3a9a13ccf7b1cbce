#!/bin/sh
# Stand-in for the Android build's resource step: Debian's aapt compiles src/Resources and writes R.txt,
# which becomes RoomBadge.Resource (Id, Layout, String) in C#. Run from src/ with the output folder.
set -e
aapt package -f -m -J "$1" -S Resources -M AndroidManifest.xml \
  -I /usr/share/android-framework-res/framework-res.apk --output-text-symbols "$1"
sort -s -k2,2 "$1/R.txt" | awk '
  BEGIN { print "namespace RoomBadge;\npublic partial class Resource\n{" }
  $2 != type { if (type) print "    }"; type = $2
               print "    public static class " toupper(substr(type, 1, 1)) substr(type, 2) "\n    {" }
  { print "        public const int " $3 " = " $4 ";" }
  END { print "    }\n}" }' > "$1/Resource.cs"
