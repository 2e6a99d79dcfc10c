/* Stand-in for dwmapi.dll off Windows: built as libdwmapi.so beside Ponte.exe. X windows are never
   cloaked (DWMWA_CLOAKED, 14, reads 0); other attributes are not kept (E_INVALIDARG). */
int DwmGetWindowAttribute(void *window, int attribute, void *value, int size) {
    if (attribute != 14 || size != 4) return (int)0x80070057;
    *(int *)value = 0;
    return 0;
}
