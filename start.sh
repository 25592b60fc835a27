#!/bin/sh
# Builds, starts pcscd and the virtual card on the Suica image when they aren't running, then runs
# tadoruProxy under mono-service in the foreground, in the exe's folder, on http://localhost:60009/.
set -e
cd "$(dirname "$0")"
dotnet build
if ! pgrep -x pcscd > /dev/null; then
	/usr/sbin/pcscd --foreground > "${TMPDIR:-/tmp}/pcscd.log" 2>&1 &
	echo "pcscd: pid $!"
fi
if ! pgrep -f VirtualFelicaCard.exe > /dev/null; then
	mono stubs/VirtualFelicaCard/bin/Debug/net48/VirtualFelicaCard.exe stubs/VirtualFelicaCard/suica.card &
	echo "virtual card: pid $!"
fi
cd tadoruProxy/bin/Debug/net48
MONO_IOMAP=all exec mono-service --no-daemon tadoruProxy.exe
