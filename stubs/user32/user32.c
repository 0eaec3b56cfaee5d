/*
 * Stand-in for Windows' user32 GetForegroundWindow on Linux, where Mono loads it as
 * libuser32.dll.so for DllImport("user32.dll"). It returns 0: no window in front, as on a
 * headless machine.
 */
void *GetForegroundWindow(void)
{
    return 0;
}
