#!/bin/sh
# Starts the stand-in servers on 127.0.0.1 in the background (each once): the licence/account API
# (SOLRITRA_LICENSE_API=http://127.0.0.1:8787), and the DNS resolver and speed-test server on
# SOLRITRA_NET_LOCAL=127.0.0.1:18053 (UDP and TCP). Logs in /tmp/superpack-*.log.
D=$(dirname "$0")
pgrep -f "license_api.py --port 8787" >/dev/null || nohup python3 "$D/LicenseApi/license_api.py" --port 8787 >/tmp/superpack-license.log 2>&1 &
pgrep -f "dns_standin.py 127.0.0.1:18053" >/dev/null || nohup python3 "$D/DnsResolver/dns_standin.py" 127.0.0.1:18053 >/tmp/superpack-dns.log 2>&1 &
pgrep -f "speedtest_standin.py 127.0.0.1:18053" >/dev/null || nohup python3 "$D/SpeedTestServer/speedtest_standin.py" 127.0.0.1:18053 >/tmp/superpack-speed.log 2>&1 &
sleep 1
