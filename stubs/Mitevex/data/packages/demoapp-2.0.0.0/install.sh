#!/bin/sh
# Payload of a MITEVEX stand-in demo package: install|modify|uninstall <install root> <product>.
# Writes version.txt into <root>/<product> (OBSAFEN_INSTALL_ROOT overrides the root) and removes it on uninstall.
set -e
dir="${OBSAFEN_INSTALL_ROOT:-$2}/$3"
case "$1" in
  install|modify) mkdir -p "$dir"; cp "$(dirname "$0")/version.txt" "$dir/version.txt" ;;
  uninstall) rm -f "$dir/version.txt"; rmdir "$dir" 2>/dev/null || true ;;
  *) exit 2 ;;
esac
