#!/usr/bin/env bash
# Starts pcscd and the stand-in card when they are not running; returns once the reader holds it.
set -e
cd "$(dirname "$0")"
pgrep -x pcscd > /dev/null || /usr/sbin/pcscd > /tmp/pcscd.log 2>&1 < /dev/null
if ! pgrep -f VirtualCard.dll > /dev/null; then
    rm -f /tmp/virtualcard.log
    dotnet build -c Release -o /tmp/virtualcard VirtualCard > /tmp/virtualcard-build.log
    setsid nohup dotnet /tmp/virtualcard/VirtualCard.dll > /tmp/virtualcard.log 2>&1 < /dev/null &
fi
for i in $(seq 60); do
    grep -q "^> 04$" /tmp/virtualcard.log 2> /dev/null && exit 0
    sleep 1
done
echo "The card did not reach the reader; see /tmp/virtualcard.log" >&2
exit 1
