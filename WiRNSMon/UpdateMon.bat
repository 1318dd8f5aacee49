#!/bin/sh
# Run by WiRNSMon.exe after an update brought a new monitor (WiRNSMon.ex~, WiRNSMon.pd~): puts it
# in place of the old one and starts it, with the monitor's environment.
cd "$(dirname "$0")" || exit 1
mv -f WiRNSMon.ex~ WiRNSMon.exe
[ ! -f WiRNSMon.pd~ ] || mv -f WiRNSMon.pd~ WiRNSMon.pdb
exec mono WiRNSMon.exe </dev/null >/dev/null 2>&1
