/* Stand-in for user32.dll off Windows: built as libuser32.so beside Ponte.exe. */
int SetProcessDPIAware(void) { return 1; }
