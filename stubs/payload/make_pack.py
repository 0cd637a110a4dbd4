#!/usr/bin/env python3
"""Stand-in for the prepared files, SuperPack-Payload.rmspack (the pack of Windows tools and installers that
"Preparar" and --prepare unpack into the work folder). Builds it the way PayloadInstaller reads it: a zip with
payload.manifest (sha256, size, path per file) at its root. Run after `dotnet build`; writes it into stubs/, the
folder the README runs --prepare and the App from (PayloadInstaller also looks in the current folder), or to the path given.

Each program is stubs/build/.../ToolStandIn.exe under the program's name, with its shell stand-in beside it as
"<name>.sh" (see stubs/ToolStandIn): cpuz_x64.exe, smartctl.exe and PresentMon.exe from stubs/bin, and the tools
the pages only open plus the installers the SOLRITRA run starts recording the call (stubs/bin/record-call).
LibreHardwareMonitorLib.dll is the built stand-in library (stubs/LibreHardwareMonitor). The other files the run's
steps read are in their plainest working form."""
import hashlib, io, os, sys, zipfile

STUBS = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
BUILD = os.path.join(STUBS, "build", "Debug", "net48")
OUT = sys.argv[1] if len(sys.argv) > 1 else os.path.join(STUBS, "SuperPack-Payload.rmspack")

def read(*path):
    with open(os.path.join(*path), "rb") as f:
        return f.read()

files = {}
launcher = read(BUILD, "ToolStandIn.exe")

def program(rel, script):
    files[rel] = launcher
    files[rel + ".sh"] = read(STUBS, "bin", script)

tools = "SOLRITRA Tools/"
for name in ("cpuz_x64.exe", "smartctl.exe", "PresentMon.exe"):
    program(tools + name, name)
for name in ("DiskMark64.exe", "Autoruns64.exe", "NVCleanstall.exe", "MSI_util_v3.exe"):
    program(tools + name, "record-call")
# The "Utilitários" of PayloadComponents, at the root, where the stability test looks for OCCT and HWiNFO.
for name in ("HWiNFO64.exe", "OCCT.exe", "SOLRITRA Clean.exe"):
    program(name, "record-call")
files[tools + "LibreHardwareMonitorLib.dll"] = read(BUILD, "SuperPack.StandIns.dll")

# The SOLRITRA run (SolritraEngine): installers it starts, and the files it hands to powercfg, msiexec, reg and cmd.
for name in ("K-Lite_Codec_Pack_1955_Standard.exe", "VisualCppRedist_AIO_x86_x64.exe", "DirectX/DXSETUP.exe",
             "SetUserFTA.exe"):
    program(name, "record-call")
files["SOLRITRA.pow"] = b"SOLRITRA Ultra Low Latency\r\n"
files["7z2301-x64.msi"] = b"7-Zip 23.01 (x64)\r\n"
files["GoogleChromeStandaloneEnterprise64.msi"] = b"Google Chrome (x64)\r\n"
files["SOLRITRA.reg"] = b"Windows Registry Editor Version 5.00\r\n\r\n"
files["FixMenuIniciar.cmd"] = b"@echo off\r\n"

manifest = "# SuperPack payload manifest v1\n" + "".join(
    "%s\t%d\t%s\n" % (hashlib.sha256(data).hexdigest(), len(data), rel) for rel, data in sorted(files.items()))
os.makedirs(os.path.dirname(os.path.abspath(OUT)), exist_ok=True)
with zipfile.ZipFile(OUT, "w", zipfile.ZIP_DEFLATED) as z:
    z.writestr("payload.manifest", manifest)
    for rel, data in sorted(files.items()):
        z.writestr(rel, data)
print(OUT)
