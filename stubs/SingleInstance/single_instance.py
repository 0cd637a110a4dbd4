#!/usr/bin/env python3
# Stand-in for the Windows session-wide named objects Program.cs uses (Local\SuperPackUltimate.Single and
# Local\SuperPackUltimate.Show): under Mono they exist only inside one process, so a second launch never sees
# the first. Usage: single_instance.py <command...>. The first launch keeps a lock for the life of <command>;
# a second launch brings the first window ("SuperPack Ultimate") forward on the X display and exits 0.
import ctypes, fcntl, os, sys

def raise_window(title):
    x = ctypes.cdll.LoadLibrary("libX11.so.6")
    x.XOpenDisplay.restype = ctypes.c_void_p
    x.XDefaultRootWindow.restype = ctypes.c_ulong
    x.XDefaultRootWindow.argtypes = [ctypes.c_void_p]
    x.XQueryTree.argtypes = [ctypes.c_void_p, ctypes.c_ulong, ctypes.POINTER(ctypes.c_ulong), ctypes.POINTER(ctypes.c_ulong),
                             ctypes.POINTER(ctypes.POINTER(ctypes.c_ulong)), ctypes.POINTER(ctypes.c_uint)]
    x.XFetchName.argtypes = [ctypes.c_void_p, ctypes.c_ulong, ctypes.POINTER(ctypes.c_char_p)]
    for f in (x.XMapRaised, x.XRaiseWindow):
        f.argtypes = [ctypes.c_void_p, ctypes.c_ulong]
    x.XSetInputFocus.argtypes = [ctypes.c_void_p, ctypes.c_ulong, ctypes.c_int, ctypes.c_ulong]
    x.XFlush.argtypes = [ctypes.c_void_p]
    d = x.XOpenDisplay(None)
    if not d:
        return False
    def find(w):
        name = ctypes.c_char_p()
        if x.XFetchName(d, w, ctypes.byref(name)) and name.value and name.value.decode("utf-8", "replace") == title:
            return w
        root, parent, kids, n = ctypes.c_ulong(), ctypes.c_ulong(), ctypes.POINTER(ctypes.c_ulong)(), ctypes.c_uint()
        if not x.XQueryTree(d, w, ctypes.byref(root), ctypes.byref(parent), ctypes.byref(kids), ctypes.byref(n)):
            return None
        for i in range(n.value):
            hit = find(kids[i])
            if hit:
                return hit
        return None
    w = find(x.XDefaultRootWindow(d))
    if w:
        x.XMapRaised(d, w)
        x.XSetInputFocus(d, w, 2, 0)
        x.XFlush(d)
    return bool(w)

lock = os.path.join(os.environ.get("TMPDIR", "/tmp"), "superpack-single-%d.lock" % os.getuid())
fd = os.open(lock, os.O_CREAT | os.O_RDWR, 0o600)
try:
    fcntl.flock(fd, fcntl.LOCK_EX | fcntl.LOCK_NB)
except OSError:
    raise_window("SuperPack Ultimate")
    sys.exit(0)
os.set_inheritable(fd, True)
os.execvp(sys.argv[1], sys.argv[1:])
