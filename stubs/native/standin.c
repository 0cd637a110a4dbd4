/* Stand-in for Win32 entry points that Mono does not have (kernel32/user32), so that the calls the
 * program makes unguarded return as the Windows call does when nothing happens. One function per entry,
 * mapped by <dllentry> lines in the programs' .config files. */
int AttachConsole(int processId) { return 0; }
