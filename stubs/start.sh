#!/usr/bin/env bash
# Lays out an example per-user install in a scratch folder and starts one of the programs on it,
# as a user on Windows would: bash stubs/start.sh uninstaller|launcher [program arguments]
# ("layout" only lays out the install, to change it before a start.)
# Scratch folder: $DORVOTEC_DEMO_DIR (default /tmp/dorvotec-demo); install root
# $XDG_DATA_HOME/Dorvotec, which Mono reports as LocalApplicationData\Dorvotec.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
program=${1:?usage: stubs/start.sh uninstaller|launcher|layout [arguments]}
shift

uninstaller="$repo/DorvotecUninstaller/src/bin/Debug/net48/DorvotecUninstaller.exe"
launcher_dir="$repo/DraleDex/src/bin/Debug/net48"
[ -f "$uninstaller" ] && [ -f "$launcher_dir/Dorvotec.exe" ] || dotnet build "$repo/Dorvotec.slnx" -v q -nologo >&2

demo=${DORVOTEC_DEMO_DIR:-/tmp/dorvotec-demo}
export HOME="$demo/home" XDG_DATA_HOME="$demo/data" MONO_IOMAP=all
export PATH="$repo/stubs:$PATH"
root="$XDG_DATA_HOME/Dorvotec"
export DORVOTEC_HOST_CONFIG_DIR="$root/host_config"

mkdir -p "$HOME/Desktop" "$root/app/backend" "$root/runtime" "$root/pre_update_backups" \
  "$root/host_config" "$root/webview2_profile"
[ -f "$root/app/backend/version.py" ] || echo '__version__ = "0.12.3"' > "$root/app/backend/version.py"
[ -f "$HOME/Desktop/Dorvotec.lnk" ] || echo 'shortcut' > "$HOME/Desktop/Dorvotec.lnk"
# The uninstall registration, as Mono stores HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\Dorvotec.
reg="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/dorvotec"
[ -f "$reg/values.xml" ] || { mkdir -p "$reg"; printf '<values>\n<value name="DisplayVersion"\ntype="string">0.12.3</value>\n</values>\n' > "$reg/values.xml"; }
# The backend and its venv are laid out once, so that a removed venv (first run) stays removed.
if [ ! -f "$root/app/backend/tray_app.py" ]; then
  cp "$repo/stubs/tray_app.py" "$root/app/backend/tray_app.py"
  mkdir -p "$root/app/.venv/Scripts"
  ln -sf "$(python3 -c 'import sys; print(sys.executable)')" "$root/app/.venv/Scripts/python.exe"
fi
mkdir -p "$XDG_DATA_HOME/Google/Chrome/Application"
cp "$repo/stubs/chrome.exe" "$XDG_DATA_HOME/Google/Chrome/Application/chrome.exe"

run() {
  if [ -n "${DISPLAY:-}" ]; then mono "$@"; else xvfb-run -a mono "$@"; fi
}

case "$program" in
  uninstaller)
    cp "$uninstaller" "$root/DorvotecUninstaller.exe"
    run "$root/DorvotecUninstaller.exe" "$@"
    ;;
  launcher)
    cp -r "$launcher_dir/." "$root/app/"
    run "$root/app/Dorvotec.exe" "$@"
    ;;
  layout)
    cp -r "$launcher_dir/." "$root/app/"
    cp "$uninstaller" "$root/DorvotecUninstaller.exe"
    ;;
  *)
    echo "unknown program: $program" >&2
    exit 2
    ;;
esac
