/* Stand-in for ole32.dll off Windows: built as libole32.so beside Ponte.exe. COM needs no set-up here. */
int CoInitializeEx(void *reserved, int flags) { return 0; }
void CoUninitialize(void) { }
