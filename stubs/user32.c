/* Stand-in for Windows' user32.dll under Mono: only DestroyIcon, which TrayApp.MakeIcon calls.
   Mono's icons are not native handles, so there is nothing to free; it reports success. */
int DestroyIcon(void *handle)
{
    (void)handle;
    return 1;
}
