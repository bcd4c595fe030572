/* Stand-in for Windows' user32.dll under Mono (built as libuser32.so beside FileToTextFile.exe):
   this machine has no Windows desktop, so there is no foreground window to own the dialogs. */
void *GetForegroundWindow(void)
{
    return 0;
}
