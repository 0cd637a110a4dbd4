# Optimize area (tweak engine): memory compression (MMAgent) and the TCP settings the tweaks read and
# change, kept in state files so a change shows on the next read. Other tweak queries print nothing
# (no adapter, no task found), as on a PC without them.
ST="${SUPERPACK_STANDIN_LOG:-/tmp/superpack-standins.log}.state"; mkdir -p "$ST"
arg() { printf '%s' "$SCRIPT" | sed -n "s/.*-$1 '\{0,1\}\([A-Za-z]*\).*/\1/p"; }
case "$SCRIPT" in
  *Disable-MMAgent*) echo False > "$ST/mmagent"; exit 0 ;;
  *Enable-MMAgent*) echo True > "$ST/mmagent"; exit 0 ;;
  *Get-MMAgent*) cat "$ST/mmagent" 2>/dev/null || echo True; exit 0 ;;
  *Set-NetOffloadGlobalSetting*)
    echo "rsc=$(arg ReceiveSegmentCoalescing);ecn=$(arg EcnCapability);ts=$(arg Timestamps);auto=$(arg AutoTuningLevelLocal)" > "$ST/tcp"; exit 0 ;;
  *Get-NetOffloadGlobalSetting*) cat "$ST/tcp" 2>/dev/null || echo "rsc=Enabled;ecn=Enabled;ts=Disabled;auto=Normal"; exit 0 ;;
esac
