/* Stand-in for Windows' dwmapi.dll under Mono (as libdwmapi.so): no DWM under X11, so nothing to do. */
int DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size)
{
    return 0;
}
