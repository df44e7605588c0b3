/* Stand-in for Windows' user32.dll, loaded by Mono as libuser32.so. GetClassName answers as
   Windows does for a handle that names no window: an empty name, returning 0. */
int GetClassName(void *hWnd, char *lpClassName, int nMaxCount)
{
    if (nMaxCount > 0)
        lpClassName[0] = '\0';
    return 0;
}
