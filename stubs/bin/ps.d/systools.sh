# System tools area (drivers, format, diagnostics, uninstall): answers the PowerShell/CIM scripts with what
# this machine has (PCI devices from /sys, disks from lsblk/df, CPU/RAM from /proc), in the JSON shape the
# callers parse. Windows Update is a catalog file "$ST/wu-drivers.txt" (id|rev|title|cls|mfr|model|hw|date|size
# per line) made for the try; installing an update moves its line to "$ST/wu-installed.txt".
# Scheduled tasks are the ones schtasks.exe keeps in "$ST/tasks".
ST="${SUPERPACK_STANDIN_LOG:-/tmp/superpack-standins.log}.state"; mkdir -p "$ST"
js() { printf '%s' "$1" | sed 's/\\/\\\\/g; s/"/\\"/g'; }
case "$SCRIPT" in
  *Win32_PnPSignedDriver*)
    printf '{"devices":['; sep=""
    for d in /sys/bus/pci/devices/*; do
      [ -f "$d/vendor" ] || continue
      h() { tr 'a-f' 'A-F' < "$d/$1" | sed 's/^0[xX]//'; }
      v=$(h vendor); dv=$(h device); c=$(h class); ss="$(h subsystem_device)$(h subsystem_vendor)"; rv=$(h revision)
      base="PCI\\VEN_$v&DEV_$dv"; drv=$(basename "$(readlink "$d/driver" 2>/dev/null)" 2>/dev/null)
      case "$c" in 0108*|0107*|0104*|0100*) cls=SCSIAdapter;; 01*) cls=HDC;; 02*) cls=Net;; 03*) cls=Display;; 04*) cls=Media;;
        0C03*) cls=USB;; 0D*) cls=Bluetooth;; 06*|08*|0C*) cls=System;; *) cls="";; esac
      printf '%s{"name":"Dispositivo PCI %s:%s","cls":"%s","id":"%s","err":%s,"hw":["%s","%s","%s","%s"],"prov":"%s","ver":"%s","date":""}' \
        "$sep" "$v" "$dv" "$cls" "$(js "$base&SUBSYS_$ss&REV_$rv\\$(basename "$d" | tr ':.' '&&')")" "$([ -n "$drv" ] && echo 0 || echo 28)" \
        "$(js "$base&SUBSYS_$ss&REV_$rv")" "$(js "$base&SUBSYS_$ss")" "$(js "$base&CC_$c")" "$(js "$base")" "$drv" "$([ -n "$drv" ] && uname -r)"
      sep=","
    done
    echo ']}'; exit 0 ;;
  *"IsInstalled=0 and Type='Driver'"*)
    printf '{"updates":['; sep=""
    [ -f "$ST/wu-drivers.txt" ] && while IFS='|' read -r id rev title cls mfr model hw date size; do
      [ -n "$id" ] || continue
      printf '%s{"id":"%s","rev":%s,"title":"%s","cls":"%s","mfr":"%s","model":"%s","hw":"%s","date":"%s","size":%s}' \
        "$sep" "$id" "${rev:-0}" "$(js "$title")" "$cls" "$(js "$mfr")" "$(js "$model")" "$(js "$hw")" "$date" "${size:-0}"; sep=","
    done < "$ST/wu-drivers.txt"
    echo ']}'; exit 0 ;;
  *CreateUpdateInstaller*)
    id=$(printf '%s' "$SCRIPT" | sed -n "s/.*UpdateID='\([0-9A-Fa-f-]*\)'.*/\1/p")
    if [ -n "$id" ] && grep -q "^$id|" "$ST/wu-drivers.txt" 2>/dev/null; then
      grep "^$id|" "$ST/wu-drivers.txt" >> "$ST/wu-installed.txt"; grep -v "^$id|" "$ST/wu-drivers.txt" > "$ST/wu.tmp"; mv "$ST/wu.tmp" "$ST/wu-drivers.txt"
      echo '{"code":2,"hr":"0x00000000","reboot":false}'; exit 0
    fi
    echo "ERRO: O Windows Update não oferece mais esse driver."; exit 1 ;;
  *"Win32_Service -Filter"*) echo '{"changed":[]}'; exit 0 ;;
  *"Get-PartitionSupportedSize -DiskNumber"*)
    set -- $(df -B1 --output=size,used,avail / | tail -1); dev=$(df --output=source / | tail -1)
    disk=$(lsblk -no PKNAME "$dev" 2>/dev/null | head -1); [ -n "$disk" ] || disk=$(basename "$dev")
    style=$(lsblk -dno PTTYPE "/dev/$disk" 2>/dev/null); case "$style" in gpt) style=GPT;; dos) style=MBR;; *) style=RAW;; esac
    parts=$(lsblk -nro TYPE "/dev/$disk" 2>/dev/null | grep -c part); pw=0
    for b in /sys/class/power_supply/*/status; do [ -f "$b" ] && case "$(cat "$b")" in Discharging) pw=1;; *) [ "$pw" = 1 ] || pw=2;; esac; done
    printf '{"letter":"C","disk":0,"part":%s,"size":%s,"free":%s,"min":%s,"style":"%s","parts":%s,"fw":"%s","arch":"%s","bitlocker":"","power":%s}\n' \
      "$([ "$parts" -gt 0 ] && echo "${dev##*[!0-9]}" || echo 0)" "$1" "$3" "$2" "$style" "$parts" \
      "$([ -d /sys/firmware/efi ] && echo UEFI || echo Legacy)" "$(uname -m | sed 's/x86_64/AMD64/')" "$pw"; exit 0 ;;
  *"*SOLRITRA-SETUP'"*)
    l=$(lsblk -nro LABEL,SIZE -b 2>/dev/null | grep 'SOLRITRA-SETUP ' | head -1)
    [ -n "$l" ] && echo "{\"found\":true,\"letter\":\"\",\"size\":${l##* },\"sys\":false}" || echo '{"found":false}'; exit 0 ;;
  *Win32_BaseBoard*)
    cpu=$(sed -n 's/^model name[^:]*: //p' /proc/cpuinfo | head -1); th=$(grep -c ^processor /proc/cpuinfo)
    cores=$(sed -n 's/^cpu cores[^:]*: //p' /proc/cpuinfo | head -1); mhz=$(sed -n 's/^cpu MHz[^:]*: \([0-9]*\).*/\1/p' /proc/cpuinfo | head -1)
    dmi() { cat "/sys/class/dmi/id/$1" 2>/dev/null; }
    printf '{"cpu":"%s","cores":%s,"threads":%s,"mhz":%s,"board":"%s %s","bios":"%s %s","biosdate":"%s","gpus":[' \
      "$(js "$cpu")" "${cores:-$th}" "$th" "${mhz:-0}" "$(js "$(dmi board_vendor)")" "$(js "$(dmi board_name)")" "$(js "$(dmi bios_vendor)")" "$(js "$(dmi bios_version)")" "$(dmi bios_date)"
    sep=""; for d in /sys/bus/pci/devices/*; do case "$(cat "$d/class")" in 0x03*)
      printf '%s{"name":"Vídeo PCI %s:%s","ram":0,"driver":"%s"}' "$sep" "$(sed 's/0x//' "$d/vendor")" "$(sed 's/0x//' "$d/device")" "$(basename "$(readlink "$d/driver" 2>/dev/null)" 2>/dev/null)"; sep=",";; esac; done
    printf '],"ram":%s,"sticks":0,"speed":0,"disks":[' "$(( $(sed -n 's/^MemTotal: *\([0-9]*\).*/\1/p' /proc/meminfo) * 1024 ))"
    sep=""; for b in $(lsblk -dnbo NAME,TYPE | awk '$2=="disk"{print $1}'); do case "$b" in zram*|loop*|ram*) continue;; esac
      printf '%s{"name":"%s","size":%s}' "$sep" "$(js "$(cat /sys/block/$b/device/model 2>/dev/null || echo "$b")")" "$(( $(cat /sys/block/$b/size) * 512 ))"; sep=","; done
    . /etc/os-release 2>/dev/null
    printf '],"os":"%s","ver":"%s","arch":"%s","fw":"%s"}\n' "$(js "${PRETTY_NAME:-$(uname -s)}")" "$(uname -r)" "$(uname -m)" "$([ -d /sys/firmware/efi ] && echo UEFI || echo Legacy)"; exit 0 ;;
  *"Get-ScheduledTask | ForEach-Object"*)
    printf '['; sep=""
    for f in "$ST"/tasks/*; do [ -f "$f" ] || continue
      printf '%s{"N":"\\\\%s","C":"%s"}' "$sep" "$(js "$(basename "$f" | tr '#' '\\')")" "$(js "$(cat "$f")")"; sep=","; done
    echo ']'; exit 0 ;;
esac
