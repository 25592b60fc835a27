#!/bin/sh
# Builds everything and runs the tests. The reader tests need pcscd with the virtual reader vpcd:
# it is started here when it isn't running, and stopped again by its pid.
set -e
cd "$(dirname "$0")/.."
dotnet build
pcscd_pid=
if ! pgrep -x pcscd > /dev/null; then
	/usr/sbin/pcscd --foreground > "${TMPDIR:-/tmp}/pcscd.log" 2>&1 &
	pcscd_pid=$!
fi
status=0
MONO_IOMAP=all dotnet test --no-build || status=$?
if [ -n "$pcscd_pid" ]; then
	kill -TERM "$pcscd_pid"
fi
exit $status
