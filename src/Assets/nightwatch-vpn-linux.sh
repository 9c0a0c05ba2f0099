#!/bin/bash
# The Nightwatch VPN on Linux and Steam Deck, through NetworkManager's OpenVPN plugin. The launcher
# writes this script beside the key files and the profile (Nightwatch.ovpn) and runs it from inside
# Wine/Proton; it learns the result only from the first word of status.txt in this folder:
#   ok, no-nmcli, no-plugin, nm-down, denied, no-profile, no-connection, or failed and the reason.
# Usage: nightwatch-vpn-linux.sh setup|up|down|remove
dir="$(cd "$(dirname "$0")" && pwd)"
name=Nightwatch

finish() { printf '%s\n' "$*" > "$dir/status.txt"; exit 0; }

# Runs nmcli; a polkit refusal reads as denied, any other error as failed.
run() {
    local out
    out="$(nmcli "$@" 2>&1)" && return 0
    case "${out,,}" in
        *"not authorized"*|*"insufficient privileges"*|*"permission denied"*) finish denied ;;
        *) finish failed "${out//$'\n'/ }" ;;
    esac
}

has_connection() { nmcli -g NAME connection show | grep -qx "$name"; }

command -v nmcli >/dev/null 2>&1 || finish no-nmcli
[ "$(nmcli -g RUNNING general 2>/dev/null)" = running ] || finish nm-down

case "$1" in
    setup)
        [ -f "$dir/$name.ovpn" ] || finish no-profile
        ls /usr/lib*/NetworkManager/VPN/nm-openvpn-service.name /etc/NetworkManager/VPN/nm-openvpn-service.name \
            2>/dev/null | grep -q . || finish no-plugin
        # A setup run again replaces the connection; the import names it after the file.
        if has_connection; then run connection delete id "$name"; fi
        run connection import type openvpn file "$dir/$name.ovpn"
        touch "$dir/setup.ok"
        finish ok ;;
    up)
        has_connection || finish no-connection
        run connection up id "$name"
        finish ok ;;
    down)
        has_connection || finish no-connection
        # Already down is down.
        nmcli -g GENERAL.STATE connection show id "$name" 2>/dev/null | grep -q . && run connection down id "$name"
        finish ok ;;
    remove)
        has_connection || finish no-connection
        run connection delete id "$name"
        finish ok ;;
    *)
        finish failed "unknown verb: $1" ;;
esac
