/* Stand-in for the two Windows console calls RennoNix (001) makes first: kernel32
 * GetConsoleWindow and user32 ShowWindow. Mono on Linux has neither; RennoNix.exe.config maps
 * both DLL names to this library off Windows. There is no console window to hide here. */
void *GetConsoleWindow(void) { return 0; }
int ShowWindow(void *hWnd, int nCmdShow) { return 0; }
