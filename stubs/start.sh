#!/usr/bin/env bash
# Lays out an example per-user install in a scratch folder and starts one of the programs on it,
# as a user on Windows would: bash stubs/start.sh uninstaller|launcher [program arguments]
# Scratch folder: $DORVOTEC_DEMO_DIR (default /tmp/dorvotec-demo); install root
# $XDG_DATA_HOME/Dorvotec, which Mono reports as LocalApplicationData\Dorvotec.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
program=${1:?usage: stubs/start.sh uninstaller|launcher [arguments]}
shift

demo=${DORVOTEC_DEMO_DIR:-/tmp/dorvotec-demo}
export HOME="$demo/home" XDG_DATA_HOME="$demo/data" MONO_IOMAP=all
export PATH="$repo/stubs:$PATH"
root="$XDG_DATA_HOME/Dorvotec"
export DORVOTEC_HOST_CONFIG_DIR="$root/host_config"

uninstaller="$repo/001_DorvotecUninstaller/src/bin/Debug/net48/DorvotecUninstaller.exe"
[ -f "$uninstaller" ] || dotnet build "$repo/Dorvotec.slnx" -v q -nologo >&2

mkdir -p "$HOME/Desktop" "$root/app/backend" "$root/runtime" "$root/pre_update_backups" \
  "$root/host_config" "$root/webview2_profile"
[ -f "$root/app/backend/version.py" ] || echo '__version__ = "0.12.3"' > "$root/app/backend/version.py"
[ -f "$HOME/Desktop/Dorvotec.lnk" ] || echo 'shortcut' > "$HOME/Desktop/Dorvotec.lnk"

run() {
  if [ -n "${DISPLAY:-}" ]; then mono "$@"; else xvfb-run -a mono "$@"; fi
}

case "$program" in
  uninstaller)
    cp "$uninstaller" "$root/DorvotecUninstaller.exe"
    run "$root/DorvotecUninstaller.exe" "$@"
    ;;
  *)
    echo "unknown program: $program" >&2
    exit 2
    ;;
esac
