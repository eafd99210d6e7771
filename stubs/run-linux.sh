#!/usr/bin/env bash
# Stand-in for the Windows desktop runtime: starts the program's own Main on Linux, for the
# commands that need no window, e.g. stubs/run-linux.sh --data-dir=vt-data --world-heights=0,0,4000,4000,500
# It builds ValteTor.Game, copies its output to $VALTETOR_RUN (default stubs/bin/run-linux), puts
# WinForms' assemblies beside it as plain IL (run-linux/PlainIl, built when missing or older than its source),
# drops the Windows desktop framework from the copied runtime config, removes the copied deps file (so that
# every assembly in the folder loads) and runs ValteTorGame.dll in the current folder. GDI+ runs on Debian's
# libgdiplus when it is installed (apt-get install libgdiplus): gdiplus.dll in the run folder links to it.
# Other calls into Windows itself (user32, kernel32, Direct3D) still fail here.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
run=${VALTETOR_RUN:-$stubs/bin/run-linux}
mkdir -p "$run"
dotnet build "$stubs/../ValteTor.Game/ValteTorGame.csproj" -nologo -v q > "$run/build.log" 2>&1 || { tail -30 "$run/build.log"; exit 1; }
tool=$stubs/run-linux/bin/Debug/net10.0/PlainIl.dll
if [ "$stubs/run-linux/PlainIl.cs" -nt "$tool" ]; then
  dotnet build "$stubs/run-linux/PlainIl.csproj" -nologo -v q > "$run/build.log" 2>&1 || { tail -30 "$run/build.log"; exit 1; }
fi
# Only what the build changed is copied, so that a program still running from this folder keeps its files.
cp -ru "$stubs/../ValteTor.Game/bin/Debug/net10.0-windows/." "$run/"
rm -f "$run/ValteTorGame.deps.json"
dotnet "$tool" "${NUGET_PACKAGES:-$HOME/.nuget/packages}/microsoft.windowsdesktop.app.runtime.win-x64/10.0.12/runtimes/win-x64/lib/net10.0" "$run" \
  System.Windows.Forms.dll System.Windows.Forms.Primitives.dll System.Drawing.Common.dll System.Drawing.dll \
  System.Private.Windows.Core.dll System.Private.Windows.GdiPlus.dll Microsoft.Win32.SystemEvents.dll Accessibility.dll
for lib in /usr/lib/libgdiplus.so.0 /usr/lib/*/libgdiplus.so.0; do [ -f "$lib" ] && ln -sf "$lib" "$run/gdiplus.dll" && break; done
exec dotnet "$run/ValteTorGame.dll" "$@"
